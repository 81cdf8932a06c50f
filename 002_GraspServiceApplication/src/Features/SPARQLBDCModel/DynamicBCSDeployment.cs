/*
 * Exposes the model import receiver unchanged for the SPARQL feature receiver to call directly.
 */
using Microsoft.Office.SharePoint.ClientExtensions.Deployment;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Administration;

namespace GraspServiceApplication.Features.SPARQLBDCModel
{
    public class DynamicBCSDeployment : ImportModelReceiver
    {
    }
}
