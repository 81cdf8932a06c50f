/*
 * Holds one facet value of a search refinement, a term under a metadata property, together with a
 * hit count, and serializes its five private fields to JSON. The static helpers convert between a
 * field name and its "owstaxId" property name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// With OptIn, only the fields marked [JsonProperty] are written; none of the public properties
    /// are.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class FacetNode
    {
        [JsonProperty]
        private String _label;
        [JsonProperty]
        private String _termGUID;
        [JsonProperty]
        private int _count;
        [JsonProperty]
        private String _metadataPropertyInternal;
        [JsonProperty]
        private String _metadataPropertyDisplay;

        public String MetadataPropertyInternal
        {
            get { return _metadataPropertyInternal; }
        }

        public String MetadataPropertyDisplay
        {
            get { return _metadataPropertyDisplay; }
        }

        public String TermGUID
        {
            get { return _termGUID; }
        }

        public int Count
        {
            set { _count = value; }
        }

        public FacetNode(String metadataPropertyInternal, String metadataPropertyDisplay, String termGUID, String termLabel)
        {
            // The internal name is stored already converted, so the grouping keys in
            // RefinementResult carry the owstaxId prefix.
            _metadataPropertyInternal = convertFieldNameToMMD(metadataPropertyInternal);
            _metadataPropertyDisplay = metadataPropertyDisplay;
            _label = termLabel;
            _termGUID = termGUID;
            _count = 0;
        }

        public void incrementCount()
        {
            _count++;
        }

        /**
         * Replaces all spaces by x0020.
         */
        public static string convertFieldNameToMMD(string fieldName)
        {
            // For example, "Subject Area" becomes "owstaxIdSubjectx0020Area".
            string mmd = fieldName.Replace(" ", "x0020");
            return "owstaxId" + mmd;
        }

        public static string convertMMDToFieldName(string mmd)
        {
            string fieldName = mmd.Replace("x0020", " ");
            // Drops the first eight characters without checking that they are the prefix. A string
            // shorter than eight characters throws ArgumentOutOfRangeException.
            return fieldName.Substring("owstaxId".Length);
        }

        /**
         * Retrieving the crawled properties by mapped property name.
         */
        public List<string> getCrawledProperties(string mmdProperty)
        {
            List<String> mcrList = new List<String>();

            // Needs SPContext.Current, so it only works inside a SharePoint request. It reads the
            // search schema of the current site and asks for as many crawled properties as the
            // managed property has mappings.
            Schema schema = new Schema(SearchContext.GetContext(SPContext.Current.Site));
            ManagedPropertyCollection managedProperties = schema.AllManagedProperties;
            ManagedProperty prop = managedProperties[mmdProperty];

            List<CrawledProperty> mcrs = prop.GetMappedCrawledProperties(prop.GetMappings().Count);
            foreach (CrawledProperty p in mcrs)
            {
                mcrList.Add(p.Name);
            }

            return mcrList;
        }

        private static Regex GUID = new Regex(@"=#([a-f0-9-]+):""([^""]*)""");
    }
}
