using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.SharePoint;
using Grasp.ServiceLibrary.Drivers;
using Grasp.ServiceLibrary.Tools;
using VDS.RDF;
using VDS.RDF.Query;

namespace Grasp.ServiceLibrary.Client
{
    /// <summary>
    /// The client of the Grasp service application that a service context reaches (through the
    /// proxy in its proxy group); it calls the application in process.
    /// </summary>
    public class GraspClient
    {
        private readonly SPServiceContext context;

        public GraspClient(SPServiceContext context)
        {
            this.context = context;
        }

        private GraspServiceApplication application
        {
            get
            {
                GraspServiceApplication application = GraspServiceApplication.reachedFrom(context);
                if (application == null) throw new InvalidOperationException("No Grasp service application is connected to this site.");
                return application;
            }
        }

        /// <summary>Runs a query on the application's triple store; a graph (CONSTRUCT, DESCRIBE) comes as
        /// results of s, p and o, as the SPARQL web part gives an external endpoint's graph.</summary>
        public SparqlResultSet Sparql(string query)
        {
            object results = application.Storage.Query(query);
            return results as SparqlResultSet ?? GraspTools.convertGraphToSparqlResultSet((Graph)results);
        }

        /// <summary>The named graphs of the triple store.</summary>
        public List<Uri> ListGraphs()
        {
            return Sparql("SELECT DISTINCT ?g WHERE { GRAPH ?g { ?s ?p ?o } }").Results
                .Select(r => r["g"]).OfType<IUriNode>().Select(n => n.Uri).ToList();
        }

        /// <summary>Makes the application read its stored settings again.</summary>
        public void Reinitialize()
        {
            application.Reinitialize();
        }

        /// <summary>Whether a triple store with these (unsaved) settings answers a query.</summary>
        public bool IsReady(string url, string type, string user, string password)
        {
            try
            {
                using (GenericManager storage = GenericManager.getStorage(type, url, user, password))
                {
                    return storage.Query("ASK WHERE { ?s ?p ?o }") is SparqlResultSet;
                }
            }
            catch (Exception e)
            {
                Logger.error("The triple store " + type + " at " + url + " does not answer", e);
                return false;
            }
        }

        /// <summary>The application's state, one line each, for the debug label (HTML).</summary>
        public string GetServiceDebug()
        {
            GraspServiceApplication application = this.application;
            string user = SPARQLSettingsStorage.getTriplestoreUser(application);
            string host = SPARQLSettingsStorage.getMemcachedHost(application);
            string[] lines =
            {
                "Service application: " + application.Name + " (" + application.Id + "), " + application.Status,
                "Triple store: " + SPARQLSettingsStorage.getTriplestoreType(application) + " at " + SPARQLSettingsStorage.getTriplestoreURL(application)
                    + (user == "" ? "" : " as " + user),
                "Memcached: " + (host == "" ? "none" : host + ":" + SPARQLSettingsStorage.getMemcachedPort(application)),
                "Licence stored: " + (string.IsNullOrEmpty((string)application.Properties["Grasp.LicenseText"]) ? "no" : "yes"),
            };
            return string.Join("<br />", lines.Select(WebUtility.HtmlEncode));
        }

        /// <summary>The Id of the application.</summary>
        public string GetGraspSAGUID()
        {
            return application.Id.ToString();
        }
    }
}
