using System;
using Microsoft.SharePoint.Administration;

namespace Grasp.ServiceLibrary
{
    /// <summary>
    /// Connects the sites of a proxy group to the Grasp service application at the given address.
    /// </summary>
    public class GraspServiceApplicationProxy : SPIisWebServiceApplicationProxy
    {
        public GraspServiceApplicationProxy(string name, GraspServiceProxy serviceProxy, Uri serviceEndpointUri)
            : base(name, serviceProxy, serviceEndpointUri)
        {
        }
    }
}
