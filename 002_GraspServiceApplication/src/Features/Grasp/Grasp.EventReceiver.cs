/*
 * Cleans up what the Grasp feature put on a site collection when the feature is deactivated or
 * uninstalled. Both events call removeWebPartFromCatalog for the same four names. Each call
 * deletes a matching .webpart file from the Web Part Gallery of the root web of the site
 * collection the feature is attached to. Two further helpers can strip web parts with a given
 * title from pages and delete lists that use the OntologyMetadata content type, with RemoveWebPart
 * doing the per-page work. FeatureActivated does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.PowerShell;
using Microsoft.SharePoint.Utilities;
using GraspServiceApplication.Features.Grasp;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Management.Automation;

namespace GraspServiceApplication.Features.Grasp
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation and uninstallation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("202bca23-f356-4072-a7c4-6ade22661dfe")]
    public class GraspEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {            
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {            
            // The four names are gallery file names without their .webpart extension, and each
            // call scans the gallery again.
            removeWebPartFromCatalog(properties, "SPARQLQueryWebPart");
            removeWebPartFromCatalog(properties, "TermTreeView");
            removeWebPartFromCatalog(properties, "TermDetailsView");
            removeWebPartFromCatalog(properties, "DocumentList");
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            // Same removal as on deactivation, so the gallery is cleared even if the feature is
            // uninstalled without being deactivated first. An uninstall that names no activated
            // feature (properties.Feature is null) has no site whose gallery it could clear.
            if (properties.Feature == null) return;
            removeWebPartFromCatalog(properties, "SPARQLQueryWebPart");
            removeWebPartFromCatalog(properties, "TermTreeView");
            removeWebPartFromCatalog(properties, "TermDetailsView");
            removeWebPartFromCatalog(properties, "DocumentList");
        }

        /// <summary>
        /// Walks every web of the feature's site collection and removes web parts titled
        /// webPartName from each item in that web's pages library. The library name is a localized
        /// resource looked up in the locale of the current request's web. If a web has no such
        /// library the method returns at once, so webs after it in AllWebs are not visited.
        /// </summary>
        private void removeWebPartContent(SPFeatureReceiverProperties properties, string webPartName)
        {
            // The feature parent is expected to be a site collection; it is the object the feature
            // properties hold, so it is not disposed here.
            SPSite site = properties.Feature.Parent as SPSite;
            {
                foreach (SPWeb web in site.AllWebs)
                {
                    string ListPagesName = SPUtility.GetLocalizedString("$Resources:List_Pages_UrlName", "cmscore",
                                    SPContext.Current.Web.RegionalSettings.LocaleId);
                    SPList SitePagesList = web.Lists.TryGetList(ListPagesName);
                    if (SitePagesList == null) { return; }

                    // Item URLs are relative to their web, so RemoveWebPart prefixes them with the
                    // web's URL.
                    foreach (SPListItem item in SitePagesList.Items)
                    {
                        string path = item.Url;
                        RemoveWebPart(web, path, webPartName);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes each list that uses the root web's OntologyMetadata content type and does
        /// nothing if that content type is absent.
        /// </summary>
        private void removeCTContent(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;
            {
                SPContentType contentType = site.RootWeb.ContentTypes["OntologyMetadata"];
                if (contentType != null)
                {
                    IList<SPContentTypeUsage> contentTypesUsingDocType = SPContentTypeUsage.GetUsages(contentType);
                    foreach (SPContentTypeUsage cTypeUsing in contentTypesUsingDocType)
                    {
                        // if the content type is added to a list or document library
                        if (cTypeUsing.IsUrlToList == true)
                        {
                            // A usage gives only a URL, so each web of the current context's site
                            // is tried in turn. GetList throws FileNotFoundException for webs that
                            // do not hold that URL, and those webs are skipped.
                            foreach (SPWeb web in SPContext.Current.Site.AllWebs)
                            {
                                try
                                {
                                    SPList list = web.GetList(cTypeUsing.Url);
                                    if (list != null) { list.Delete(); }
                                }
                                catch (FileNotFoundException)
                                {
                                    // no-op
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every web part whose title equals webPartTitle from the shared view of the page
        /// at web.Url plus '/' plus page.
        /// </summary>
        private void RemoveWebPart(SPWeb web, string page, string webPartTitle)
        {
            var manager = web.GetLimitedWebPartManager(web.Url + "/" + page, System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
            IEnumerable<System.Web.UI.WebControls.WebParts.WebPart> allWebParts = manager.WebParts.Cast<System.Web.UI.WebControls.WebParts.WebPart>().Where(webPart => webPart.Title == webPartTitle);
            // Matches are copied out first because Where is evaluated lazily, and deleting while
            // enumerating it would change the manager's collection mid-iteration.
            List<System.Web.UI.WebControls.WebParts.WebPart> deleteThese = new List<System.Web.UI.WebControls.WebParts.WebPart>();
            foreach (System.Web.UI.WebControls.WebParts.WebPart wpart in allWebParts)
            {
                deleteThese.Add(wpart);
            }
            foreach (var wpart in deleteThese)
            {
                manager.DeleteWebPart(wpart);
            }
            web.Update();
        }

        /// <summary>
        /// Removes the gallery file named webPartName plus '.webpart', comparing names exactly and
        /// case-sensitively.
        /// </summary>
        private void removeWebPartFromCatalog(SPFeatureReceiverProperties properties, string webPartName)
        {
            SPSite site = properties.Feature.Parent as SPSite;
            {
                SPList catalog = site.RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog);
                // Scans from the last item downward and stops at the first match, so at most one
                // file is deleted. For 'TermTreeView', only the last item named
                // 'TermTreeView.webpart' is removed.
                for (int i = catalog.ItemCount - 1; i >= 0; i--)
                {
                    string name = catalog.Items[i].Name;
                    if ((webPartName + ".webpart") == name)
                    {
                        catalog.Items[i].Delete();
                        break;
                    }
                }

            }
        }

    }
}
