// Stand-in for SharePoint 2010's utilities (Microsoft.SharePoint.Utilities): the members the
// project calls (see README).
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>
        /// A path under the setup folder (the "14 hive"), which the setting GRASP_SETUP_PATH names
        /// (default: grasp-setup in the temp folder); SharePoint's backslashes become '/'.
        /// </summary>
        public static string GetGenericSetupPath(string subFolder)
        {
            string setup = SPFarm.Setting("GRASP_SETUP_PATH", Path.Combine(Path.GetTempPath(), "grasp-setup"));
            return Path.Combine(setup, (subFolder ?? "").Replace('\\', '/').TrimStart('/'));
        }
    
        /// <summary>
        /// The text of "$Resources:key" (or "$Resources:file,key") in the resource file under the
        /// setup folder's Resources, for the language's culture or else the neutral file; the
        /// source itself when there is none.
        /// </summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, int language)
        {
            if (source == null || !source.StartsWith("$Resources:")) return source;
            string[] parts = source.Substring("$Resources:".Length).Split(',');
            string file = parts.Length > 1 ? parts[0].Trim() : defaultResourceFile;
            string key = parts[parts.Length - 1].Trim();
            string folder = GetGenericSetupPath("Resources");
            foreach (string name in new[] { file + "." + new CultureInfo(language).Name + ".resx", file + ".resx" })
            {
                string path = Path.Combine(folder, name);
                if (!File.Exists(path)) continue;
                XElement data = XDocument.Load(path).Root.Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == key);
                if (data != null) return (string)data.Element("value");
            }
            return source;
        }
    }

    public static class SPEncode
    {
        public static string HtmlEncode(string text)
        {
            return HttpUtility.HtmlEncode(text);
        }

        public static string UrlEncode(string text)
        {
            return System.Uri.EscapeDataString(text);
        }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string text)
        {
            return HttpUtility.HtmlEncode(text);
        }
    }
}
