using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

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
