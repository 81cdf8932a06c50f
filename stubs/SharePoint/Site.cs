// Stand-in for SharePoint 2010's site object model (Microsoft.SharePoint): sites, webs and the
// request context, as the project calls them; kept in the farm (see README).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public partial class SPSite : IDisposable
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
        public IEnumerable<SPWeb> AllWebs { get { return new[] { rootWeb }; } }
        public SPUrlZone Zone { get { return SPUrlZone.Default; } }

        /// <summary>
        /// The zone is ignored here; SharePoint uses it to choose which of the web application's
        /// addresses the site reports.
        /// </summary>
        public SPSite(Guid id, SPUrlZone zone) : this(id) { }

        public SPWeb OpenWeb()
        {
            // Returns the one stored web each time, whereas SharePoint opens a new SPWeb on each
            // call, which the caller must dispose.
            return rootWeb;
        }

        public override string ToString()
        {
            return "SPSite Url=" + url;
        }

        /// <summary>
        /// Does nothing here; in SharePoint, Dispose frees the site's resources.
        /// </summary>
        public void Dispose() { }
    }

    public partial class SPWeb : IDisposable
    {
        private Guid id = Guid.NewGuid();
        private SPSite site;
        private string title;
        private string url;
        private int language = 1033;
        internal List<SPList> lists = new List<SPList>();
        private List<SPField> fields = new List<SPField>();
        private List<SPContentType> contentTypes = new List<SPContentType>();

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
        public SPListCollection Lists { get { return new SPListCollection(this); } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(fields, null); } }
        public SPContentTypeCollection ContentTypes { get { return new SPContentTypeCollection(contentTypes, null); } }

        /// <summary>The list at a URL (absolute, server-relative or web-relative), ending at the list or a file in it.</summary>
        public SPList GetList(string strUrl)
        {
            string path = relative(strUrl);
            SPList list = lists.FirstOrDefault(l => path.Equals(l.RelativeUrl, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(l.RelativeUrl + "/", StringComparison.OrdinalIgnoreCase));
            if (list == null) throw new System.IO.FileNotFoundException("The list " + strUrl + " could not be found.");
            return list;
        }

        /// <summary>The item of the file at a URL; null when there is none.</summary>
        public SPListItem GetListItem(string strUrl)
        {
            string path = relative(strUrl);
            return GetList(strUrl).items.FirstOrDefault(i => i.File != null && path.Equals(i.File.Url, StringComparison.OrdinalIgnoreCase));
        }

        private string relative(string url)
        {
            string path = Uri.UnescapeDataString(url);
            if (path.StartsWith(this.url, StringComparison.OrdinalIgnoreCase)) path = path.Substring(this.url.Length);
            return path.Trim('/');
        }

        public void Dispose() { }
    }
}
