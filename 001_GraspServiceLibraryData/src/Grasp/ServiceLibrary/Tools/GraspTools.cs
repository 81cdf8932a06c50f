using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// Helpers shared by the pages, web parts and cmdlets.
    /// </summary>
    public static class GraspTools
    {
        /// <summary>
        /// The site collections of the farm's content web applications, the portal's first; with
        /// withoutAdministration false, Central Administration's sites follow.
        /// </summary>
        /// <summary>The managed-metadata fields of the site: its site columns, then those of its webs' lists.</summary>
        public static IEnumerable<ManagedMetadataProperty> getAllManagedMetadataProperties(SPSite site)
        {
            List<ManagedMetadataProperty> properties = new List<ManagedMetadataProperty>();
            foreach (SPField field in site.RootWeb.Fields.OfType<TaxonomyField>())
            {
                properties.Add(new ManagedMetadataProperty(field, null));
            }
            foreach (SPWeb web in site.AllWebs)
            {
                foreach (SPList list in web.Lists)
                {
                    foreach (SPField field in list.Fields.OfType<TaxonomyField>())
                    {
                        properties.Add(new ManagedMetadataProperty(field, list));
                    }
                }
            }
            return properties;
        }

        public static List<SPSite> getAllSites(bool withoutAdministration)
        {
            List<SPSite> sites = new List<SPSite>();
            foreach (SPWebApplication webApplication in SPWebService.ContentService.WebApplications)
            {
                sites.AddRange(webApplication.Sites);
            }
            if (!withoutAdministration)
            {
                foreach (SPWebApplication webApplication in SPWebService.AdministrationService.WebApplications)
                {
                    sites.AddRange(webApplication.Sites);
                }
            }
            return sites;
        }
    }
}
