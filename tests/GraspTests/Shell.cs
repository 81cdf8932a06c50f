/*
 * Runs the management shell executable under mono with the Grasp cmdlet registration and build
 * folder, adding the given arguments each wrapped in quotes. It returns the exit code and hands
 * back the combined output. Root is five directories above the test assembly, and the shell,
 * registration and bin paths are built from it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GraspTests
{
    /// <summary>Runs a cmdlet as a user does: through the management-shell stand-in, on the test's farm.</summary>
    public static class Shell
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Shell).Assembly.Location), "../../../../.."));
        public static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(Shell).Assembly.Location), "Data");

        public static int Run(out string output, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono")
            {
                Arguments = string.Join(" ", new[] {
                    Path.Combine(Root, "stubs/PowerShell/Shell/bin/Debug/net48/SharePoint.Shell.exe"),
                    "--registration", Path.Combine(Root, "002_GraspServiceApplication/src/Config/PowerShell/Registration"),
                    "--bin", Path.Combine(Root, "002_GraspServiceApplication/bin/Debug/net48") }.Concat(args).Select(a => "\"" + a + "\"")),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The shell is given the test data folder as the caller's directory.
            start.EnvironmentVariables["GRASP_CALLER_DIR"] = DataFolder;
            using (Process process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so neither pipe can fill up and stall the process. The output is stdout followed
                // by stderr.
                string error = process.StandardError.ReadToEndAsync().Result;
                output = process.StandardOutput.ReadToEnd() + error;
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
