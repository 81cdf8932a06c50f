/*
 * Reads facet category definitions from XML and returns one "Type:MappedProperty" string per
 * /FilterCategories/Category element, in document order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Security;

namespace Grasp.ServiceLibrary.Data
{
    public class FacetCategories
    {
        private XmlDocument mDoc = null;

        public FacetCategories(String xml)
        {
            mDoc = new XmlDocument();
            // LoadXml throws XmlException when the string is not well-formed XML.
            mDoc.LoadXml(xml);
        }

        public FacetCategories(XmlDocument xml)
        {
            mDoc = xml;
        }

        public List<String> getFacetTypes()
        {            
            XPathNavigator navigator = mDoc.CreateNavigator();
            return getTypeIdentification(navigator, "/FilterCategories/Category");
        }

        /**
        * Returns a list of type:mappedProperty strings from the category definitions.
        */
        private static List<string> getTypeIdentification(XPathNavigator navigator, string xpath)
        {
            List<string> ret = new List<string>();
            XPathNodeIterator it = navigator.Select(xpath);
            while (it.MoveNext())
            {
                // GetAttribute returns an empty string for a missing attribute, so a Category with
                // Type="A" and no MappedProperty yields "A:".
                String type = it.Current.GetAttribute("Type", "");
                String mmd = it.Current.GetAttribute("MappedProperty", "");
                ret.Add(type + ":" + mmd);
            }

            return ret;
        }
    }
}
