// Stand-in for SharePoint 2010's regional settings (Microsoft.SharePoint): the installed languages
// and a web's locale, as the project calls them (see README).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPLanguage
    {
        internal SPLanguage(int lcid)
        {
            LCID = lcid;
        }

        public int LCID { get; private set; }
    }

    public class SPLanguageCollection : IEnumerable<SPLanguage>
    {
        private readonly List<SPLanguage> languages;

        internal SPLanguageCollection(IEnumerable<int> lcids)
        {
            languages = lcids.Select(l => new SPLanguage(l)).ToList();
        }

        public int Count { get { return languages.Count; } }
        public IEnumerator<SPLanguage> GetEnumerator() { return languages.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPRegionalSettings
    {
        private readonly SPWeb web;

        internal SPRegionalSettings(SPWeb web)
        {
            this.web = web;
        }

        /// <summary>The farm's language packs: the web's language (1033) and the term stores' languages.</summary>
        public static SPLanguageCollection GlobalInstalledLanguages
        {
            get { return new SPLanguageCollection(new[] { 1033 }.Concat(SPFarm.Local.TermStores.SelectMany(s => s.Languages)).Distinct().OrderBy(l => l)); }
        }

        /// <summary>The web's locale (its language, as the caller takes it).</summary>
        public int LocaleId { get { return web.Language; } }
    }

    public partial class SPWeb
    {
        public SPRegionalSettings RegionalSettings { get { return new SPRegionalSettings(this); } }
    }
}
