/*
 * A SharePoint layouts page that exposes a static web method for script callers to check whether a
 * SPARQL endpoint answers a one-row query; the page itself does nothing on load.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using Grasp.ServiceLibrary.Tools;

namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public class CreateSPARQLBDCAjax : LayoutsPageBase
    {
        #region Protected methods

        protected void Page_Load(object sender, EventArgs e)
        {

        }

        [System.Web.Services.WebMethod]
        public static bool checkIfEndpointIsValid(string endpointURL)
        {
            try
            {
                // The query result is ignored, because only whether the call completes without
                // throwing decides validity.
                GraspTools.doQuery(endpointURL, "SELECT ?s WHERE { <http://dummy> <http://dummy> ?s . } LIMIT 1", "");
                return true;
            }
            catch (Exception)
            {
                // Any exception, whether from a malformed URL, the network or the query, is
                // reported as an invalid endpoint.
                return false;
            }
        }
        #endregion
    }
}
