// Stand-in for SharePoint 2010's site object model (Microsoft.SharePoint): sites, webs and the
// request context, as the project calls them; kept in the farm (see README).
using System;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        private Guid id;
        private string url;
        private SPWebApplication webApplication;
        private SPWeb rootWeb;

        internal SPSite(SPWebApplication webApplication, string url)
        {
            this.id = Guid.NewGuid();
            this.url = url.TrimEnd('/');
            this.webApplication = webApplication;
            this.rootWeb = new SPWeb(this, "", this.url);
        }

        /// <summary>Opens the site collection whose address is the longest prefix of the given one.</summary>
        public SPSite(string requestUrl)
            : this(SPFarm.Local.WebApplications.SelectMany(w => w.Sites)
                .Where(s => requestUrl.TrimEnd('/').StartsWith(s.url, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.url.Length).FirstOrDefault(), requestUrl)
        {
        }

        public SPSite(Guid id)
            : this(SPFarm.Local.WebApplications.SelectMany(w => w.Sites).FirstOrDefault(s => s.id == id), id.ToString())
        {
        }

        private SPSite(SPSite stored, string key)
        {
            if (stored == null) throw new System.IO.FileNotFoundException("The site " + key + " could not be found.");
            id = stored.id;
            url = stored.url;
            webApplication = stored.webApplication;
            rootWeb = stored.rootWeb;
        }

        public Guid ID { get { return id; } }
        public string Url { get { return url; } }
        public SPWebApplication WebApplication { get { return webApplication; } }
        public SPWeb RootWeb { get { return rootWeb; } }

        public override string ToString()
        {
            return "SPSite Url=" + url;
        }

        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        private Guid id = Guid.NewGuid();
        private SPSite site;
        private string title;
        private string url;
        private int language = 1033;

        internal SPWeb(SPSite site, string title, string url)
        {
            this.site = site;
            this.title = title;
            this.url = url;
        }

        public Guid ID { get { return id; } }
        public SPSite Site { get { return site; } }
        public string Title { get { return title; } set { title = value; } }
        public string Url { get { return url; } }
        public int Language { get { return language; } }

        public void Dispose() { }
    }
}
