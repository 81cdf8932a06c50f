using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace GraspTests
{
    /// <summary>
    /// The web root laid out as ./grasp start lays it out (the host's web files, 002's pages and
    /// controls, bin) with its setup folder, and served in this process by ASP.NET's own hosting,
    /// on the test's farm: pages fetched and their forms posted back as a browser does.
    /// </summary>
    public class PageHost : MarshalByRefObject
    {
        private static PageHost host;
        private static string setup;

        /// <summary>The setup folder of the host (TEMPLATE/FEATURES, Resources).</summary>
        public static string Setup { get { Start(); return setup; } }

        public static PageHost Start()
        {
            if (host != null) return host;
            string root = Path.Combine(Path.GetTempPath(), "grasp-pages-" + Guid.NewGuid().ToString("N"));
            string web = Path.Combine(root, "web"), src = Path.Combine(Shell.Root, "002_GraspServiceApplication/src");
            setup = Path.Combine(root, "setup");
            copy(Path.Combine(Shell.Root, "stubs/SharePoint/web"), web);
            copy(Path.Combine(src, "Layouts"), Path.Combine(web, "_layouts"));
            copy(Path.Combine(src, "ControlTemplates"), Path.Combine(web, "_controltemplates"));
            copy(Path.Combine(src, "ControlTemplates"), Path.Combine(web, "_CONTROLTEMPLATES"));
            copy(Path.Combine(src, "Resources"), Path.Combine(setup, "Resources"));
            foreach (string feature in Directory.GetDirectories(Path.Combine(src, "Features")))
                copy(feature, Path.Combine(setup, "TEMPLATE/FEATURES/GraspServiceApplication_" + Path.GetFileName(feature)));
            Directory.CreateDirectory(Path.Combine(web, "bin"));
            foreach (string dll in Directory.GetFiles(Path.Combine(Shell.Root, "002_GraspServiceApplication/bin/Debug/net48"), "*.dll")
                .Concat(Directory.GetFiles(Path.GetDirectoryName(typeof(PageHost).Assembly.Location), "*.dll")
                    .Where(f => Path.GetFileName(f).StartsWith("xunit.") || f == typeof(PageHost).Assembly.Location)))
                File.Copy(dll, Path.Combine(web, "bin", Path.GetFileName(dll)));
            Environment.SetEnvironmentVariable("GRASP_SETUP_PATH", setup);
            // no timer service here: it would run the test farms' jobs behind the tests' backs
            Environment.SetEnvironmentVariable("GRASP_TIMER_INTERVAL", "0");
            host = (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", web);
            return host;
        }

        private static void copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".cs")))
            {
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>The page (its path below the portal, with its query), fetched.</summary>
        public static string Get(string url)
        {
            return Start().Process(url, null);
        }

        /// <summary>The page's form posted back: its hidden fields and the given fields.</summary>
        public static string PostBack(string url, string html, Dictionary<string, string> fields)
        {
            Dictionary<string, string> form = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\"(?: id=\"[^\"]*\")? value=\"([^\"]*)\"")
                .Cast<Match>().GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => HttpUtility.HtmlDecode(g.First().Groups[2].Value));
            foreach (KeyValuePair<string, string> field in fields) form[field.Key] = field.Value;
            Environment.SetEnvironmentVariable("GRASP_SETUP_PATH", Setup);
            return Start().Process(url, string.Join("&", form.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value))));
        }

        /// <summary>The form name of the field whose name or id ends with the given text.</summary>
        public static string Name(string html, string end)
        {
            Match match = Regex.Match(html, "name=['\"]([^'\"]*" + Regex.Escape(end) + ")['\"]");
            if (!match.Success) throw new InvalidOperationException("No field " + end + " in the page:\n" + html);
            return match.Groups[1].Value;
        }

        /// <summary>The value of the input whose id ends with the given text.</summary>
        public static string Value(string html, string idEnd)
        {
            Match match = Regex.Match(html, "<input [^>]*id=['\"][^'\"]*" + Regex.Escape(idEnd) + "['\"][^>]*>");
            if (!match.Success) throw new InvalidOperationException("No input " + idEnd + " in the page:\n" + html);
            return HttpUtility.HtmlDecode(Regex.Match(match.Value, "value=['\"]([^'\"]*)['\"]").Groups[1].Value);
        }

        // in the web's application domain
        public string Process(string url, string form)
        {
            StringWriter output = new StringWriter();
            string[] parts = url.Split(new[] { '?' }, 2);
            Request request = new Request(parts[0], parts.Length > 1 ? parts[1] : "", output, form == null ? null : Encoding.UTF8.GetBytes(form));
            HttpRuntime.ProcessRequest(request);
            if (request.Status != 200) throw new HttpException(request.Status, "HTTP " + request.Status + ":\n" + output);
            return output.ToString();
        }

        /// <summary>A request to the portal's address, a GET or a POST of a form.</summary>
        private class Request : SimpleWorkerRequest
        {
            private readonly string page;
            private readonly byte[] body;
            private readonly Uri portal = new Uri(TestFarm.PortalUrl);

            public Request(string page, string query, TextWriter output, byte[] body) : base(page, query, output)
            {
                this.page = page;
                this.body = body;
                Status = 200;
            }

            public override string GetUriPath() { return "/" + page; }
            public override string GetFilePath() { return "/" + page; }
            public override string GetPathInfo() { return ""; }
            public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, page); }

            public int Status { get; private set; }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                Status = statusCode;
            }

            public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
            public override byte[] GetPreloadedEntityBody() { return body; }
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override string GetServerName() { return portal.Host; }
            public override int GetLocalPort() { return portal.Port; }

            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderHost) return portal.Authority;
                if (body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
                if (body != null && index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }
        }
    }
}
