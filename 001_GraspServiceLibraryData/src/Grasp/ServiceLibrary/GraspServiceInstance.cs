using Microsoft.SharePoint.Administration;

namespace Grasp.ServiceLibrary
{
    /// <summary>
    /// The Grasp service on a server.
    /// </summary>
    public class GraspServiceInstance : SPIisWebServiceInstance
    {
        public GraspServiceInstance(SPServer server, GraspService service) : base(server, service) { }
    }
}
