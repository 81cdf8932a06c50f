using System;
using System.Collections.Generic;
using System.Linq;
using Grasp.ServiceLibrary.QueryPrinters;
using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using VDS.RDF;

namespace Grasp.ServiceLibrary.QueryDecorators
{
    /// <summary>
    /// Shows, for a value of a decorated variable, the documents tagged with its term: the term
    /// whose "uri" custom property is the value, or whose id it is (a GUID, or urn:uuid: and a
    /// GUID). The documents are the files of the site's lists (the current request's site, else
    /// every content site) whose managed-metadata field with the variable's field id (the empty
    /// GUID: any such field) holds the term, or with the printer's option IncludeSubterms, a
    /// sub-term of it: its children, its extra children (GraspTermStore.getMultiSubtrees) and
    /// theirs. The printer's option Termstore (a name or id) limits the terms to one term store.
    /// </summary>
    public class GraspDocumentByTermDecorator : GraspQueryDecorator
    {
        private readonly Dictionary<string, string> variableToManagedProperty;
        private readonly GraspDocumentListPrinter printer;
        private readonly Dictionary<Guid, List<KeyValuePair<HashSet<Guid>, GraspDocument>>> taggedDocuments = new Dictionary<Guid, List<KeyValuePair<HashSet<Guid>, GraspDocument>>>();

        public GraspDocumentByTermDecorator(Dictionary<string, string> variableToManagedProperty, GraspDocumentListPrinter printer)
        {
            this.variableToManagedProperty = variableToManagedProperty;
            this.printer = printer;
        }

        public override bool decorates(string variable)
        {
            return variableToManagedProperty.ContainsKey(variable);
        }

        public override string decorate(string variable, INode value)
        {
            if (value == null) return "";
            string id = value is IUriNode ? ((IUriNode)value).Uri.AbsoluteUri : value is ILiteralNode ? ((ILiteralNode)value).Value : value.ToString();
            List<SPSite> sites = SPContext.Current != null ? new List<SPSite> { SPContext.Current.Site } : GraspTools.getAllSites(true);
            HashSet<Guid> terms = new HashSet<Guid>();
            foreach (Term term in sites.Take(1).SelectMany(s => termStores(s)).SelectMany(s => find(s, id)))
            {
                terms.UnionWith(includeSubterms() ? subterms(term) : new[] { term.Id });
            }
            if (terms.Count == 0)
            {
                error("No term has the URI or id '" + id + "'.");
                return printer.printDocuments(new GraspDocument[0]);
            }
            Guid field;
            if (!Guid.TryParse(variableToManagedProperty[variable] ?? "", out field)) field = Guid.Empty;
            return printer.printDocuments(documents(sites, field).Where(d => d.Key.Overlaps(terms)).Select(d => d.Value).Distinct());
        }

        private bool includeSubterms()
        {
            string value;
            return printer.CommandOptions.TryGetValue("IncludeSubterms", out value) && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<TermStore> termStores(SPSite site)
        {
            string wanted;
            List<TermStore> stores = new TaxonomySession(site).TermStores.ToList();
            if (!printer.CommandOptions.TryGetValue("Termstore", out wanted) || wanted == "") return stores;
            stores = stores.Where(s => s.Name == wanted || s.Id.ToString().Equals(wanted, StringComparison.OrdinalIgnoreCase)).ToList();
            if (stores.Count == 0) error("There is no term store '" + wanted + "'.");
            return stores;
        }

        private static IEnumerable<Term> find(TermStore store, string id)
        {
            Guid guid;
            if (Guid.TryParse(id.StartsWith("urn:uuid:") ? id.Substring(9) : id, out guid))
            {
                Term term = store.GetTerm(guid);
                return term == null ? new Term[0] : new[] { term };
            }
            return store.Groups.SelectMany(g => g.TermSets).SelectMany(s => s.GetTermsWithCustomProperty("uri", false))
                .Where(t => t.CustomProperties["uri"] == id).ToList();
        }

        /// <summary>The term and the terms below it: its extra children, found by GraspTermStore.getMultiSubtrees, and all of their children.</summary>
        private static IEnumerable<Guid> subterms(Term term)
        {
            HashSet<Guid> found = new HashSet<Guid>();
            Stack<Term> open = new Stack<Term>(GraspTermStore.getMultiSubtrees(term, ids => { }).Select(g => term.TermStore.GetTerm(g)).Where(t => t != null));
            while (open.Count > 0)
            {
                Term next = open.Pop();
                if (!found.Add(next.Id)) continue;
                foreach (Term child in next.Terms) open.Push(child);
            }
            return found;
        }

        /// <summary>The files of the sites' lists with the terms their managed-metadata fields (all, or the one of that id) hold.</summary>
        private List<KeyValuePair<HashSet<Guid>, GraspDocument>> documents(List<SPSite> sites, Guid fieldId)
        {
            if (taggedDocuments.ContainsKey(fieldId)) return taggedDocuments[fieldId];
            List<KeyValuePair<HashSet<Guid>, GraspDocument>> tagged = new List<KeyValuePair<HashSet<Guid>, GraspDocument>>();
            foreach (SPWeb web in sites.SelectMany(s => s.AllWebs))
            {
                foreach (SPList list in web.Lists)
                {
                    List<TaxonomyField> fields = list.Fields.OfType<TaxonomyField>().Where(f => fieldId == Guid.Empty || f.Id == fieldId).ToList();
                    if (fields.Count == 0) continue;
                    foreach (SPListItem item in list.Items.Where(i => i.File != null))
                    {
                        HashSet<Guid> terms = new HashSet<Guid>(fields.SelectMany(f => termIds(item[f.InternalName])));
                        if (terms.Count > 0) tagged.Add(new KeyValuePair<HashSet<Guid>, GraspDocument>(terms, new GraspDocument(item.File.Name, web.Url.TrimEnd('/') + "/" + item.File.Url)));
                    }
                }
            }
            taggedDocuments[fieldId] = tagged;
            return tagged;
        }

        /// <summary>The term ids of a managed-metadata field's value: one term, several, or their text "label|id;label|id".</summary>
        private static IEnumerable<Guid> termIds(object value)
        {
            List<string> ids = new List<string>();
            if (value is TaxonomyFieldValue) ids.Add(((TaxonomyFieldValue)value).TermGuid);
            else if (value is TaxonomyFieldValueCollection) ids.AddRange(((TaxonomyFieldValueCollection)value).Select(v => v.TermGuid));
            else if (value is string) ids.AddRange(((string)value).Split(';').Select(v => v.Substring(v.IndexOf('|') + 1)));
            Guid id;
            return ids.Where(i => Guid.TryParse(i, out id)).Select(i => new Guid(i)).ToList();
        }

        private void error(string message)
        {
            if (!printer.ErrorMessages.Contains(message)) printer.ErrorMessages.Add(message);
        }
    }
}
