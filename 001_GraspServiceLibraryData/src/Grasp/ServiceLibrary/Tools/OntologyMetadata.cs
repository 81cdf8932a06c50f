using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VDS.RDF;
using VDS.RDF.Parsing;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// An ontology read from its file, in any RDF syntax that dotNetRdf reads (the syntax is
    /// guessed from the content): its IRI (the owl:Ontology, else the skos:ConceptScheme, the first
    /// by IRI), title, version, documentation, syntax, and the numbers of its triples, classes,
    /// properties and individuals. Content that is no RDF, or holds no triple, throws.
    /// </summary>
    public class OntologyMetadata
    {
        private const string RDF = "http://www.w3.org/1999/02/22-rdf-syntax-ns#", RDFS = "http://www.w3.org/2000/01/rdf-schema#",
            OWL = "http://www.w3.org/2002/07/owl#", SKOS = "http://www.w3.org/2004/02/skos/core#",
            DC = "http://purl.org/dc/elements/1.1/", DCTERMS = "http://purl.org/dc/terms/";

        /// <summary>The syntaxes tried, each with its parser (a graph or a dataset parser).</summary>
        private static readonly Tuple<string, Func<object>>[] syntaxes =
        {
            Tuple.Create("RDF/XML", (Func<object>)(() => new RdfXmlParser())),
            Tuple.Create("Turtle", (Func<object>)(() => new TurtleParser())),
            Tuple.Create("Notation 3", (Func<object>)(() => new Notation3Parser())),
            Tuple.Create("N-Triples", (Func<object>)(() => new NTriplesParser())),
            Tuple.Create("RDF/JSON", (Func<object>)(() => new RdfJsonParser())),
            Tuple.Create("JSON-LD", (Func<object>)(() => new JsonLdParser())),
            Tuple.Create("TriG", (Func<object>)(() => new TriGParser())),
            Tuple.Create("N-Quads", (Func<object>)(() => new NQuadsParser())),
            Tuple.Create("TriX", (Func<object>)(() => new TriXParser())),
        };

        public string uri, title, version, documentation, syntax;
        public int triples, classes, properties, obj_properties, data_properties, annot_properties, individuals;

        /// <summary>The ontology's triples (those of all graphs of a dataset).</summary>
        public readonly Graph graph = new Graph();

        public OntologyMetadata(Stream stream) : this(new StringBuilder(new StreamReader(stream).ReadToEnd())) { }

        public OntologyMetadata(StringBuilder content)
        {
            parse(content.ToString());
            triples = graph.Triples.Count;
            if (triples == 0) throw new RdfParseException("The file holds no RDF triples.");

            INode ontology = new[] { OWL + "Ontology", SKOS + "ConceptScheme" }
                .SelectMany(t => typed(t).OfType<IUriNode>().OrderBy(n => n.Uri.AbsoluteUri, StringComparer.Ordinal)).FirstOrDefault();
            if (ontology != null)
            {
                uri = ((IUriNode)ontology).Uri.AbsoluteUri;
                title = text(ontology, DCTERMS + "title", DC + "title", RDFS + "label", SKOS + "prefLabel");
                version = text(ontology, OWL + "versionInfo", OWL + "versionIRI");
                documentation = text(ontology, DCTERMS + "description", DC + "description", RDFS + "comment", SKOS + "definition");
            }
            classes = typed(OWL + "Class", RDFS + "Class").Count();
            obj_properties = typed(OWL + "ObjectProperty").Count();
            data_properties = typed(OWL + "DatatypeProperty").Count();
            annot_properties = typed(OWL + "AnnotationProperty").Count();
            properties = typed(RDF + "Property", OWL + "ObjectProperty", OWL + "DatatypeProperty", OWL + "AnnotationProperty").Count();
            // the things typed by something other than the RDF, RDFS and OWL vocabulary (or owl:NamedIndividual)
            individuals = graph.GetTriplesWithPredicate(graph.CreateUriNode(new Uri(RDF + "type")))
                .Where(t => t.Object is IUriNode && isIndividualType(((IUriNode)t.Object).Uri.AbsoluteUri))
                .Select(t => t.Subject).Distinct().Count();
        }

        private static bool isIndividualType(string type)
        {
            return type == OWL + "NamedIndividual" || !(type.StartsWith(RDF) || type.StartsWith(RDFS) || type.StartsWith(OWL));
        }

        /// <summary>
        /// Reads the content with the parser whose syntax dotNetRdf guesses, else with the first
        /// other one that reads it; when none does, the guessed parser's error is thrown.
        /// </summary>
        private void parse(string content)
        {
            string guessed = StringParser.GetParser(content).GetType().Name;
            Exception first = null;
            foreach (Tuple<string, Func<object>> s in syntaxes.OrderBy(s => s.Item2().GetType().Name == guessed ? 0 : 1))
            {
                try
                {
                    object parser = s.Item2();
                    Graph g = new Graph();
                    if (parser is IRdfReader)
                    {
                        ((IRdfReader)parser).Load(g, new StringReader(content));
                    }
                    else
                    {
                        TripleStore store = new TripleStore();
                        ((IStoreReader)parser).Load(store, new StringReader(content));
                        foreach (IGraph part in store.Graphs) g.Merge(part);
                    }
                    graph.Merge(g);
                    syntax = s.Item1;
                    return;
                }
                catch (Exception e)
                {
                    if (first == null) first = e;
                }
            }
            throw first is RdfParseException ? first : new RdfParseException("The file is no RDF: " + first.Message, first);
        }

        private IEnumerable<INode> typed(params string[] types)
        {
            INode type = graph.CreateUriNode(new Uri(RDF + "type"));
            return types.SelectMany(t => graph.GetTriplesWithPredicateObject(type, graph.CreateUriNode(new Uri(t)))).Select(t => t.Subject).Distinct();
        }

        /// <summary>The first literal of the first of the predicates that the node has, English or plain preferred.</summary>
        private string text(INode subject, params string[] predicates)
        {
            foreach (string p in predicates)
            {
                List<INode> values = graph.GetTriplesWithSubjectPredicate(subject, graph.CreateUriNode(new Uri(p))).Select(t => t.Object).ToList();
                INode best = (INode)values.OfType<ILiteralNode>().OrderBy(l => l.Language == "" || l.Language.StartsWith("en") ? 0 : 1).FirstOrDefault()
                    ?? values.OfType<IUriNode>().FirstOrDefault();
                if (best is ILiteralNode) return ((ILiteralNode)best).Value;
                if (best is IUriNode) return ((IUriNode)best).Uri.AbsoluteUri;
            }
            return null;
        }
    }
}
