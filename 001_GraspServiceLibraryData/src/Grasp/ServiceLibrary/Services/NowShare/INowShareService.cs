using System;
using System.IO;
using Microsoft.SharePoint;

namespace Grasp.ServiceLibrary.Services.NowShare
{
    /// <summary>Puts ontologies into the triple store of a service application and updates it.</summary>
    public interface INowShareService
    {
        /// <summary>Loads the ontology file into the graph (null: the graph named after the file's address).</summary>
        void LoadOntology(SPFile file, Uri graph);

        /// <summary>Loads the ontology that the reader reads into the graph.</summary>
        void LoadGraphFromStream(StreamReader reader, Uri graph);

        /// <summary>Runs a SPARQL update on the triple store.</summary>
        void Sparqlupdate(string update);
    }
}
