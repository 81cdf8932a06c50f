/*
 * Parses a search result XML document. It counts the Result elements and tallies the terms found
 * in each result's ows_metadatafacetinfo text, grouped first by metadata property and then by term
 * GUID.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json;

/**
 * Each refinement (filter) result is first categorized
 * using the ids of the filter's categories. The second
 * categorization takes into account the different values,
 * namely the term identifers.
 */

namespace Grasp.ServiceLibrary.Data {
    public class RefinementResult {
        private XmlDocument mDoc = null;

        public RefinementResult(String xml) {
            mDoc = new XmlDocument();
            mDoc.LoadXml(xml);
        }

        public RefinementResult(XmlDocument xml) {
            mDoc = xml;
        }

        public int getResultNum() {
            XPathNavigator navigator = mDoc.CreateNavigator();
            XPathNodeIterator it = navigator.Select("/All_Results/Result");

            // Count is the number of Result elements directly under the All_Results root.
            return it.Count;
        }

        public Dictionary<String, Dictionary<String, FacetNode>> getFacetTerms() {
            Dictionary<String, Dictionary<String, FacetNode>> ret = new Dictionary<String, Dictionary<String, FacetNode>>();
            XPathNavigator navigator = mDoc.CreateNavigator();
            XPathNodeIterator it = navigator.Select("/All_Results/Result/ows_metadatafacetinfo");

            while (it.MoveNext()) {
                List<FacetNode> list = parseFacets(it.Current);
                foreach (FacetNode fn in list) {
                    // The first node seen for a property and term is stored and counted as 1. A
                    // later entry for the same pair only increments the stored node, and its own
                    // new node is dropped. For example, three results tagging one term under one
                    // property give a count of 3.
                    if (!ret.ContainsKey(fn.MetadataPropertyInternal)) {
                        Dictionary<String, FacetNode> dict = new Dictionary<String, FacetNode>();
                        dict.Add(fn.TermGUID, fn);
                        fn.incrementCount();
                        ret.Add(fn.MetadataPropertyInternal, dict);
                    } else {
                        Dictionary<String, FacetNode> dict = ret[fn.MetadataPropertyInternal];
                        if (!dict.ContainsKey(fn.TermGUID)) {
                            dict.Add(fn.TermGUID, fn);
                            fn.incrementCount();
                        } else {
                            dict[fn.TermGUID].incrementCount();
                        }
                    }
                }
            }

            return ret;
        }

        /**
         * Returns a list of FacetNodes.
         */
        private static List<FacetNode> parseFacets(XPathNavigator navigator) {
            List<FacetNode> retList = new List<FacetNode>();

            string facet = navigator.Value;
            // Entries are separated by ";#" and fields within an entry by '|'. Empty pieces are
            // removed before indexing, so every entry needs at least six non-empty fields, or
            // IndexOutOfRangeException is thrown.
            string[] entries = facet.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries) {
                string[] facetdata = entry.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                string metadata = facetdata[0];
                string metadataDisplay = facetdata[1];
                // Field 4 loses its first character before it is used as the term GUID key.
                string term = facetdata[4].Substring(1);
                string label = facetdata[5];
                retList.Add(new FacetNode(metadata, metadataDisplay, term, label));
            }

            return retList;
        }
    }
}
