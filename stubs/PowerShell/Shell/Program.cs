// Stand-in for the SharePoint 2010 Management Shell, on the stand-in for PowerShell's
// System.Management.Automation (see README): finds a cmdlet in the registration XML
// (CONFIG/PowerShell/Registration), binds its named and positional parameters the PowerShell way
// and runs it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace SharePoint.Shell
{
    internal static class Program
    {
        private static readonly XNamespace Ps = "urn:Microsoft.SharePoint.PowerShell";
        private static string binFolder;

        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string registration = null;
            int i = 0;
            // Unlike the real shell, which is a PowerShell console, this runs one cmdlet named
            // after the --registration and --bin options and then exits: 0 on success, 1 on an
            // error with only the innermost exception's message, 2 on bad usage.
            for (; i + 1 < args.Length && args[i].StartsWith("--"); i += 2)
            {
                if (args[i] == "--registration") registration = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--bin") binFolder = Path.GetFullPath(args[i + 1]);
                else break;
            }
            if (registration == null || binFolder == null || i >= args.Length)
            {
                Console.Error.WriteLine("usage: SharePoint.Shell.exe --registration <folder> --bin <folder> <Verb-Noun> [args...]");
                return 2;
            }
            string name = args[i];
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                Cmdlet cmdlet = Create(registration, name);
                Bind(cmdlet, args.Skip(i + 1).ToArray());
                string callerDir = Environment.GetEnvironmentVariable("GRASP_CALLER_DIR");
                if (!string.IsNullOrEmpty(callerDir)) Directory.SetCurrentDirectory(callerDir);
                // Each step runs once and no pipeline input is ever bound, so parameters marked
                // ValueFromPipeline get values only from arguments, unlike in PowerShell.
                foreach (string step in new[] { "BeginProcessing", "ProcessRecord", "EndProcessing" })
                {
                    typeof(Cmdlet).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cmdlet, null);
                }
                return 0;
            }
            catch (Exception e)
            {
                while (e.InnerException != null) e = e.InnerException;
                Console.Error.WriteLine(name + " : " + e.Message);
                return 1;
            }
        }

        /// <summary>Loads the cmdlet assembly's dependencies from the bin folder.</summary>
        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            string file = Path.Combine(binFolder, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }

        private static Cmdlet Create(string registration, string name)
        {
            foreach (string xml in Directory.GetFiles(registration, "*.xml").OrderBy(f => f))
            {
                foreach (XElement assembly in XDocument.Load(xml).Root.Elements(Ps + "Assembly"))
                {
                    XElement entry = assembly.Elements(Ps + "Cmdlet").FirstOrDefault(c =>
                        string.Equals(((string)c.Element(Ps + "VerbName") ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
                    if (entry == null) continue;
                    string assemblyName = new AssemblyName((string)assembly.Attribute("Name")).Name;
                    Assembly loaded = Assembly.LoadFrom(Path.Combine(binFolder, assemblyName + ".dll"));
                    Type type = loaded.GetType(((string)entry.Element(Ps + "ClassName")).Trim(), true);
                    return (Cmdlet)Activator.CreateInstance(type, true);
                }
            }
            // SharePoint's own cmdlets (Enable-SPFeature, ...) come with its assembly
            Type own = Assembly.LoadFrom(Path.Combine(binFolder, "Microsoft.SharePoint.dll")).GetTypes().FirstOrDefault(t =>
                t.GetCustomAttribute<CmdletAttribute>() != null && string.Equals(t.GetCustomAttribute<CmdletAttribute>().VerbName + "-"
                    + t.GetCustomAttribute<CmdletAttribute>().NounName, name, StringComparison.OrdinalIgnoreCase));
            if (own != null) return (Cmdlet)Activator.CreateInstance(own);
            throw new InvalidOperationException("The term '" + name + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
        }

        /// <summary>Binds -Name value, -Name:value, switches, unique prefixes, then positional arguments.</summary>
        private static void Bind(Cmdlet cmdlet, string[] args)
        {
            var parameters = cmdlet.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Select(p => new { Property = p, Attribute = p.GetCustomAttribute<ParameterAttribute>() })
                .Where(p => p.Attribute != null).ToList();
            var bound = new HashSet<PropertyInfo>();
            var positional = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.Length < 2 || arg[0] != '-' || !char.IsLetter(arg[1]))
                {
                    positional.Add(arg);
                    continue;
                }
                int colon = arg.IndexOf(':');
                string given = colon < 0 ? arg.Substring(1) : arg.Substring(1, colon - 1);
                string value = colon < 0 || colon == arg.Length - 1 ? null : arg.Substring(colon + 1);
                var matches = parameters.Where(p => p.Property.Name.Equals(given, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 0)
                    matches = parameters.Where(p => p.Property.Name.StartsWith(given, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count == 0)
                    throw new ArgumentException("A parameter cannot be found that matches parameter name '" + given + "'.");
                if (matches.Count > 1)
                    throw new ArgumentException("Parameter cannot be processed because the parameter name '" + given
                        + "' is ambiguous. Possible matches include: " + string.Join(" ", matches.Select(p => "-" + p.Property.Name)) + ".");
                PropertyInfo property = matches[0].Property;
                if (value == null && property.PropertyType == typeof(SwitchParameter)) value = "true";
                // The next argument is taken as the value even when it starts with a dash, where
                // PowerShell would report a missing argument instead.
                if (value == null && i + 1 < args.Length) value = args[++i];
                if (value == null)
                    throw new ArgumentException("Missing an argument for parameter '" + property.Name + "'. Specify a parameter of type '"
                        + property.PropertyType + "' and try again.");
                if (!bound.Add(property))
                    throw new ArgumentException("Cannot bind parameter because parameter '" + property.Name + "' is specified more than once.");
                property.SetValue(cmdlet, Convert(value, property));
            }
            var slots = parameters.Where(p => p.Attribute.Position != int.MinValue && !bound.Contains(p.Property))
                .OrderBy(p => p.Attribute.Position).Select(p => p.Property).ToList();
            for (int i = 0; i < positional.Count; i++)
            {
                if (i >= slots.Count)
                    throw new ArgumentException("A positional parameter cannot be found that accepts argument '" + positional[i] + "'.");
                slots[i].SetValue(cmdlet, Convert(positional[i], slots[i]));
                bound.Add(slots[i]);
            }
            var missing = parameters.Where(p => p.Attribute.Mandatory && !bound.Contains(p.Property)).Select(p => p.Property.Name).ToList();
            if (missing.Count > 0)
                throw new ArgumentException("Cannot process command because of one or more missing mandatory parameters: " + string.Join(" ", missing) + ".");
        }

        private static object Convert(string value, PropertyInfo property)
        {
            Type type = property.PropertyType;
            try
            {
                if (type == typeof(string)) return value;
                if (type == typeof(bool) || type == typeof(SwitchParameter))
                {
                    // Only the words true and false, with an optional leading $, are read here;
                    // PowerShell evaluates $true and $false as expressions.
                    bool flag = bool.Parse(value.TrimStart('$'));
                    return type == typeof(bool) ? (object)flag : new SwitchParameter(flag);
                }
                return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, value);
            }
            catch (Exception)
            {
                throw new ArgumentException("Cannot bind parameter '" + property.Name + "'. Cannot convert value \"" + value
                    + "\" to type \"" + type + "\".");
            }
        }
    }
}
