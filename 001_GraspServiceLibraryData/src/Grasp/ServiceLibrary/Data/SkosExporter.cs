/*
 * Builds one dotNetRDF graph from a fixed list of term sets and serialises it in a chosen RDF
 * syntax. The constructors only decide which term sets are taken: every set reachable from a site,
 * from a term store or from a group, or a single set. exportTaxonomyAsSKOS then walks each set and
 * its terms and asserts SKOS triples, while the private helpers build IRIs and literals. Links to
 * parents and related terms use IRIs computed the same way as a concept's own, so a link resolves
 * to the exported concept when its target is part of the same export. Optional metadata triples
 * are added by describe under the caller's flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using VDS.RDF;
using VDS.RDF.Writing;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// Writes term sets as SKOS: each term set a concept scheme, each term a concept with its
    /// labels and descriptions per language, its parent and extra parents as broader concepts and
    /// its related terms; what SkosImporter reads back. A term's or term set's IRI is its "uri"
    /// custom property, else _prefix followed by its id.
    /// </summary>
    public class SkosExporter
    {
        public enum FORMAT { RDFXML, TURTLE, NTRIPLES, N3 }

        /// <summary>
        /// File extensions a caller can pair with each FORMAT when naming the output.
        /// </summary>
        public static readonly Dictionary<FORMAT, string> suffixForFormat = new Dictionary<FORMAT, string>
        {
            { FORMAT.RDFXML, "rdf" }, { FORMAT.TURTLE, "ttl" }, { FORMAT.NTRIPLES, "nt" }, { FORMAT.N3, "n3" }
        };

        private const string DCTERMS = "http://purl.org/dc/terms/";
        private const string TAXONOMY = "urn:grasp:taxonomy#";

        /// <summary>
        /// Used for items without a "uri" custom property, with the Guid's default text form
        /// appended. It is public so a caller can change it before exporting.
        /// </summary>
        public string _prefix = "urn:uuid:";

        private readonly List<TermSet> termSets;

        public SkosExporter(SPSite site)
        {
            // Takes every term set of every group in every term store that the site's taxonomy
            // session reaches.
            termSets = new TaxonomySession(site).TermStores.SelectMany(s => s.Groups).SelectMany(g => g.TermSets).ToList();
        }

        public SkosExporter(TermStore termStore)
        {
            termSets = termStore.Groups.SelectMany(g => g.TermSets).ToList();
        }

        public SkosExporter(Group group)
        {
            termSets = group.TermSets.ToList();
        }

        public SkosExporter(TermSet termSet)
        {
            termSets = new List<TermSet> { termSet };
        }

        /// <summary>
        /// Each of the five flags turns on one metadata triple per scheme and per concept, written
        /// by describe. Nothing reaches output until the whole graph is built.
        /// </summary>
        public void exportTaxonomyAsSKOS(Stream output, FORMAT format, bool availableForTagging, bool guid, bool creationDate, bool creator, bool modificationDate)
        {
            Graph g = new Graph();
            // Prefixes only shorten the Turtle, N3 and RDF/XML output; N-Triples writes full IRIs.
            g.NamespaceMap.AddNamespace("skos", new Uri(SkosImporter.SKOS));
            g.NamespaceMap.AddNamespace("dcterms", new Uri(DCTERMS));
            g.NamespaceMap.AddNamespace("taxonomy", new Uri(TAXONOMY));
            INode type = g.CreateUriNode(new Uri("http://www.w3.org/1999/02/22-rdf-syntax-ns#type"));

            foreach (TermSet termSet in termSets)
            {
                INode scheme = iri(g, termSet.CustomProperties, termSet.Id);
                g.Assert(scheme, type, skos(g, "ConceptScheme"));
                // The term set name has no per-language variants here, so it is tagged with the
                // store's default language.
                g.Assert(scheme, skos(g, "prefLabel"), g.CreateLiteralNode(termSet.Name, language(termSet.TermStore.DefaultLanguage)));
                describe(g, scheme, termSet, availableForTagging, guid, creationDate, creator, modificationDate);

                // GetAllTerms yields nested terms too, so concepts are written flat and the
                // hierarchy comes only from broader links.
                foreach (Term term in termSet.GetAllTerms())
                {
                    INode concept = iri(g, term.CustomProperties, term.Id);
                    g.Assert(concept, type, skos(g, "Concept"));
                    g.Assert(concept, skos(g, "inScheme"), scheme);
                    // Only root terms are linked as top concepts; deeper terms are tied to the
                    // scheme only by inScheme.
                    if (term.IsRoot) g.Assert(concept, skos(g, "topConceptOf"), scheme);
                    foreach (Label label in term.Labels)
                    {
                        // A label that is the default for its language becomes prefLabel and any
                        // other becomes altLabel, which matches how SkosImporter reads them back.
                        g.Assert(concept, skos(g, label.IsDefaultForLanguage ? "prefLabel" : "altLabel"), g.CreateLiteralNode(label.Value, language(label.Language)));
                    }
                    // Only store languages with a non-empty description produce a skos:definition.
                    foreach (int lcid in termSet.TermStore.Languages.Where(l => term.GetDescription(l) != ""))
                    {
                        g.Assert(concept, skos(g, "definition"), g.CreateLiteralNode(term.GetDescription(lcid), language(lcid)));
                    }
                    // Extra parents stored through TermTools are resolved across the whole store
                    // and joined with the real parent. A root term's null parent and ids that
                    // resolve to no term are dropped by the filter below.
                    List<Term> parents = TermTools.getParentGUIDs(term).Select(id => termSet.TermStore.GetTerm(new Guid(id))).ToList();
                    parents.Add(term.Parent);
                    foreach (Term parent in parents.Where(p => p != null))
                    {
                        // Targets get IRIs by the same rule as concepts, so a link points at the
                        // exported concept whenever the target is part of this export.
                        g.Assert(concept, skos(g, "broader"), iri(g, parent.CustomProperties, parent.Id));
                    }
                    foreach (Term related in TermTools.getRelatedGUIDs(term).Select(id => termSet.TermStore.GetTerm(new Guid(id))).Where(t => t != null))
                    {
                        g.Assert(concept, skos(g, "related"), iri(g, related.CustomProperties, related.Id));
                    }
                    describe(g, concept, term, availableForTagging, guid, creationDate, creator, modificationDate);
                }
            }

            // Writes UTF-8 without a byte order mark. The StreamWriter is never disposed, so the
            // caller's stream is not closed here; Flush pushes the buffered text into it.
            TextWriter text = new StreamWriter(output, new UTF8Encoding(false));
            writer(format).Save(g, text, true);
            text.Flush();
        }

        private static IRdfWriter writer(FORMAT format)
        {
            switch (format)
            {
                case FORMAT.TURTLE: return new CompressingTurtleWriter();
                case FORMAT.NTRIPLES: return new NTriplesWriter();
                case FORMAT.N3: return new Notation3Writer();
                // RDFXML, and any other value, falls through to RDF/XML.
                default: return new RdfXmlWriter();
            }
        }

        private void describe(Graph g, INode subject, TermSetItem item, bool availableForTagging, bool guid, bool creationDate, bool creator, bool modificationDate)
        {
            // ToLiteral produces typed boolean and date literals, while Id and Owner are written
            // as plain strings.
            if (availableForTagging) g.Assert(subject, g.CreateUriNode(new Uri(TAXONOMY + "isAvailableForTagging")), item.IsAvailableForTagging.ToLiteral(g));
            if (guid) g.Assert(subject, dcterms(g, "identifier"), g.CreateLiteralNode(item.Id.ToString()));
            if (creationDate) g.Assert(subject, dcterms(g, "created"), item.CreatedDate.ToLiteral(g));
            if (creator) g.Assert(subject, dcterms(g, "creator"), g.CreateLiteralNode(item.Owner));
            if (modificationDate) g.Assert(subject, dcterms(g, "modified"), item.LastModifiedDate.ToLiteral(g));
        }

        private INode iri(Graph g, IDictionary<string, string> customProperties, Guid id)
        {
            // A "uri" custom property wins, so concepts that SkosImporter created keep their
            // source IRI when exported.
            return g.CreateUriNode(new Uri(customProperties.ContainsKey("uri") ? customProperties["uri"] : _prefix + id));
        }

        private static INode skos(Graph g, string name)
        {
            return g.CreateUriNode(new Uri(SkosImporter.SKOS + name));
        }

        private static INode dcterms(Graph g, string name)
        {
            return g.CreateUriNode(new Uri(DCTERMS + name));
        }

        private static string language(int lcid)
        {
            // For example, LCID 1033 gives "en-US".
            return new CultureInfo(lcid).Name;
        }
    }
}
