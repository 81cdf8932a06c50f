using Microsoft.SharePoint.Administration;

namespace Grasp.ServiceLibrary
{
    /// <summary>
    /// The farm's proxy of the Grasp service; the proxies of its applications belong to it.
    /// </summary>
    public class GraspServiceProxy : SPIisWebServiceProxy
    {
        public GraspServiceProxy(SPFarm farm) : base(farm) { }
    }
}
