using System;
using Microsoft.SharePoint.Administration;

namespace Grasp.ServiceLibrary
{
    /// <summary>
    /// The Grasp service of the farm; its applications are created with Default.aspx.
    /// </summary>
    public class GraspService : SPIisWebService
    {
        public GraspService(SPFarm farm) : base(farm) { }

        public override SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            return new SPAdministrationLink("/_layouts/GraspServiceApplication/Default.aspx");
        }
    }
}
