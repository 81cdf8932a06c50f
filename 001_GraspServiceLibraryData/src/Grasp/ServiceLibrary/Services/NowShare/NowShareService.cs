using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Grasp.ServiceLibrary.Tools;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Writing.Formatting;

namespace Grasp.ServiceLibrary.Services.NowShare
{
    /// <summary>
    /// The triple store that the service application's settings name: ontologies (any RDF syntax,
    /// see OntologyMetadata) are added to a named graph with SPARQL updates (INSERT ... WHERE {}, as
    /// Virtuoso refuses blank nodes in INSERT DATA), some hundred triples each, the triples that
    /// share a blank node in one update.
    /// </summary>
    public class NowShareService : INowShareService
    {
        private const int BatchSize = 500;
        private readonly GraspServiceApplication application;

        public NowShareService(GraspServiceApplication application)
        {
            if (application == null) throw new ArgumentNullException("application", "No Grasp service application is given.");
            this.application = application;
        }

        /// <summary>The graph of a file whose ontology has no IRI: the file's address.</summary>
        public static Uri graphFor(SPFile file)
        {
            return new Uri(file.Item.ParentList.ParentWeb.Url + "/" + file.Url);
        }

        public void LoadOntology(SPFile file, Uri graph)
        {
            using (Stream stream = file.OpenBinaryStream())
            {
                load(new OntologyMetadata(stream).graph, graph ?? graphFor(file));
            }
        }

        public void LoadGraphFromStream(StreamReader reader, Uri graph)
        {
            load(new OntologyMetadata(new StringBuilder(reader.ReadToEnd())).graph, graph);
        }

        public void Sparqlupdate(string update)
        {
            application.Storage.Update(update);
        }

        private void load(IGraph g, Uri graph)
        {
            NTriplesFormatter formatter = new NTriplesFormatter(NTriplesSyntax.Rdf11);
            foreach (List<Triple> batch in batches(g.Triples))
            {
                Sparqlupdate("INSERT { GRAPH <" + graph.AbsoluteUri + "> {\n" + string.Join("\n", batch.Select(formatter.Format)) + "\n} } WHERE {}");
            }
        }

        /// <summary>The triples in batches; the triples linked by blank nodes stay in one batch.</summary>
        private static IEnumerable<List<Triple>> batches(IEnumerable<Triple> triples)
        {
            Dictionary<INode, INode> parent = new Dictionary<INode, INode>();
            Func<INode, INode> root = null;
            root = n => parent.ContainsKey(n) && !parent[n].Equals(n) ? (parent[n] = root(parent[n])) : n;
            List<Triple> ground = new List<Triple>();
            List<Triple> linked = new List<Triple>();
            foreach (Triple t in triples)
            {
                List<INode> blanks = new[] { t.Subject, t.Object }.Where(n => n.NodeType == NodeType.Blank).ToList();
                if (blanks.Count == 0) { ground.Add(t); continue; }
                linked.Add(t);
                foreach (INode b in blanks) if (!parent.ContainsKey(b)) parent[b] = b;
                if (blanks.Count == 2) parent[root(blanks[0])] = root(blanks[1]);
            }
            List<Triple> batch = new List<Triple>();
            foreach (IEnumerable<Triple> group in linked.GroupBy(t => root(t.Subject.NodeType == NodeType.Blank ? t.Subject : t.Object))
                .Cast<IEnumerable<Triple>>().Concat(ground.Select(t => new[] { t })))
            {
                if (batch.Count > 0 && batch.Count + group.Count() > BatchSize)
                {
                    yield return batch;
                    batch = new List<Triple>();
                }
                batch.AddRange(group);
            }
            if (batch.Count > 0) yield return batch;
        }
    }
}
