/*
 * Loads an RDF file into a dotNetRDF graph, turns its SKOS concepts into TermNode objects with
 * readTermHierarchy, and writes them into a term store group in several passes. Every public
 * import and update entry ends in import: an SPListItem goes through its file, and an SPFile is
 * first copied to a temporary file. import first creates or updates terms scheme by scheme, with
 * parents before children. It then adds extra parents and related links once every term exists,
 * then deletes obsolete or manually created terms when asked, and commits the store last. The
 * terms dictionary, keyed by the "uri" property, is shared by these passes and grows as terms are
 * created; per-concept failures go to ErrorMessages instead of stopping the import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using VDS.RDF;
using VDS.RDF.Parsing;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// Reads a SKOS ontology (any RDF syntax) into a term store group: each concept scheme becomes
    /// a term set, each concept a term with its labels and descriptions per language and the
    /// custom property "uri" holding the concept's IRI. The first broader concept of the same
    /// scheme is the term's parent; further broader concepts become extra parents, and related
    /// concepts related terms (TermTools). Terms and term sets that exist already are found again
    /// by their "uri", so that importing again updates them.
    /// </summary>
    public class SkosImporter : TermImporter
    {
        /// <summary>
        /// Public so that SkosExporter builds its SKOS IRIs from the same namespace.
        /// </summary>
        public const string SKOS = "http://www.w3.org/2004/02/skos/core#";
        private const string RDF_TYPE = "http://www.w3.org/1999/02/22-rdf-syntax-ns#type";
        /// <summary>
        /// title() searches these in order to name a group or term set after a concept scheme; the
        /// first predicate that has any literal wins.
        /// </summary>
        private static readonly string[] TITLES = { SKOS + "prefLabel", "http://purl.org/dc/terms/title", "http://purl.org/dc/elements/1.1/title", "http://www.w3.org/2000/01/rdf-schema#label" };
        /// <summary>
        /// Read in this order for each concept, and the first description found for a language is
        /// kept, so skos:definition beats scopeNote and rdfs:comment.
        /// </summary>
        private static readonly string[] DESCRIPTIONS = { SKOS + "definition", SKOS + "scopeNote", "http://www.w3.org/2000/01/rdf-schema#comment" };

        /// <summary>Characters a term label may not hold, and what replaces them when constraints are ignored.</summary>
        private const string FORBIDDEN = ";\"<>|&\t";
        /// <summary>
        /// Matched to FORBIDDEN by position, so the character at index i here replaces FORBIDDEN[i]
        /// and both strings must keep the same length.
        /// </summary>
        private const string REPLACEMENTS = "；＂＜＞｜＆ ";

        public SkosImporter(TermStore termStore, Group group)
            : base(termStore.Id, group.Id)
        {
        }

        public SkosImporter(string termStoreName, string groupName)
            : base(termStoreName, groupName)
        {
        }

        public SkosImporter(Guid termStoreId, Guid groupId)
            : base(termStoreId, groupId)
        {
        }

        /// <summary>
        /// Imports the item's file first; recordDeployment runs only if the import did not throw.
        /// </summary>
        public override void importTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints)
        {
            importTaxonomy(site, item.File, ignoreConstraints);
            recordDeployment(item);
        }

        public override void importTaxonomy(SPSite site, string fileName, bool ignoreConstraints)
        {
            import(site, fileName, Path.GetFileName(fileName), ignoreConstraints, false, false, false, false);
        }

        public override void importTaxonomy(SPSite site, SPFile file, bool ignoreConstraints)
        {
            // A first import is an update with moving and all deletions switched off.
            updateTaxonomy(site, file, ignoreConstraints, false, false, false, false);
        }

        public override void updateTaxonomy(SPSite site, SPListItem item, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            updateTaxonomy(site, item.File, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
            recordDeployment(item);
        }

        public override void updateTaxonomy(SPSite site, string fileName, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            import(site, fileName, Path.GetFileName(fileName), ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
        }

        public override void updateTaxonomy(SPSite site, SPFile file, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            // The temporary name keeps the file's extension because load picks the RDF parser by
            // extension. The GUID keeps temporary names from colliding.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(file.Name));
            try
            {
                using (Stream source = file.OpenBinaryStream())
                using (Stream target = File.Create(path))
                {
                    source.CopyTo(target);
                }
                import(site, path, file.Name, ignoreConstraints, moveTerms, deleteObsoleteTerms, deleteManuallyCreatedTerms, deleteObsoleteLabels);
            }
            finally
            {
                // Runs even when parsing or writing fails, so no copy is left in the temp folder.
                File.Delete(path);
            }
        }

        /// <summary>
        /// The concepts of the graph, ordered by IRI, each with its scheme (its own, else that of
        /// a broader concept), labels, descriptions, broader and related concepts.
        /// </summary>
        public override IEnumerable<TermNode> readTermHierarchy(Graph g, out int numOfConcepts)
        {
            // nodes maps an absolute IRI to its single TermNode, and schemes holds, per node,
            // every scheme IRI the graph names for it.
            Dictionary<string, TermNode> nodes = new Dictionary<string, TermNode>();
            Dictionary<TermNode, List<string>> schemes = new Dictionary<TermNode, List<string>>();
            // Looks up or creates the node for an IRI. Any IRI used in a broader, narrower,
            // related or scheme triple therefore becomes a concept even without rdf:type
            // skos:Concept. The cast requires an IRI node, so callers filter out blank nodes
            // first.
            Func<INode, TermNode> node = n =>
            {
                TermNode t;
                string uri = ((IUriNode)n).Uri.AbsoluteUri;
                if (!nodes.TryGetValue(uri, out t))
                {
                    nodes.Add(uri, t = new TermNode { Uri = uri });
                    schemes.Add(t, new List<string>());
                }
                return t;
            };

            foreach (Triple t in triples(g, RDF_TYPE).Where(t => isUri(t.Object, SKOS + "Concept")))
            {
                if (t.Subject is IUriNode) node(t.Subject); else ErrorMessages.Add("A concept without an IRI was skipped.");
            }
            foreach (Triple t in triples(g, SKOS + "broader").Where(uriNodes)) node(t.Subject).Broader.Add(node(t.Object));
            // narrower is read as broader from the other side, so "A narrower B" and "B broader A"
            // give the same link.
            foreach (Triple t in triples(g, SKOS + "narrower").Where(uriNodes)) node(t.Object).Broader.Add(node(t.Subject));
            // related is made symmetric by adding it on both nodes; duplicates arising from both
            // directions are removed further down.
            foreach (Triple t in triples(g, SKOS + "related").Where(uriNodes))
            {
                node(t.Subject).Related.Add(node(t.Object));
                node(t.Object).Related.Add(node(t.Subject));
            }
            // inScheme and topConceptOf have the concept as subject, while hasTopConcept (below)
            // has it as object; all three add to the concept's scheme list.
            foreach (Triple t in triples(g, SKOS + "inScheme").Concat(triples(g, SKOS + "topConceptOf")).Where(uriNodes))
            {
                schemes[node(t.Subject)].Add(((IUriNode)t.Object).Uri.AbsoluteUri);
            }
            foreach (Triple t in triples(g, SKOS + "hasTopConcept").Where(uriNodes))
            {
                schemes[node(t.Object)].Add(((IUriNode)t.Subject).Uri.AbsoluteUri);
            }

            foreach (TermNode n in nodes.Values)
            {
                INode subject = g.CreateUriNode(new Uri(n.Uri));
                foreach (ILiteralNode l in literals(g, subject, SKOS + "prefLabel"))
                {
                    // Only the first prefLabel per language tag is kept. An untagged literal has
                    // the empty language, which lcidOf later maps to the store's default language.
                    if (!n.PrefLabels.ContainsKey(l.Language)) n.PrefLabels.Add(l.Language, l.Value);
                }
                foreach (ILiteralNode l in literals(g, subject, SKOS + "altLabel"))
                {
                    // Every altLabel is kept, grouped by language tag.
                    if (!n.AltLabels.ContainsKey(l.Language)) n.AltLabels.Add(l.Language, new List<string>());
                    n.AltLabels[l.Language].Add(l.Value);
                }
                foreach (string p in DESCRIPTIONS)
                {
                    foreach (ILiteralNode l in literals(g, subject, p))
                    {
                        if (!n.Descriptions.ContainsKey(l.Language)) n.Descriptions.Add(l.Language, l.Value);
                    }
                }
                // Deduplicated and sorted by ordinal IRI, so the parent that writeTerm picks (the
                // first broader concept with a term in the set) does not depend on triple order.
                n.Broader = n.Broader.Distinct().OrderBy(b => b.Uri, StringComparer.Ordinal).ToList();
                n.Related = n.Related.Where(r => r != n).Distinct().OrderBy(r => r.Uri, StringComparer.Ordinal).ToList();
                // A concept in several schemes goes to the ordinally smallest scheme IRI; the
                // value is null when the concept names none.
                n.SchemeUri = schemes[n].OrderBy(s => s, StringComparer.Ordinal).FirstOrDefault();
            }

            // concepts without a scheme of their own take that of their nearest broader concept
            foreach (TermNode n in nodes.Values.Where(x => x.SchemeUri == null && schemes[x].Count == 0))
            {
                // Walks up broader links breadth-first, level by level. A node enters a level only
                // when seen.Add accepts it, which ends cycles. Example: A broader B, B broader C,
                // and only C is in scheme S; level [B] has no scheme, the next level [C] does, so
                // A gets S. If no ancestor has a scheme, the levels run empty and SchemeUri stays
                // null.
                HashSet<TermNode> seen = new HashSet<TermNode> { n };
                List<TermNode> level = n.Broader;
                while (n.SchemeUri == null && level.Count > 0)
                {
                    // Only a node with a scheme of its own counts, and the first such node in the
                    // level, in broader order, wins.
                    TermNode withScheme = level.FirstOrDefault(b => schemes[b].Count > 0);
                    if (withScheme != null) n.SchemeUri = withScheme.SchemeUri;
                    level = level.SelectMany(b => b.Broader).Where(seen.Add).ToList();
                }
            }

            numOfConcepts = nodes.Count;
            // numOfConcepts counts every node, including IRIs seen only as link targets.
            return nodes.Values.OrderBy(n => n.Uri, StringComparer.Ordinal).ToList();
        }

        private void import(SPSite site, string path, string sourceName, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteTerms, bool deleteManuallyCreatedTerms, bool deleteObsoleteLabels)
        {
            Graph g = load(path);
            int numOfConcepts;
            List<TermNode> nodes = readTermHierarchy(g, out numOfConcepts).ToList();
            TermStore store = findTermStore(site);
            string firstScheme = nodes.Select(n => n.SchemeUri).Where(u => u != null).OrderBy(u => u, StringComparer.Ordinal).FirstOrDefault();
            // A group that must be created is named after the title of the ordinally first scheme,
            // or else after the source name without its extension. sourceName is the original file
            // name even when path is a temporary copy.
            Group group = findGroup(store, firstScheme != null ? title(g, firstScheme, store.DefaultLanguage) : Path.GetFileNameWithoutExtension(sourceName));

            Dictionary<string, Term> terms = new Dictionary<string, Term>();
            // Existing terms are found by "uri" across all term sets of the group; when two terms
            // share a uri, the first one met is used.
            foreach (Term t in group.TermSets.SelectMany(s => s.GetAllTerms()).Where(t => t.CustomProperties.ContainsKey("uri")))
            {
                if (!terms.ContainsKey(t.CustomProperties["uri"])) terms.Add(t.CustomProperties["uri"], t);
            }
            HashSet<Term> created = new HashSet<Term>();
            List<TermSet> termSets = new List<TermSet>();

            // Concepts without a scheme fall under the key "", which findTermSet maps to a term
            // set named after the source file.
            foreach (IGrouping<string, TermNode> scheme in nodes.GroupBy(n => n.SchemeUri ?? ""))
            {
                TermSet termSet = findTermSet(group, g, scheme.Key, Path.GetFileNameWithoutExtension(sourceName), store.DefaultLanguage);
                termSets.Add(termSet);
                // parentsFirst orders the scheme's concepts so that a parent term exists before
                // writeTerm looks it up for its child.
                foreach (TermNode node in parentsFirst(scheme))
                {
                    // A failing concept is reported and the loop goes on with the next one.
                    tryConcept(node, () => writeTerm(node, termSet, terms, created, store, ignoreConstraints, moveTerms, deleteObsoleteLabels));
                }
            }

            // Every concept IRI in the file; the link and delete passes use it to tell this file's
            // terms from others.
            HashSet<string> uris = new HashSet<string>(nodes.Select(n => n.Uri));
            // Second pass: links need terms at both ends, and those exist only after every scheme
            // has been written. Concepts whose name was rejected have no term and are skipped.
            foreach (TermNode node in nodes.Where(n => terms.ContainsKey(n.Uri)))
            {
                tryConcept(node, () => writeLinks(node, terms, uris, created.Contains(terms[node.Uri]), moveTerms));
            }

            // Deletion pass over the term sets this import wrote to. A term without "uri" counts
            // as manually created; a term with one is obsolete when the file no longer has its
            // IRI.
            foreach (Term t in termSets.SelectMany(s => s.GetAllTerms().Reverse()))
            {
                bool manual = !t.CustomProperties.ContainsKey("uri");
                if (manual ? deleteManuallyCreatedTerms : deleteObsoleteTerms && !uris.Contains(t.CustomProperties["uri"]))
                {
                    // A term with children is kept and reported rather than deleted.
                    if (t.TermsCount > 0) ErrorMessages.Add("The term \"" + t.Name + "\" was not deleted, it has child terms.");
                    else
                    {
                        unlink(t);
                        t.Delete();
                    }
                }
            }

            // Saves all changes made above in one commit.
            store.CommitAll();
            // Records the store and group actually used, which can differ from the requested group
            // name when a new group had to be created.
            importedTermStore = store.Name;
            importedGroup = group.Name;
        }

        private void tryConcept(TermNode node, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ErrorMessages.Add("The concept " + node.Uri + " could not be imported: " + e.Message);
            }
        }

        /// <summary>Creates the concept's term, or finds it by "uri" and moves it when asked; then its labels.</summary>
        private void writeTerm(TermNode node, TermSet termSet, Dictionary<string, Term> terms, HashSet<Term> created, TermStore store, bool ignoreConstraints, bool moveTerms, bool deleteObsoleteLabels)
        {
            // The parent is the first broader concept, in IRI order, whose term lies in this same
            // term set. Broader concepts in other term sets become extra parents in writeLinks.
            Term parent = node.Broader.Where(b => terms.ContainsKey(b.Uri)).Select(b => terms[b.Uri]).FirstOrDefault(t => t.TermSet == termSet);
            int lcid = store.DefaultLanguage;
            Term term;
            if (terms.TryGetValue(node.Uri, out term))
            {
                // An existing term moves only when moving is allowed, it already lies in this term
                // set, and its parent differs; a term found in another term set stays where it is.
                if (moveTerms && term.TermSet == termSet && term.Parent != parent)
                {
                    // the new parent leaves the extra parents, a term moved to the top leaves them all, on both sides
                    if (parent != null && TermTools.containsParentGUID(term, parent.Id.ToString())) TermTools.removeParentGUID(term, parent);
                    if (parent == null) foreach (string id in TermTools.getParentGUIDs(term)) TermTools.removeParentGUID(term, id);
                    // Moving to the term set makes the term a root term.
                    if (parent == null) term.Move(termSet); else term.Move(parent);
                }
            }
            else
            {
                // A new term is named by defaultName and checked like any label. A rejected name
                // creates no term, so the later passes skip the concept.
                string name = checkLabel(defaultName(node, lcid), node, ignoreConstraints);
                if (name == null) return;
                term = parent == null ? termSet.CreateTerm(name, lcid) : parent.CreateTerm(name, lcid);
                // The "uri" property is what lets the next import find this term again.
                term.SetCustomProperty("uri", node.Uri);
                // Added at once so that children written later in parentsFirst order find it as
                // their parent.
                terms.Add(node.Uri, term);
                created.Add(term);
            }

            // keep collects the labels the file still has, so the obsolete-label step spares them;
            // a rejected label adds null.
            List<Label> keep = new List<Label>();
            foreach (KeyValuePair<string, string> pref in node.PrefLabels)
            {
                // Each language's prefLabel becomes that language's default label, and lcidOf also
                // adds the language to the store.
                keep.Add(writeLabel(term, checkLabel(pref.Value, node, ignoreConstraints), lcidOf(pref.Key, store), true));
            }
            foreach (KeyValuePair<string, List<string>> alt in node.AltLabels)
            {
                keep.AddRange(alt.Value.Select(v => writeLabel(term, checkLabel(v, node, ignoreConstraints), lcidOf(alt.Key, store), false)));
            }
            if (deleteObsoleteLabels)
            {
                // Default labels are never deleted here. ToList copies the selection so Delete
                // does not run while term.Labels is being enumerated.
                foreach (Label l in term.Labels.Where(l => !l.IsDefaultForLanguage && !keep.Contains(l)).ToList()) l.Delete();
            }
            foreach (KeyValuePair<string, string> description in node.Descriptions)
            {
                // A description replaces any existing description in the same language.
                term.SetDescription(description.Value, lcidOf(description.Key, store));
            }
        }

        private static Label writeLabel(Term term, string value, int lcid, bool isDefault)
        {
            // A null value comes from a rejected label and creates nothing.
            if (value == null) return null;
            // An existing label with the same language and text is reused, so importing again adds
            // no duplicate; a prefLabel found as a non-default label is promoted.
            Label label = term.Labels.FirstOrDefault(l => l.Language == lcid && l.Value == value);
            if (label == null) return term.CreateLabel(value, lcid, isDefault);
            if (isDefault && !label.IsDefaultForLanguage) label.SetAsDefaultForLanguage();
            return label;
        }

        /// <summary>Extra parents (broader concepts other than the parent) and related terms. When terms
        /// may be moved, extra parents and related terms among the file's terms (uris) that the file
        /// no longer has are removed.</summary>
        private void writeLinks(TermNode node, Dictionary<string, Term> terms, HashSet<string> uris, bool isNew, bool moveTerms)
        {
            Term term = terms[node.Uri];
            // parents includes the term's own parent, which is filtered out further down. Broader
            // or related concepts that have no term are skipped.
            List<Term> parents = node.Broader.Where(b => terms.ContainsKey(b.Uri)).Select(b => terms[b.Uri]).ToList();
            List<Term> related = node.Related.Where(r => terms.ContainsKey(r.Uri)).Select(r => terms[r.Uri]).ToList();
            if (moveTerms)
            {
                // Extra parents that the file no longer names are dropped, whichever import added
                // them.
                foreach (string id in TermTools.getParentGUIDs(term).Where(id => !parents.Any(p => p.Id.ToString() == id)))
                {
                    Term old = term.TermStore.GetTerm(new Guid(id));
                    if (old != null) TermTools.removeParentGUID(term, old);
                }
                // Related links are dropped only toward terms from this file; links to manual
                // terms, or to IRIs absent from the file, stay.
                foreach (string id in TermTools.getRelatedGUIDs(term).Where(id => !related.Any(r => r.Id.ToString() == id)))
                {
                    Term old = term.TermStore.GetTerm(new Guid(id));
                    if (old != null && old.CustomProperties.ContainsKey("uri") && uris.Contains(old.CustomProperties["uri"])) TermTools.removeRelatedGUID(term, old);
                }
            }
            // a root term takes its first extra parent as parent (TermTools); an existing root term
            // is moved so only when terms may be moved
            if (isNew || moveTerms || !term.IsRoot)
            {
                foreach (Term parent in parents.Where(p => p != term.Parent)) TermTools.addParentGUID(term, parent);
            }
            foreach (Term relatedTerm in related) TermTools.addRelatedGUID(term, relatedTerm);
        }

        /// <summary>Drops the term's extra parents, extra children and related terms on both sides, so
        /// that no other term links to it once it is deleted.</summary>
        private static void unlink(Term t)
        {
            foreach (string id in TermTools.getRelatedGUIDs(t)) TermTools.removeRelatedGUID(t, id);
            foreach (string id in TermTools.getParentGUIDs(t)) TermTools.removeParentGUID(t, id);
            foreach (string id in TermTools.getChildGUIDs(t)) TermTools.removeChildGUID(t, id);
        }

        private TermStore findTermStore(SPSite site)
        {
            TaxonomySession session = new TaxonomySession(site);
            // A term store id given to the constructor takes precedence over a name.
            TermStore store = termStoreId != Guid.Empty
                ? session.TermStores.FirstOrDefault(s => s.Id == termStoreId)
                : session.TermStores.FirstOrDefault(s => s.Name == termStoreName);
            if (store == null) throw new ArgumentException("The term store \"" + (termStoreName ?? termStoreId.ToString()) + "\" does not exist.");
            return store;
        }

        /// <summary>The named group, created when missing; without a name a new group named after the
        /// ontology (its first concept scheme, else its file).</summary>
        private Group findGroup(TermStore store, string sourceName)
        {
            // Looked up by id when one was given, else by a non-empty name. An unknown id is an
            // error rather than a reason to create a group.
            Group group = groupId != Guid.Empty
                ? store.Groups.FirstOrDefault(x => x.Id == groupId)
                : store.Groups.FirstOrDefault(x => !string.IsNullOrEmpty(groupName) && x.Name == groupName);
            if (group != null) return group;
            if (groupId != Guid.Empty) throw new ArgumentException("The group " + groupId + " does not exist in the term store \"" + store.Name + "\".");
            string name = groupName;
            // Picks the first free name. With no group name, i=2 tries sourceName, i=3 tries
            // "sourceName (2)", i=4 tries "sourceName (3)". A given group name that no group has
            // yet is used as it stands.
            for (int i = 2; string.IsNullOrEmpty(name) || store.Groups.Any(x => x.Name == name); i++)
            {
                name = sourceName + (i > 2 ? " (" + (i - 1) + ")" : "");
            }
            return store.CreateGroup(name);
        }

        private static TermSet findTermSet(Group group, Graph g, string schemeUri, string sourceName, int lcid)
        {
            // A scheme-less term set is named after the source file; any other is named by the
            // scheme's title in the default language.
            string name = schemeUri == "" ? sourceName : title(g, schemeUri, lcid);
            // A term set with "uri" matches only the same scheme IRI. One without "uri" matches
            // only the scheme-less key, by name, so an existing set of that name is reused.
            TermSet termSet = group.TermSets.FirstOrDefault(s => s.CustomProperties.ContainsKey("uri")
                ? s.CustomProperties["uri"] == schemeUri
                : schemeUri == "" && s.Name == name);
            if (termSet != null) return termSet;
            termSet = group.CreateTermSet(name);
            if (schemeUri != "") termSet.SetCustomProperty("uri", schemeUri);
            return termSet;
        }

        private static string title(Graph g, string uri, int lcid)
        {
            INode subject = g.CreateUriNode(new Uri(uri));
            foreach (string p in TITLES)
            {
                List<ILiteralNode> titles = literals(g, subject, p).ToList();
                // Within one predicate, a literal with no language or one mapping to the default
                // language is preferred. An unknown tag also maps to lcid through lcidOf, so such
                // a literal counts as a match too.
                ILiteralNode best = titles.FirstOrDefault(l => l.Language == "" || lcidOf(l.Language, lcid) == lcid) ?? titles.FirstOrDefault();
                if (best != null) return best.Value;
            }
            // With no title at all, the scheme is named after the last segment of its IRI.
            return localName(uri);
        }

        private static string defaultName(TermNode node, int lcid)
        {
            // Tries a prefLabel whose language maps to the default (untagged ones included), then
            // the prefLabel of the ordinally first language tag, then the IRI's local name.
            string name = node.PrefLabels.Where(p => lcidOf(p.Key, lcid) == lcid).Select(p => p.Value).FirstOrDefault()
                ?? node.PrefLabels.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value).FirstOrDefault();
            return name ?? localName(node.Uri);
        }

        private static string localName(string uri)
        {
            string name = uri.Substring(uri.TrimEnd('/', '#').LastIndexOfAny(new[] { '/', '#', ':' }) + 1).TrimEnd('/', '#');
            return name.Length > 0 ? name : uri;
        }

        /// <summary>
        /// A label keeps to the term store's rules (1 to 255 characters, none of ; " &lt; &gt; | &amp; tab);
        /// one that breaks them is reported and dropped, or adapted when constraints are ignored.
        /// </summary>
        private string checkLabel(string label, TermNode node, bool ignoreConstraints)
        {
            // Example: " a|b " trims to "a|b", which holds '|'. It is reported and dropped, or,
            // when constraints are ignored, the '|' is swapped for its replacement character.
            string clean = label.Trim();
            if (clean.Length > 0 && clean.Length <= 255 && clean.IndexOfAny(FORBIDDEN.ToCharArray()) < 0) return clean;
            if (!ignoreConstraints)
            {
                ErrorMessages.Add("The label \"" + label + "\" of " + node.Uri + " breaks the term store's rules (1 to 255 characters, none of ; \" < > | & tab).");
                return null;
            }
            for (int i = 0; i < FORBIDDEN.Length; i++) clean = clean.Replace(FORBIDDEN[i], REPLACEMENTS[i]);
            clean = clean.Trim();
            // Cut to 255 only after replacing, since each replacement keeps the length; a label
            // left empty still yields null.
            if (clean.Length > 255) clean = clean.Substring(0, 255);
            return clean.Length > 0 ? clean : null;
        }

        private static int lcidOf(string language, TermStore store)
        {
            int lcid = lcidOf(language, store.DefaultLanguage);
            // Every language that a label or description uses is added to the store before it is
            // used.
            store.AddLanguage(lcid);
            return lcid;
        }

        private static int lcidOf(string language, int defaultLcid)
        {
            if (string.IsNullOrEmpty(language)) return defaultLcid;
            try
            {
                // CreateSpecificCulture turns a neutral tag into a specific culture, so "en" gives
                // en-US, LCID 1033; an unknown tag falls back to the default.
                return CultureInfo.CreateSpecificCulture(language).LCID;
            }
            catch (CultureNotFoundException)
            {
                return defaultLcid;
            }
        }

        /// <summary>
        /// Depth-first post-order: each concept's broader concepts in the same scheme are added
        /// before it. The input arrives in IRI order, so the output is stable. seen ends cycles,
        /// and in a cycle the node reached first is added last.
        /// </summary>
        private static IEnumerable<TermNode> parentsFirst(IEnumerable<TermNode> scheme)
        {
            List<TermNode> ordered = new List<TermNode>();
            HashSet<TermNode> seen = new HashSet<TermNode>();
            HashSet<TermNode> inScheme = new HashSet<TermNode>(scheme);
            Action<TermNode> visit = null;
            visit = n =>
            {
                if (!seen.Add(n)) return;
                foreach (TermNode b in n.Broader.Where(inScheme.Contains)) visit(b);
                ordered.Add(n);
            };
            foreach (TermNode n in scheme) visit(n);
            return ordered;
        }

        private static Graph load(string path)
        {
            Graph g = new Graph();
            // The parser is chosen by file extension; when none can parse RDF, StringParser is
            // given the whole text instead.
            MimeTypeDefinition definition = MimeTypesHelper.GetDefinitionsByFileExtension(Path.GetExtension(path)).FirstOrDefault(d => d.CanParseRdf);
            if (definition != null) definition.GetRdfParser().Load(g, path);
            else StringParser.Parse(g, File.ReadAllText(path));
            return g;
        }

        private static IEnumerable<Triple> triples(Graph g, string predicate)
        {
            // Materialised with ToList, so callers get a fixed snapshot of the matching triples.
            return g.GetTriplesWithPredicate(g.CreateUriNode(new Uri(predicate))).ToList();
        }

        private static IEnumerable<ILiteralNode> literals(Graph g, INode subject, string predicate)
        {
            // Only literal objects count, so an IRI or blank node used as a label or description
            // is ignored.
            return g.GetTriplesWithSubjectPredicate(subject, g.CreateUriNode(new Uri(predicate))).Select(t => t.Object).OfType<ILiteralNode>();
        }

        private static bool uriNodes(Triple t)
        {
            // Links with a blank node on either side are ignored.
            return t.Subject is IUriNode && t.Object is IUriNode;
        }

        private static bool isUri(INode n, string uri)
        {
            return n is IUriNode && ((IUriNode)n).Uri.AbsoluteUri == uri;
        }
    }
}
