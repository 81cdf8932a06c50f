using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Grasp.ServiceLibrary.Drivers;

namespace Grasp.ServiceLibrary
{
    /// <summary>
    /// A Grasp service application: its settings (SPARQLSettingsStorage) and licence are kept in
    /// its Properties; it queries the triple store those settings name.
    /// </summary>
    public class GraspServiceApplication : SPIisWebServiceApplication
    {
        [NonSerialized]
        private GenericManager storage;

        public GraspServiceApplication(string name, GraspService service, SPIisWebServiceApplicationPool applicationPool)
            : base(name, service, applicationPool)
        {
        }

        public override SPAdministrationLink ManageLink
        {
            get { return new SPAdministrationLink("/_layouts/GraspServiceApplication/Manage.aspx?ApplicationId=" + Id); }
        }

        /// <summary>The application that the current request's site reaches; null when there is none.</summary>
        public static GraspServiceApplication getGraspServiceApplication()
        {
            return reachedFrom(SPServiceContext.Current);
        }

        /// <summary>The application whose proxy is in the context's proxy group; null when there is none.</summary>
        internal static GraspServiceApplication reachedFrom(SPServiceContext context)
        {
            GraspServiceApplicationProxy proxy = context == null ? null : context.GetDefaultProxy(typeof(GraspServiceApplicationProxy)) as GraspServiceApplicationProxy;
            GraspService service = SPFarm.Local.Services.GetValue<GraspService>();
            if (proxy == null || service == null) return null;
            return service.Applications.OfType<GraspServiceApplication>().FirstOrDefault(a => a.Uri == proxy.ServiceEndpointUri);
        }

        /// <summary>The triple store that the stored settings name, kept until Reinitialize.</summary>
        internal GenericManager Storage
        {
            get
            {
                if (storage == null)
                {
                    storage = GenericManager.getStorage(SPARQLSettingsStorage.getTriplestoreType(this), SPARQLSettingsStorage.getTriplestoreURL(this),
                        SPARQLSettingsStorage.getTriplestoreUser(this), SPARQLSettingsStorage.getTriplestorePass(this));
                }
                return storage;
            }
        }

        /// <summary>Reads the stored settings again at the next query.</summary>
        internal void Reinitialize()
        {
            storage = null;
        }
    }
}
