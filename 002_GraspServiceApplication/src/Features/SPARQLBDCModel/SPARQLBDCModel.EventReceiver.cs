/*
 * Deploys and retracts the SPARQL BDC model from a farm-scoped feature by passing the feature
 * properties to the import receiver. Before each call, ReworkProperty writes a site URL into the
 * definition's SiteUrl property. The URL comes from the farm property named by SiteUrlProp when
 * that is set, and otherwise from the first suitable web application.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace GraspServiceApplication.Features.SPARQLBDCModel
{
    /// <remarks>
    /// This feature is scoped to farm, which is why we need to find a web-application to deploy the feature too.
    /// By default, this will be the first non-admincentral web-application that holds a site collection.
    /// This can be overriden in Central Administration as a property on the farm -> override property value is the URL of the web-app to deploy BDC model too.
    /// </remarks>

    [Guid("ec6aae0e-fa5e-4a36-8b2b-e66ec607ec49")]
    public class SPARQLBDCModelEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// SiteUrl holds the target site URL, and SiteUrlProp holds the name of the farm property
        /// that can override it.
        /// </summary>
        private const string SiteUrl = "SiteUrl";
        private const string SiteUrlProp = "SiteUrlProp";
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            ReworkProperty(properties);

            var graspBDCDeployment = new DynamicBCSDeployment();
            graspBDCDeployment.FeatureActivated(properties);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            ReworkProperty(properties);

            var graspBDCDeployment = new DynamicBCSDeployment();
            graspBDCDeployment.FeatureDeactivating(properties);
        }

        /// <summary>
        /// Casts the feature parent to a web service to reach the farm. The key of the farm
        /// property is itself read from the definition's SiteUrlProp value.
        /// </summary>
        private void ReworkProperty(SPFeatureReceiverProperties properties)
        {
            var farm = (properties.Feature.Parent as SPWebService).Farm;

            // A farm property that is missing or empty falls through to the automatic search.
            if (farm.Properties[properties.Definition.Properties[SiteUrlProp].Value] != null && farm.Properties[properties.Definition.Properties[SiteUrlProp].Value].ToString() != "")
            {
                properties.Definition.Properties[SiteUrl].Value = farm.Properties[properties.Definition.Properties[SiteUrlProp].Value].ToString();
                properties.Feature.Properties.Update();
            }
            else
            {
                string actualURL = string.Empty;
                SPWebService service = properties.Feature.Parent as SPWebService;
                SPWebApplicationCollection apps = service.WebApplications;
                bool found = false;
                // Takes the first web application in collection order that is not Central
                // Administration and has a site collection. With Central Administration, an app
                // with no sites and an app with three sites, the third is chosen and its first
                // site's URL is used.
                foreach (SPWebApplication app in apps)
                {
                    if (app.Sites.Count > 0 && !app.IsAdministrationWebApplication)
                    {
                        if (app != null)
                        {
                            // The SPSite is opened from the collection, so it is disposed here
                            // once its URL has been read.
                            using (SPSite site = app.Sites[0])
                            {
                                actualURL = site.Url;
                            }
                            if (properties.Definition.Properties[SiteUrl] == null)
                            {
                                properties.Definition.Properties.Add(new SPFeatureProperty(SiteUrl, actualURL));
                            }
                            else
                            {
                                properties.Definition.Properties[SiteUrl].Value = actualURL;
                            }
                            properties.Feature.Properties.Update();
                        }
                        found = true;
                        break;
                    }
                }
                // Reached only when no web application qualified; the message names the farm
                // property to set instead.
                if (!found)
                {
                    throw new ArgumentException("Could not find a web-application to deploy feature to. Please select via farm property '" + properties.Definition.Properties[SiteUrlProp].Value + "'");
                }
            }
        }
    }
}
