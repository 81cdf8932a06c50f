using System;
using System.Diagnostics;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// Writes the library's messages to the trace listeners, one line a message, with its level.
    /// </summary>
    public static class Logger
    {
        public static void debug(string message)
        {
            write("debug", message);
        }

        public static void log(string message)
        {
            write("info", message);
        }

        public static void error(string message)
        {
            write("error", message);
        }

        public static void error(string message, Exception e)
        {
            write("error", message + ": " + e);
        }

        private static void write(string level, string message)
        {
            Trace.WriteLine(DateTime.Now.ToString("s") + " [" + level + "] " + message, "Grasp");
        }
    }
}
