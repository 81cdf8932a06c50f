/*
 * Serves AJAX page methods for a SharePoint application page: it runs SPARQL queries and renders
 * them as HTML, and it reads and edits the managed-metadata term stores of the current site. A
 * query call picks one of two sources: an external endpoint reached through GenericManager, or the
 * GraspClient of the current service context. It then registers the printers in the static
 * GraspQueryPrinter registry, looks one up by name and returns its HTML and error list as JSON.
 * Most term methods follow the same steps: open a TaxonomySession, choose the store whose Id
 * string matches or else the first store, build a TermstoreTreeNode tree and serialize it for the
 * client tree. The edit methods diff GUID lists kept through TermTools, call CommitAll, and return
 * success or the exception message as JSON.
 */
extern alias rdf;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using Grasp.ServiceLibrary.Tools;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Grasp.ServiceLibrary.Data;
using Grasp.ServiceLibrary.Data.Dynatree;

using Newtonsoft.Json;
using rdf::VDS.RDF;
using rdf::VDS.RDF.Query;
using rdf::VDS.RDF.Storage;
using Grasp.ServiceLibrary.Drivers;
using Grasp.ServiceLibrary.QueryPrinters;
using Grasp.ServiceLibrary.Client;
using rdf::VDS.RDF.Parsing;
using Grasp.ServiceLibrary.QueryDecorators;
using Group = Microsoft.SharePoint.Taxonomy.Group;

namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    /// <summary>
    /// Page class used only as a host for static [WebMethod] page methods; because they are static,
    /// nothing is kept on the page instance between or during calls.
    /// </summary>
    public class GraspAjax : LayoutsPageBase
    {
        /// <summary>
        /// Static page methods are answered without the normal page lifecycle, so nothing they need
        /// is prepared here.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Checks whether the endpoint answers a SPARQL query.
        /// </summary>
        /// <param name="endpointURL">The endpoint URL.</param>
        /// <param name="endpointType">Type of the endpoint.</param>
        /// <returns>True if the endpoint could be queried.</returns>
        [WebMethod]
        public static bool checkIfEndpointIsValid(string endpointURL, string endpointType){
          // Every failure counts the same: an unknown endpoint type, an unreachable URL or a
          // rejected query all end in the catch and produce false.
          try{
            // The storage object is built from the type string and the URL; an exception while
            // building it also makes the endpoint count as invalid.
            IQueryableStorage queryManager = GenericManager.getQueryStorage(endpointType,endpointURL);
            // Only the absence of an exception matters; the result is thrown away. An endpoint
            // that holds no matching triple still passes, and LIMIT 1 keeps any answer to a single
            // row.
            queryManager.Query("SELECT ?s WHERE { <http://dummy> <http://dummy> ?s . } LIMIT 1");
            return true;
          }
          catch{
            // The client receives a plain boolean and never learns why the check failed.
            return false;
          }
        }




        /// <summary>
        /// The query webservice.
        /// </summary>
        /// <param name="queryText">The query text.</param>
        /// <param name="queryPrinter">The query printer.</param>
        /// <param name="endpointURL">The endpoint URL.</param>
        /// <param name="endpointType">Type of the endpoint.</param>
        /// <param name="options">The options.</param>
        /// <returns>Queryresult as html.</returns>
        [WebMethod]
        public static string query(string queryText, string queryPrinter, string endpointURL, string endpointType, string options, string variableDecoration)
        {
            // execute query
            SparqlResultSet resultSet;
            // A non-empty URL sends the query to the external endpoint. A null or empty URL uses
            // the service application's own client instead.
            if (endpointURL != null && !endpointURL.Equals("")) {

                // Exceptions from the external call, including the one for an unexpected result
                // type, are not caught here and reach the AJAX caller.
                resultSet = queryExternalEndpoint(queryText, endpointURL, endpointType);

            } else {
                // The client is bound to the service context of the current request, so the local
                // query runs against the service application behind this site.
                SPServiceContext serviceContext = SPServiceContext.Current;
                GraspClient client = new GraspClient(serviceContext);
                // Both branches leave a SparqlResultSet in resultSet, which is the only type the
                // printers below consume.
                resultSet = client.Sparql(queryText);
            }

            // Every printer is registered on each call, before getQueryPrinter resolves a name.
            // That lookup depends on this registration having happened first, so the registrations
            // must stay ahead of it.
            GraspQueryPrinter.addQueryPrinter(new GraspTablePrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspListPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGooglePieChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleBarChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleLineChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleColumnChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleAreaChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleScatterChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleGeoChartPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGoogleMapsPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspGraphQueryPrinter());
            GraspQueryPrinter.addQueryPrinter(new GraspDocumentListPrinter());
            // An empty printer name selects the table printer, so a request with no printer name
            // still renders as a table.
            if (queryPrinter.Equals(string.Empty))
            {
                // Falls back to the name the table printer answers to in the registry.
                queryPrinter = "table";
            }
            // Resolves the printer by its registered name; Options and the decoration are then
            // applied to the object returned here.
            GraspQueryPrinter qp = GraspQueryPrinter.getQueryPrinter(queryPrinter);
            // The options string is handed to the printer unparsed; interpreting it is left to the
            // printer.
            qp.Options = options;
            // An empty decoration string skips parsing entirely, so hiding, mappings and any
            // decorator keep whatever the printer already holds.
            if (variableDecoration != "") {
                setVariableDecoration(qp, variableDecoration);
            }
            // Clears the error list right before rendering, so the errors returned belong to this
            // getHTML call only.
            qp.resetErrorMessages();


            // Rendering may add to ErrorMessages, which is why the error list is read only after
            // this call.
            string s = qp.getHTML(resultSet);
            string errors = "";
            if (qp.ErrorMessages.Count > 0) {
                // Each message is wrapped in a list item and the items are joined with no
                // separator and no enclosing list element; messages "a" and "b" give
                // "<li>a</li><li>b</li>".
                errors = string.Join("", qp.ErrorMessages.Select(x => "<li>" + x + "</li>").ToArray());
            }

            // The response is a JSON object with the HTML under "success" and the error items
            // under "error"; both are filled even when the printer reported errors.
            TextWriter tw = new StringWriter();
            new JsonSerializer().Serialize(tw, new
            {
                success = s,
                error = errors
            });



            // The method returns JSON text, not HTML, even though the printer produced HTML.
            return tw.ToString();
        }

        /// <summary>
        /// Turns the client's JSON decoration into printer settings: variables to hide, variables
        /// tied to term sets, variable mappings and, for document lists, a term-store decorator.
        /// </summary>
        private static void setVariableDecoration(GraspQueryPrinter qp, string variableDecorationAsJSON) {
            // Variables that the JSON ties to a term store; when it has at least one key, a
            // document-list printer is given a decorator below.
            Dictionary<string, string> vartermstore = new Dictionary<string, string>(); ;
            Dictionary<string, string> vartermset = new Dictionary<string, string>(); ;
            List<string> varsToHide = new List<string>();
            Dictionary<string, string> mappings = new Dictionary<string, string>();

            // The parser fills the four collections passed in rather than returning values, so
            // they must be created before this call.
            GraspTools.parseMappingsAsJSON(variableDecorationAsJSON, varsToHide, vartermstore, vartermset, mappings);


            // The collections are assigned, not copied here, so the printer works on the lists
            // built in this method.
            qp.VariablesToHide = varsToHide;
            qp.VariablesToSend = vartermset;
            qp.VariableMappings = mappings;

            // Only a GraspDocumentListPrinter receives a decorator, and only when at least one
            // variable maps to a term store; other printers keep only the hide, send and mapping
            // settings.
            if (qp is GraspDocumentListPrinter) {
                if (vartermstore.Keys.Count > 0) {
                    //webPart;termstore;includesubterm
                    string termstore = qp.CommandOptions.ContainsKey("Termstore") ? qp.CommandOptions["Termstore"] : "";
                    bool isincludesubterm = qp.CommandOptions.ContainsKey("IncludeSubterms");
                    // The decorator gets the term-store mappings and the same printer instance
                    // cast to its concrete type.
                    qp.Decorator = new GraspDocumentByTermDecorator(vartermstore, (GraspDocumentListPrinter)(qp));
                }
            }
        }

        /// <summary>
        /// Queries the external endpoint.
        /// </summary>
        /// <param name="queryText">The query text.</param>
        /// <param name="endpointURL">The endpoint URL.</param>
        /// <param name="endpointType">Type of the endpoint.</param>
        /// <returns>The queryresultset.</returns>
        private static SparqlResultSet queryExternalEndpoint(string queryText, string endpointURL, string endpointType)
        {
            // Normalizes an external answer into a SparqlResultSet, so the printers handle
            // SELECT-style and graph answers alike.
            SparqlResultSet resultSet;

            // Built the same way as in checkIfEndpointIsValid, so an endpoint that passed that
            // check is reached through the same storage type here.
            IQueryableStorage queryManager = GenericManager.getQueryStorage(endpointType,endpointURL);

            // The query runs through RunAsync with a 30-second TimeSpan (0 h, 0 min, 30 s). The
            // delegate is typed object because Query can return either a result set or a graph.
            object queryResult = GraspTools.RunAsync<object>(new TimeSpan(0,0,30), () => queryManager.Query(queryText));
            // A result set goes through rewriteUnboundVars before printing, so the printers see
            // the rows in their rewritten form.
            if (queryResult is SparqlResultSet){
                SparqlResultSet rs = (SparqlResultSet)queryResult;
                resultSet = GraspTools.rewriteUnboundVars(rs);

            } else if (queryResult is Graph){
                Graph graph = (Graph)queryResult;
                resultSet = GraspTools.convertGraphToSparqlResultSet(graph);
            } else {
                // Any other result type, including null, ends here; the exception leaves query()
                // unhandled.
                throw new Exception("Did not get a valid SPARQL result as expected");
            }
            
            return resultSet;
        }

        /// <summary>
        /// search for terms in a term tree
        /// </summary>
        /// <param name="termStoreId">The term store id.</param>
        /// <param name="termSetId">The term set id.</param>
        /// <param name="termId">The term as guid.</param>
        /// <param name="substring">The substring for search.</param>
        /// <returns>The term tree data as json string containing all found terms with their parents.</returns>
        [WebMethod]
        public static string searchTermTreeWithoutGroup(string termStoreId, string termSetId, string termId, string substring)
        {
            // Every term method opens a new session on the current site collection; nothing is
            // cached between calls.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            // The store is matched by comparing Guid.ToString(), which uses the lowercase
            // hyphenated form, with an ordinal Equals, so an uppercase or braced id matches no
            // store.
            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                // With no match the first store is used; a session with no stores makes this index
                // throw.
                termStore = session.TermStores[0];
            }

            List<Term> terms;
            List<Term> termsAsStartpoints = new List<Term>();
            // Three cases: a term id makes that term the start point while the whole store is
            // searched, a term-set id limits the search to that set, and otherwise the whole store
            // is searched.
            if (termId != Guid.Empty.ToString())
            {
                // termSetId must parse as a Guid here; new Guid throws FormatException for any
                // other string, and the exception reaches the caller.
                Term term = termStore.GetTerm(new Guid(termSetId), new Guid(termId));
                termsAsStartpoints.Add(term);
                // The search still covers the whole store; the term only serves as a start point
                // when createSearchTree builds the tree.
                terms = GraspTermStore.GetTerms(termStore, substring, (uint)termStore.DefaultLanguage, false, 1000);
            }
            else if (termSetId != Guid.Empty.ToString())
            {
                TermSet termSet = termStore.GetTermSet(new Guid(termSetId));
                // Only terms inside this set are searched; termSetId must be an existing set's
                // Guid.
                terms = GraspTermStore.GetTerms(termSet, substring, (uint)termStore.DefaultLanguage, false, 1000);
            }
            else
            {
                terms = GraspTermStore.GetTerms(termStore, substring, (uint)termStore.DefaultLanguage, false, 1000);
            }

            // The start points are passed whenever termId is not the empty string. When termId is
            // the Guid.Empty string, an empty list is passed and the fourth argument is true.
            return JsonConvert.SerializeObject(TreeNodeTools.createSearchTree(termStore, terms, termId != "" ? termsAsStartpoints : null, termId == Guid.Empty.ToString(), false));
        }

        /// <summary>
        /// Gets the term tree root wihout the group parameter.
        /// </summary>
        /// <param name="termStoreId">The term store id.</param>
        /// <param name="termSetId">The term set id.</param>
        /// <param name="termId">the term id for non lazy loading.</param>
        /// <returns>the term tree json string without information that is not needed.</returns>
        [WebMethod]
        public static string getTermTreeRootWithoutGroup(string termStoreId, string termSetId, string termId)
        {
            // Returns the first level of the client tree: either the children of one term or a
            // single term-set node to be expanded later.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            //// if term id is not empty then don't load whole term store
            if (termId != Guid.Empty.ToString())
            {
                // The term is looked up inside the given set, so both ids must be Guid strings.
                Term term = termStore.GetTerm(new Guid(termSetId), new Guid(termId));

                if (term == null)
                {
                    // A missing term yields an object with only an error field instead of a tree,
                    // so the client has to check for that field.
                    return JsonConvert.SerializeObject(new { error = "TERM_NOT_EXISTS" });
                }

                // The term itself gets no node; its direct children are attached straight under
                // the store node.
                TermstoreTreeNode termstoreNode = new TermstoreTreeNode(termStore.Id);

                foreach (Term childTerm in term.Terms)
                {
                    TermTreeNode termNode = new TermTreeNode(childTerm.Id);
                    termNode.title = childTerm.Name;
                    termNode.key = childTerm.Name;
                    termNode.isFolder = false;
                    // A child is marked lazy when it has native children or extra children
                    // recorded through TermTools, so expanding it calls getTermTreeChildren.
                    termNode.isLazy = childTerm.TermsCount > 0 || TermTools.hasAdditionalChilds(childTerm);
                    // The node's uri comes from the term's "uri" custom property and is null when
                    // the term lacks it.
                    termNode.uri = childTerm.CustomProperties.ContainsKey("uri") ? childTerm.CustomProperties["uri"] : null;
                    termstoreNode.addChild(termNode);
                }

                return JsonConvert.SerializeObject(termstoreNode);
            }
            else
            {
                // Without a term, the answer is a single term-set node with no terms; its terms
                // are loaded when the client expands it.
                TermSet termSet = termStore.GetTermSet(new Guid(termSetId));

                if (termSet == null)
                {
                    return JsonConvert.SerializeObject(new { error = "TERMSET_NOT_EXISTS"});
                }

                TermstoreTreeNode termstoreNode = new TermstoreTreeNode(termStore.Id);


                TermSetTreeNode termSetNode = new TermSetTreeNode(termSet.Id);
                termSetNode.title = termSet.Name;
                termSetNode.key = termSet.Name;
                // The set is drawn as a folder only if it has top-level terms, but it is always
                // lazy.
                termSetNode.isFolder = termSet.Terms.Count > 0;
                termSetNode.isLazy = true;

                termstoreNode.addChild(termSetNode);
                return JsonConvert.SerializeObject(termstoreNode);
            }
        }

        /// <summary>
        /// Gets the term tree root.
        /// </summary>
        /// <param name="termStoreId">The term store id.</param>
        /// <param name="groupId">The group id.</param>
        /// <param name="termSetId">The term set id.</param>
        /// <param name="term">The term id.</param>
        /// <returns>the term tree json string without information that is not needed.</returns>
        [WebMethod]
        public static string getTermTreeRoot(string termStoreId, string groupId, string termSetId, string term)
        {
            // Builds store, group and term-set levels filtered by the ids, then narrows or
            // replaces that tree depending on which arguments were given.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            //// data that will be serialised to the dynatree json format
            TermstoreTreeNode termstoreNode = new TermstoreTreeNode(termStore.Id);

            // The Guid.Empty string disables a filter. With groupId as Guid.Empty and termSetId as
            // X, every group gets a node but only set X is attached, so other groups stay empty.
            foreach (Group group in termStore.Groups)
            {
                if (groupId.Equals(Guid.Empty.ToString()) || groupId == group.Id.ToString())
                {
                    GroupTreeNode groupNode = new GroupTreeNode(group.Id);
                    groupNode.title = group.Name;
                    groupNode.key = group.Name;
                    // Groups arrive already expanded (isLazy false) while term sets load their
                    // terms on demand.
                    groupNode.isLazy = false;
                    groupNode.isFolder = true;
                    termstoreNode.addChild(groupNode);
                    foreach (TermSet termSet in group.TermSets)
                    {
                        if (termSetId.Equals(Guid.Empty.ToString()) || termSetId == termSet.Id.ToString())
                        {
                            TermSetTreeNode termSetNode = new TermSetTreeNode(termSet.Id);
                            termSetNode.title = termSet.Name;
                            termSetNode.key = termSet.Name;
                            termSetNode.isFolder = termSet.Terms.Count > 0;
                            termSetNode.isLazy = true;
                            groupNode.addChild(termSetNode);
                        }
                    }
                }
            }

            // A non-empty term replaces the whole tree with a flat list of terms that match that
            // label in every selected set; group and set levels do not appear in the result.
            if (term != "")
            {
                TermstoreTreeNode newTermStoreTreeNode = new TermstoreTreeNode(termStore.Id);
                // The casts rely on the tree built above, which holds only group nodes at the
                // first level and term-set nodes at the second.
                foreach (GroupTreeNode groupNode in termstoreNode.children)
                {
                    foreach (TermSetTreeNode termSetNode in groupNode.children)
                    {
                        // The set is fetched again from the id string stored on its node, because
                        // the node holds only display data.
                        TermSet termSet = termStore.GetTermSet( new Guid(termSetNode.termSetGuid) );

                        // Terms are matched by label in the store's default language; each match
                        // becomes its own node with the same lazy and uri rules as elsewhere.
                        TermCollection terms = termSet.GetTerms(term, termStore.DefaultLanguage, false); 
                        
                        foreach (Term itterm in terms)
                        {
                            TermTreeNode termNode = new TermTreeNode(itterm.Id);
                            termNode.title = itterm.Name;
                            termNode.key = itterm.Name;
                            termNode.isFolder = false;
                            termNode.isLazy = itterm.TermsCount > 0 || TermTools.hasAdditionalChilds(itterm);
                            termNode.uri = itterm.CustomProperties.ContainsKey("uri") ? itterm.CustomProperties["uri"] : null;
                            newTermStoreTreeNode.addChild(termNode);
                        }

                    }
                }
                termstoreNode = newTermStoreTreeNode;
            }
            //// when empty then the termsetId is used to optimize the finding of the active path in the dynatree
            else if (!termSetId.Equals(Guid.Empty.ToString()))
            {
                // Takes the first term-set node found under any group. First throws when no group
                // received a set, for example when termSetId belongs to no group in the store.
                TermSetTreeNode tsNode = (TermSetTreeNode)termstoreNode.children.Select(g => g.getFirstChild()).First(t => t != null);
                TermSet termSet = termStore.GetTermSet(new Guid(termSetId));
                // Only top-level terms of the set are added; deeper levels stay lazy.
                foreach (Term itterm in termSet.Terms)
                {
                    TermTreeNode termNode = new TermTreeNode(itterm.Id);
                    termNode.title = itterm.Name;
                    termNode.key = itterm.Name;
                    termNode.isFolder = false;
                    termNode.isLazy = itterm.TermsCount > 0 || TermTools.hasAdditionalChilds(itterm);
                    termNode.uri = itterm.CustomProperties.ContainsKey("uri") ? itterm.CustomProperties["uri"] : null;
                    tsNode.addChild(termNode);
                }
                // The store's children are replaced by the term-set node itself, so the group
                // level is dropped from this answer.
                termstoreNode.children = new TreeNode[] { tsNode };
            }
            else if (!groupId.Equals(Guid.Empty.ToString()))
            {
                GroupTreeNode groupNode = (GroupTreeNode)termstoreNode.getFirstChild();
                // Keeps only the first group node. With a group id given, the loop above added
                // only the matching group.
                termstoreNode.children = new TreeNode[] { groupNode };
            }
            return JsonConvert.SerializeObject(termstoreNode);
        }

        /// <summary>
        /// Gets the term tree children.
        /// </summary>
        /// <param name="termStoreId">The term store id.</param>
        /// <param name="termSetId">The term set id.</param>
        /// <param name="termId">the term id.</param>
        /// <returns>the json string for the new children.</returns>
        [WebMethod]
        public static string getTermTreeChildren(string termStoreId, string termSetId, string termId)
        {
            // Answers a lazy expand: returns the children of one term or of one term set,
            // including extra children kept through TermTools.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            TermstoreTreeNode termstoreNode = new TermstoreTreeNode(termStore.Id);
            TermSetItem uiTerm;

            // When termSetId is the Guid.Empty string, the parent is a term found anywhere in the
            // store; otherwise the parent is the set itself. TermSetItem lets both share the loop
            // below.
            if (termSetId.Equals(Guid.Empty.ToString()))
            {
                uiTerm = TreeNodeTools.getTerm(termStore, termId);
            }
            else
            {
                uiTerm = termStore.GetTermSet(new Guid(termSetId));
            }

            // A wrapper node carrying the parent's id collects the children that are returned.
            TreeNode toReturn = new TermTreeNode(uiTerm.Id);

            // Native children come first, in the order returned by Terms.
            foreach (Term term in uiTerm.Terms)
            {
                TermTreeNode termNode = new TermTreeNode(term.Id);
                termNode.title = term.Name;
                termNode.key = term.Name;
                termNode.isFolder = false;
                termNode.isLazy = term.TermsCount > 0 || TermTools.hasAdditionalChilds(term);
                termNode.uri = term.CustomProperties.ContainsKey("uri") ? term.CustomProperties["uri"] : null;
                toReturn.addChild(termNode);
            }

            if (!termId.Equals(Guid.Empty.ToString()))
            {
                // The cast needs uiTerm to be a Term, which holds only when termSetId was the
                // Guid.Empty string. With both ids given, uiTerm is a TermSet and the cast throws.
                Term uiTermAsTerm = (Term)uiTerm;
                string[] guidAsStringList = TermTools.getChildGUIDs(uiTermAsTerm);

                foreach (string guidAsString in guidAsStringList)
                {
                    // Extra child GUIDs are resolved across the whole store, so they may point
                    // into other term sets.
                    Term term = TreeNodeTools.getTerm(termStore, guidAsString);

                    if (term == null)
                    {
                        // A GUID whose term no longer exists is skipped rather than failing the
                        // expand.
                        continue;
                    }

                    TermTreeNode termNode = new TermTreeNode(term.Id);
                    termNode.title = term.Name;
                    termNode.key = term.Name;
                    termNode.isFolder = false;
                    termNode.isLazy = term.TermsCount > 0 || TermTools.hasAdditionalChilds(term);
                    termNode.uri = term.CustomProperties.ContainsKey("uri") ? term.CustomProperties["uri"] : null;
                    // A node already in the child list is not added twice.
                    if (!toReturn.children.Contains(termNode))
                        toReturn.addChild(termNode);
                }
            }

            return JsonConvert.SerializeObject(toReturn);
        }

        /// <summary>
        /// Searchs the term tree.
        /// </summary>
        /// <param name="termStoreId">The term store id.</param>
        /// <param name="groupId">The group id.</param>
        /// <param name="termSetId">The term set id.</param>
        /// <param name="term">The term.</param>
        /// <param name="substring">The substring.</param>
        /// <returns>the json string result tree.</returns>
        [WebMethod]
        public static string searchTermTree(string termStoreId, string groupId, string termSetId, string term, string substring)
        {
            // Gathers matching terms from the narrowest scope the arguments name and passes them
            // to createSearchTree to build the tree the client shows.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            // No group matching the id string, which includes the Guid.Empty string, leaves group
            // null and moves the decision to the set, term and store branches.
            Group group = termStore.Groups.FirstOrDefault(x => x.Id.ToString().Equals(groupId));

            List<Term> terms = new List<Term>();
            List<Term> termsAsStartpoints = new List<Term>();

            //// decide what terms to load from database.
            //// if all are empty then getthe whole termstore
            //// else load only the needed termset or the term
            if (null != group)
            {
                // The set is looked for only inside the chosen group; a set id from another group
                // falls through to searching every set of the group.
                TermSet termSet = group.TermSets.FirstOrDefault(x => x.Id.ToString().Equals(termSetId));

                if (null != termSet)
                {
                    if (term == "")
                    {
                        List<Term> newTerms = GraspTermStore.GetTerms(termSet, substring, (uint)termStore.DefaultLanguage, false, 1000);
                        terms.AddRange(newTerms);
                    }
                    else
                    {
                        //// try to get term as guid
                        Term termAsSearchterm;

                        // The term is first treated as a Guid. For a name such as "Animals", new
                        // Guid throws FormatException and the catch falls back to the first term
                        // in the set with that label.
                        try
                        {
                            termAsSearchterm = termSet.GetTerm(new Guid(term));
                        }
                        //// else search term as name
                        catch (Exception e)
                        {
                            termAsSearchterm = termSet.GetTerms(term, false).FirstOrDefault();
                        }

                        if (null != termAsSearchterm)
                        {
                            // Each root of a subtree containing the term becomes a start point,
                            // and its descendants matching the substring are added to the results.
                            List<Term> subTrees = getMultipleRootNodes_(termStore, termAsSearchterm);
                            foreach (Term rootNode in subTrees)
                            {
                                termsAsStartpoints.Add(rootNode);
                                // Calls here pass true and 20, unlike the false and 1000 used for
                                // the set and store searches in this method.
                                terms.AddRange(GraspTermStore.GetTerms(rootNode, substring, (uint)termStore.DefaultLanguage, true, 20));
                            }
                        }
                    }
                }
                else
                {
                    // A group without a matching set has all of its sets searched, with results
                    // appended set by set.
                    foreach (TermSet tempTermSet in group.TermSets)
                    {
                        List<Term> tempTerms = GraspTermStore.GetTerms(tempTermSet, substring, (uint)termStore.DefaultLanguage, false, 1000);
                        terms.AddRange(tempTerms);
                    }
                }
            }
            else if (termSetId != Guid.Empty.ToString())
            {
                // Without a group, a set id searches that set wherever it lives in the store.
                TermSet termSet = termStore.GetTermSet(new Guid(termSetId));
                List<Term> termsForTermSet = GraspTermStore.GetTerms(termSet, substring, (uint)termStore.DefaultLanguage, false, 1000);
                terms.AddRange(termsForTermSet);
            }
            else if (term != "")
            {
                // A term without group or set searches the term's whole set; getTerm returning
                // null makes .TermSet throw.
                Term termAsTerm = TreeNodeTools.getTerm(termStore, term);
                List<Term> termsForTermSet = GraspTermStore.GetTerms(termAsTerm.TermSet, substring, (uint)termStore.DefaultLanguage, false, 1000);
                terms.AddRange(termsForTermSet);
            }
            else
            {
                List<Term> whole = GraspTermStore.GetTerms(termStore, substring, (uint)termStore.DefaultLanguage, false, 1000);
                terms.AddRange(whole);
            }

            // Start points are passed only when a term was given. The last two arguments are true
            // when the set id or the group id, respectively, is the Guid.Empty string.
            return JsonConvert.SerializeObject(TreeNodeTools.createSearchTree(termStore, terms, term != "" ? termsAsStartpoints : null, termSetId == Guid.Empty.ToString(), groupId == Guid.Empty.ToString()));
        }

        /// <summary>
        /// Gets all terms names as list
        /// </summary>
        /// <param name="termStoreId">The term store id.</param>
        /// <param name="groupId">The group id.</param>
        /// <param name="termSetId">The term set id.</param>
        /// <param name="term">The term.</param>
        /// <param name="substring">The substring.</param>
        /// <returns>the json string result tree.</returns>
        [WebMethod]
        public static string getTermNames(string termStoreId, string groupId, string termSetId, string term, string substring)
        {
            //// initialize stuff needed for search
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            // Same store choice as the other term methods; the names returned come only from the
            // store chosen here.
            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            // Scope is chosen as in searchTermTree, but with no group the whole store is searched
            // even when a set id or term is given.
            Group group = termStore.Groups.FirstOrDefault(x => x.Id.ToString().Equals(groupId));

            List<Term> terms = new List<Term>();

            //// decide what terms to load from database.
            //// if all are empty then getthe whole termstore
            //// else load only the needed termset or the term
            if (null != group)
            {
                TermSet termSet = group.TermSets.FirstOrDefault(x => x.Id.ToString().Equals(termSetId));

                if (null != termSet)
                {
                    if (term == "")
                    {
                        // Every GetTerms call in this method passes true and 20.
                        List<Term> tempTerms = GraspTermStore.GetTerms(termSet, substring, (uint)termStore.DefaultLanguage, true, 20);
                        terms.AddRange(tempTerms);
                    }
                    else
                    {
                        //// try to get term as guid
                        Term termAsSearchterm;

                        try
                        {
                            // As in searchTermTree, a non-Guid string throws FormatException and
                            // is then looked up as a label.
                            termAsSearchterm = termSet.GetTerm(new Guid(term));
                        }
                        //// else search term as name
                        catch (Exception e)
                        {
                            termAsSearchterm = termSet.GetTerms(term, false).FirstOrDefault();
                        }

                        if (null != termAsSearchterm)
                        {
                            // Each subtree root contributes its matching descendants; roots are
                            // not kept as start points here because no tree is built.
                            List<Term> subTrees = getMultipleRootNodes_(termStore, termAsSearchterm);
                            foreach (Term rootNode in subTrees)
                            {
                                terms.AddRange(GraspTermStore.GetTerms(rootNode, substring, (uint)termStore.DefaultLanguage, true, 20));
                            }
                        }
                    }
                }
                else
                {
                    foreach (TermSet tempTermSet in group.TermSets)
                    {
                        List<Term> tempTerms = GraspTermStore.GetTerms(tempTermSet, substring, (uint)termStore.DefaultLanguage, true, 20);
                        terms.AddRange(tempTerms);
                    }
                }
            }
            else
            {
                List<Term> whole = GraspTermStore.GetTerms(termStore, substring, (uint)termStore.DefaultLanguage, true, 20);
                terms.AddRange(whole);
            }

            // The label adds the native parent's name after a semicolon, and the value is the bare
            // name; "Cat" under "Animals" gives label "Cat; Animals" and value "Cat". Parents kept
            // through TermTools are not shown.
            var returnvalue = terms.Select(x => new { label = x.Name + (x.Parent != null ? "; " + x.Parent.Name : ""), value = x.Name }).ToArray();

            return JsonConvert.SerializeObject(returnvalue);

        }




        /// <summary>
        /// expand term by path webservice
        /// </summary>
        /// <param name="termStoreId">The term store id.</param>
        /// <param name="termSetId">The term set id.</param>
        /// <param name="termId">the term id for non lazy loading.</param>
        /// <param name="expandRootTerms">if set to <c>true</c> [expand root terms].</param>
        /// <param name="showTermset">if set to <c>true</c> [show termset].</param>
        /// <param name="showGroup">if set to <c>true</c> [show group].</param>
        /// <returns>the term tree json string without information that is not needed.</returns>
        [WebMethod]
        public static string expandTermByPath(string termStoreId, string termSetId, string termId, string expandRootTerms, string showTermset, string showGroup)
        {
            // Each flag is true only for the exact string "true", so "True" or "1" count as false.
            return expandTermByPath(termStoreId, termSetId, termId, expandRootTerms == "true", showTermset == "true", showGroup == "true");
        }

        /// <summary>
        /// expand term by path. This is the over load method without the parameters showtermset and showgroup. Both
        /// are set to false by default. Page methods are found by name, so only the six-parameter form is one.
        /// </summary>
        /// <param name="termStoreId">The term store id.</param>
        /// <param name="termSetId">The term set id.</param>
        /// <param name="termId">the term id for non lazy loading.</param>
        /// <param name="expandRootTerms">if set to <c>true</c> [expand root terms].</param>
        /// <returns>the term tree json string without information that is not needed.</returns>
        public static string expandTermByPath(string termStoreId, string termSetId, string termId, string expandRootTerms)
        {
            // The string flag must be exactly "true" to expand root terms; any other text,
            // including "True", counts as false.
            return expandTermByPath(termStoreId, termSetId, termId, expandRootTerms == "true", false, false);
        }

        /// <summary>
        /// expand term by path webservice
        /// </summary>
        /// <param name="termStoreId">The term store id.</param>
        /// <param name="termSetId">The term set id.</param>
        /// <param name="termId">the term id for non lazy loading.</param>
        /// <param name="expandRootTerms">if set to <c>true</c> [expand root terms].</param>
        /// <param name="showTermset">if set to <c>true</c> [show termset].</param>
        /// <param name="showGroup">if set to <c>true</c> [show group].</param>
        /// <returns>the term tree json string without information that is not needed.</returns>
        private static string expandTermByPath(string termStoreId, string termSetId, string termId, bool expandRootTerms, bool showTermset, bool showGroup)
        {
            // Builds the path from one term up to the top so the client can open the tree directly
            // at that term.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            if (termId != Guid.Empty.ToString())
            {
                Term term;

                // With a set id, the term must belong to that set; otherwise it is looked up
                // across the whole store.
                if (termSetId != Guid.Empty.ToString())
                {
                    term = termStore.GetTerm(new Guid(termSetId), new Guid(termId));
                }
                else
                {
                    term = TreeNodeTools.getTerm(termStore, termId);
                }

                if (term == null)
                {
                    // Same error shape as getTermTreeRootWithoutGroup, so the client can handle
                    // both alike.
                    return JsonConvert.SerializeObject(new { error = "TERM_NOT_EXISTS" });
                }

                //// some temporary containers wos nodes can be put in while the json is build up
                Dictionary<string, TreeNode> nodes = new Dictionary<string, TreeNode>();
                // Collects the top nodes of every path, once each, to become the store node's
                // children.
                List<TreeNode> termstoreChildNodes = new List<TreeNode>();

                TermstoreTreeNode termstoreNode = new TermstoreTreeNode(termStore.Id);

                if (!nodes.ContainsKey(term.Id.ToString()))
                {

                    // The node records the term's native parent id, or Guid.Empty for a top-level
                    // term.
                    TermTreeNode termNode = new TermTreeNode(term.Id,term.Parent != null ? term.Parent.Id : Guid.Empty);
                    termNode.title = term.Name;
                    termNode.key = term.Name;
                    termNode.isFolder = false;
                    termNode.isLazy = term.TermsCount > 0 || TermTools.hasAdditionalChilds(term);
                    // The node is filled exactly like the child nodes built elsewhere in this
                    // class.
                    termNode.uri = term.CustomProperties.ContainsKey("uri") ? term.CustomProperties["uri"] : null;

                    List<Term> termListForExpandRootTerms = new List<Term>();
                    if (termId != "" && termId != Guid.Empty.ToString()) {
                        // The requested term is the only entry passed for the expandRootTerms
                        // handling.
                        termListForExpandRootTerms.Add(term);
                    }
                    // Builds the nodes from the term up to the top, sharing the nodes dictionary
                    // across paths. Several root nodes may come back and each is added once below.
                    List<TreeNode> rootNodes = TreeNodeTools.createParentsUpToRoot(termStore, term, termNode, termId != "" ? termListForExpandRootTerms : null, nodes, showTermset, showGroup, expandRootTerms, true, true);
                    foreach (TreeNode n in rootNodes)
                    {
                        if (!termstoreChildNodes.Contains(n))
                        {
                            termstoreChildNodes.Add(n);
                        }
                    }
                }

                // Only the collected top nodes become children, so the store node holds just the
                // paths to the requested term.
                termstoreNode.children = termstoreChildNodes.ToArray();
                return JsonConvert.SerializeObject(termstoreNode);
            }
            else
            {

                 // Without a term, the answer is a skeleton of group and lazy term set. termSetId
                 // must be a Guid string for an existing set, otherwise new Guid or the null set
                 // throws.
                 TermSet termSet = termStore.GetTermSet(new Guid(termSetId));

                TermstoreTreeNode termstoreNode = new TermstoreTreeNode(termStore.Id);

                TermSetTreeNode termSetNode = new TermSetTreeNode(termSet.Id);
                termSetNode.title = termSet.Name;
                termSetNode.key = termSet.Name;
                termSetNode.isFolder = true;
                termSetNode.isLazy = true;

                // The group node is built from the set's own group, so the client gets the set's
                // real position in the store.
                GroupTreeNode groupNode = new GroupTreeNode(termSet.Group.Id);
                groupNode.title = termSet.Group.Name;
                groupNode.key = termSet.Group.Name;
                groupNode.isFolder = true;
                groupNode.isLazy = false;
                groupNode.addChild(termSetNode);
                termstoreNode.addChild(groupNode);

                return JsonConvert.SerializeObject(termstoreNode);
            }
        }

        /// <summary>
        /// Get parents terms for a given term
        /// </summary>
        /// <param name="termStoreId">ID of the term store that is connected with the term</param>
        /// <param name="termId">ID of the term for which the related terms are be retrieved</param>
        /// <returns>json encoded array with prefLabel and GUID for each term.</returns>
        [WebMethod]
        public static string getParentTerms(string termStoreId, string termId)
        {
            // Returns {name, id} pairs for the term's native parent followed by the parents kept
            // through TermTools.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            TermstoreTreeNode termstoreNode = new TermstoreTreeNode(termStore.Id);

            if (termId.Equals(Guid.Empty.ToString()))
            {
                // The Guid.Empty string is rejected with an ArgumentException, which is not caught
                // and reaches the caller, unlike in the update methods.
                throw new ArgumentException();
            }
            else
            {
                Term term = TreeNodeTools.getTerm(termStore, termId);

                List<Term> parents = new List<Term>();

                // A top-level term has no native parent, so the list may start directly with
                // TermTools parents.
                if (term.Parent!=null) {
                    parents.Add(term.Parent);
                }

                // The parent GUID strings are resolved one by one below; entries whose term is
                // gone are skipped.
                string[] parentGUIDs = TermTools.getParentGUIDs(term);

                foreach (string parentGUID in parentGUIDs) {
                    Term parentTerm = TreeNodeTools.getTerm(termStore, parentGUID);
                    if (parentTerm == null) {
                        continue;
                    }
                    parents.Add(parentTerm);
                }

                // The array keeps insertion order and has no deduplication, so a GUID that is both
                // the native parent and in the TermTools list appears twice.
                return JsonConvert.SerializeObject(parents.Select(x => new { name = x.Name, id = x.Id.ToString() }).ToArray());
            }


        }

        /// <summary>
        /// Get related terms for a given term
        /// </summary>
        /// <param name="termStoreId">ID of the term store that is connected with the term</param>
        /// <param name="termId">ID of the term for which the related terms are be retrieved</param>
        /// <returns>json encoded array with prefLabel and GUID for each term.</returns>
        [WebMethod]
        public static string getRelatedTerms(string termStoreId, string termId)
        {
            // Returns {name, id} pairs for the related terms kept through TermTools; the taxonomy
            // API's own relations are not read.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            TermstoreTreeNode termstoreNode = new TermstoreTreeNode(termStore.Id);

            if (termId.Equals(Guid.Empty.ToString()))
            {
                throw new ArgumentException();
            }
            else
            {
            
                // A missing term makes getRelatedGUIDs receive null.
                Term term = TreeNodeTools.getTerm(termStore, termId);

                List<Term> relatedTerms = new List<Term>();

                string[] relatedGUIDs = TermTools.getRelatedGUIDs(term);

                foreach (string relatedGUID in relatedGUIDs) {
                    // Each related GUID is resolved across the whole store, and entries whose term
                    // is gone are skipped.
                    Term relatedTerm = TreeNodeTools.getTerm(termStore, relatedGUID);
                    if (relatedTerm == null) {
                        continue;
                    }
                    relatedTerms.Add(relatedTerm);
                }

                return JsonConvert.SerializeObject(relatedTerms.Select(x => new { name = x.Name, id = x.Id.ToString() }).ToArray());
            }

        }

        /// <summary>
        /// Delete a term
        /// </summary>
        /// <param name="termStoreId">ID of the term store that is connected with the term</param>
        /// <param name="termId">ID of the term for which the related terms are be retrieved</param>
        /// <returns>json encoded array with prefLabel and GUID for each term.</returns>
        [WebMethod]
        public static string deleteTerm(string termStoreId, string termId)
        {

            // The whole body sits in the try, so every failure, including the ArgumentException
            // below, becomes {success:"error", error:message}.
            try {
            if (termId.Equals(Guid.Empty.ToString()))
            {
                throw new ArgumentException();
            }

            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            // The term is found across the store and becomes the first entry of the deletion work
            // list.
            Term term = TreeNodeTools.getTerm(termStore, termId);

            List<Term> toDelete = new List<Term>();
            toDelete.Add(term);

            // The loop reads toDelete.Count on every pass, so native children appended during the
            // loop are visited too; for A with children B and C, and D under B, the order is A, B,
            // C, D.
            for (int i = 0; i < toDelete.Count; i++)
            {
                Term trm = toDelete[i];
                if (trm.TermsCount > 0)
                {
                    toDelete.AddRange(trm.Terms.ToList());
                }                

                // For each visited term, its own child, parent and related GUID lists are emptied;
                // only entries stored on that term are removed.
                string[] childGUIDs = TermTools.getChildGUIDs(trm);

                foreach (string childGUID in childGUIDs)
                {
                    TermTools.removeChildGUID(trm, childGUID);
                }

                string[] parentGUIDs = TermTools.getParentGUIDs(trm);

                foreach (string parentGUID in parentGUIDs)
                {
                    TermTools.removeParentGUID(trm, parentGUID);
                }

                foreach (string relatedGUID in TermTools.getRelatedGUIDs(trm))
                {
                    TermTools.removeRelatedGUID(trm, relatedGUID);
                }

                // A commit runs after each visited term, so earlier GUID removals stay saved even
                // if a later step throws.
                termStore.CommitAll();
            }

            // Only the starting term is deleted explicitly, after the GUID lists of all visited
            // terms were cleared.
            term.Delete();
            termStore.CommitAll();


                TextWriter tw = new StringWriter();
                // Success keeps the same two keys as the failure object, so the client reads
                // success and error either way.
                new JsonSerializer().Serialize(tw, new
                {
                    success = "success",
                    error = ""
                });


                return tw.ToString();
            }
            catch (Exception ex)
            {
                TextWriter etw = new StringWriter();
                new JsonSerializer().Serialize(etw, new
                {
                    success = "error",
                    error = ex.Message
                });

                return etw.ToString();
            }
        }

        /// <summary>
        /// Update the parent terms of a given term
        /// </summary>
        /// <param name="termStoreId">the term store id.</param>
        /// <param name="termId">the id of the term for which the parent terms are changed</param>
        /// <param name="parentGuidAsList">semi colon seperated list of new values for the parent terms of the given term.</param>
        /// <returns>json feedback if save was succesfull</returns>
        [WebMethod]
        public static string updateParentTerms(string termStoreId, string termId, string parentGuidAsList)
        {
            // Replaces the term's parent set with the semicolon list by adding and removing only
            // the differences.
            try {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                if (termId.Equals(Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }
                else
                {
                    Term term = TreeNodeTools.getTerm(termStore, termId);

                    // An empty string means no parents, so all old ones are removed. Split does
                    // not trim, so "a; b" yields " b", which matches no stored GUID.
                    string[] newParentGuids = parentGuidAsList == "" ? new string[0] : parentGuidAsList.Split(';');
                    // The native parent's id is counted among the old parents; if the new list
                    // leaves it out, it is passed to removeParentGUID.
                    List<string> oldParentGuids = TermTools.getParentGUIDs(term).ToList();
                    if (term.Parent != null) {
                        oldParentGuids.Add(term.Parent.Id.ToString());
                    }

                    // Set difference: old {A,B} and new {B,C} give unchanged {B}, add {C} and
                    // remove {A}. The queries are lazy and run inside the loops below.
                    IEnumerable<string> unchanged = newParentGuids.Intersect(oldParentGuids);
                    IEnumerable<string> toAdd = newParentGuids.Except(unchanged);
                    IEnumerable<string> toRemove = oldParentGuids.Except(unchanged);

                    foreach (string parentGuid in toAdd)
                    {
                        TermTools.addParentGUID(term, parentGuid);
                    }

                    foreach (string parentGuid in toRemove)
                    {
                        TermTools.removeParentGUID(term, parentGuid);
                    }

                    // A single commit after all changes saves the adds and removes together.
                    termStore.CommitAll();


                    TextWriter tw = new StringWriter();
                    new JsonSerializer().Serialize(tw, new
                    {
                        success = "success",
                        error = "",
                        last_modified = term.LastModifiedDate.Ticks
                    });


                    return tw.ToString();
                }
            } catch (Exception ex) {
                TextWriter etw = new StringWriter();
                new JsonSerializer().Serialize(etw, new
                {
                    success = "error",
                    error = ex.Message
                });

                return etw.ToString();
            }
        }


        /// <summary>
        /// Update the child terms of a given term
        /// </summary>
        /// <param name="termStoreId">the term store id.</param>
        /// <param name="termId">the id of the child term for which the parent terms are changed</param>
        /// <param name="childGuidAsList">semi colon seperated list of new values for the child terms of the given term.</param>
        /// <returns>json feedback if save was succesfull</returns>
        [WebMethod]
        public static string updateChildTerms(string termStoreId, string termId, string childGuidAsList)
        {
            // Same diff scheme as updateParentTerms, applied to child GUIDs.
            try
            {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                if (termId.Equals(Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }
                else
                {
                    Term term = TreeNodeTools.getTerm(termStore, termId);

                    // An empty string clears all children; entries are not trimmed.
                    string[] newChildGuids = childGuidAsList == "" ? new string[0] : childGuidAsList.Split(';');
                    List<string> oldChildGuids = TermTools.getChildGUIDs(term).ToList();
                    // Native children are added to the old list unless TermTools already lists
                    // them, so each id appears once.
                    foreach (Term childTerm in term.Terms) {
                        if (!oldChildGuids.Contains(childTerm.Id.ToString())) {
                            oldChildGuids.Add(childTerm.Id.ToString());
                        }
                    }

                    IEnumerable<string> unchanged = newChildGuids.Intersect(oldChildGuids);
                    IEnumerable<string> toAdd = newChildGuids.Except(unchanged);
                    IEnumerable<string> toRemove = oldChildGuids.Except(unchanged);

                    foreach (string childGuid in toAdd)
                    {
                        TermTools.addChildGUID(term, childGuid);
                    }

                    // Count() runs the lazy query once for the log and the loop runs it again;
                    // oldChildGuids is not changed in between, so both see the same ids.
                    Logger.debug("removing " + toRemove.Count() + " children");
                    foreach (string childGuid in toRemove)
                    {
                        Logger.debug("..removing " + childGuid);
                        // A native child that the new list leaves out is also passed to
                        // removeChildGUID.
                        TermTools.removeChildGUID(term, childGuid);
                        Logger.debug("..done");
                    }
                    Logger.debug("..done");

                    // One commit after all adds and removes.
                    termStore.CommitAll();


                    TextWriter tw = new StringWriter();
                    new JsonSerializer().Serialize(tw, new
                    {
                        success = "success",
                        error = "",
                        last_modified = term.LastModifiedDate.Ticks
                    });


                    return tw.ToString();
                }
            }
            catch (Exception ex)
            {
                TextWriter etw = new StringWriter();
                new JsonSerializer().Serialize(etw, new
                {
                    success = "error",
                    error = ex.Message
                });

                return etw.ToString();
            }
        }

        /// <summary>
        /// Update the related terms of a given term
        /// </summary>
        /// <param name="termStoreId">the term store id.</param>
        /// <param name="termId">the id of the term for which the related terms are changed</param>
        /// <param name="relatedGuidAsList">semi colon seperated list of new values for the related terms of the given term.</param>
        /// <returns>json feedback if save was succesfull</returns>
        [WebMethod]
        public static string updateRelatedTerms(string termStoreId, string termId, string relatedGuidAsList)
        {
            // Same diff scheme applied to related GUIDs, which exist only in TermTools.
            try
            {
                TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

                TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

                if (termStore == null)
                {
                    termStore = session.TermStores[0];
                }

                if (termId.Equals(Guid.Empty.ToString()))
                {
                    throw new ArgumentException();
                }
                else
                {
                    Term term = TreeNodeTools.getTerm(termStore, termId);

                    // An empty string removes all related terms; entries are not trimmed.
                    string[] newRelatedGuids = relatedGuidAsList == "" ? new string[0] : relatedGuidAsList.Split(';');
                    List<string> oldRelatedGuids = TermTools.getRelatedGUIDs(term).ToList();

                    // Old {A,B} and new {B,C} give add {C} and remove {A}.
                    IEnumerable<string> unchanged = newRelatedGuids.Intersect(oldRelatedGuids);
                    IEnumerable<string> toAdd = newRelatedGuids.Except(unchanged);
                    IEnumerable<string> toRemove = oldRelatedGuids.Except(unchanged);

                    foreach (string childGuid in toAdd)
                    {
                        TermTools.addRelatedGUID(term, childGuid);
                    }

                    Logger.debug("removing " + toRemove.Count() + " children");
                    foreach (string childGuid in toRemove)
                    {
                        Logger.debug("..removing " + childGuid);
                        TermTools.removeRelatedGUID(term, childGuid);
                        Logger.debug("..done");
                    }
                    Logger.debug("..done");

                    // All related-term changes are saved together here.
                    termStore.CommitAll();


                    TextWriter tw = new StringWriter();
                    new JsonSerializer().Serialize(tw, new
                    {
                        success = "success",
                        error = "",
                        last_modified = term.LastModifiedDate.Ticks
                    });


                    return tw.ToString();
                }
            }
            catch (Exception ex)
            {
                TextWriter etw = new StringWriter();
                new JsonSerializer().Serialize(etw, new
                {
                    success = "error",
                    error = ex.Message
                });

                return etw.ToString();
            }
        }

        /// <summary>
        /// Get a list of all termstores
        /// </summary>
        [WebMethod]
        public static string getTermStores() {
            // Lists every store the session can see as {name, id}; the ids are in the same string
            // form the other methods compare against.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            TermStoreCollection termStores = session.TermStores;

            return JsonConvert.SerializeObject(termStores.Select(x => new { name = x.Name, id = x.Id.ToString() }));
        }

        /// <summary>
        /// Get a list of all variables in a query text
        /// </summary>
        /// <param name="queryText">The SPARQL query text that will be parsed</param>
        ///
        [WebMethod]
        public static string getQueryVariables(string queryText) {
            // Placeholders such as <{{$page.uri}}> become the variable ?__dummy__ so the query
            // parses. This pass must run first, or the next one would leave <dummy> inside the
            // brackets.
            queryText = new Regex("<{{\\$[\\w.]+}}>").Replace(queryText, "?__dummy__");
            // Bare {{$name}} placeholders become the token dummy, with no ? in front.
            queryText = new Regex("{{\\$[\\w.]+}}").Replace(queryText, "dummy");
            try {
                // Parsing runs only to list variables; the query is never executed.
                SparqlQueryParser parser = new SparqlQueryParser();
                SparqlQuery q = parser.ParseFromString(queryText);
                // Only result variables are kept and the placeholder variable is dropped; for
                // "SELECT ?s ?label" the answer is "s,label".
                string vars = string.Join(",",q.Variables.Where(x => {
                    return x.IsResultVariable && !x.Name.Equals("__dummy__") ;
                }).Select(x => {
                    return x.Name;
                }).ToArray());

                TextWriter tw = new StringWriter();
                new JsonSerializer().Serialize(tw, new
                {
                    success = "success",
                    vars = vars
                });

                return tw.ToString();
            }catch(Exception e){
                // The failure object uses the keys error and message, unlike the success and vars
                // keys of the success case.
                TextWriter tw = new StringWriter();
                new JsonSerializer().Serialize(tw, new
                {
                    error = "error",
                    message = e.Message
                });

                return tw.ToString();
            }
        }

        /// <summary>
        /// Get the custom properties of a given term
        /// </summary>
        /// <param name="termStoreId">the term store id.</param>
        /// <param name="termId">the id of the term for which the custom properties</param>
        /// <returns>pair of key value of all custom properties</returns>
        [WebMethod]
        public static string getCustomProperties(string termStoreId, string termId) {
            // Returns every custom property of one term as {key, value} pairs, with no filtering.
            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            TermStore termStore = session.TermStores.FirstOrDefault(x => x.Id.ToString().Equals(termStoreId));

            if (termStore == null)
            {
                termStore = session.TermStores[0];
            }

            if (termId.Equals(Guid.Empty.ToString()))
            {
                // The Guid.Empty string is rejected with an exception that is not caught.
                throw new ArgumentException();
            }
            else
            {
                // A missing term makes CustomProperties throw NullReferenceException.
                Term term = TreeNodeTools.getTerm(termStore, termId);

                List<object> returnvalue = new List<object>();

                foreach (string key in term.CustomProperties.Keys) {
                    returnvalue.Add(new { key = key, value = term.CustomProperties[key] });
                }

                return JsonConvert.SerializeObject(returnvalue.ToArray());
            }
        }

        /// <summary>
        /// Array of terms where to search for subtrees
        /// </summary>
        /// <param name="termStore">Termstore object</param>
        /// <param name="term">Term object</param>
       
        static private List<Term> getMultipleRootNodes_(TermStore termStore, Term term)
        {
            // A null term is rejected with ArgumentException before any subtree lookup.
            if (null == term)
            {
                throw new ArgumentException();
            }

            // The callback does nothing; only the returned subtree ids are used.
            var subTrees = GraspTermStore.getMultiSubtrees(term, subtreeIds => { });

            // Each id is resolved to a Term in the given store, keeping the order of the ids.
            return subTrees.Select(x => termStore.GetTerm(x)).ToList();
           

        }

        /// <summary>
        /// Create raw list of terms paths in JSON. DEPRECATED
        /// </summary>
        /// <param name="termIds">Array of GUIDs of terms that will be fetched from value to display term tree</param>
        ///

        [WebMethod]
        public static string getMultipleRootNodes(string termIds)
        {
            // An empty string is rejected; otherwise the ids are split on commas without trimming.
            if (termIds == "")
            {
                throw new ArgumentException();
            }

            string[] termGuids = termIds.Split(',');


            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);

            List<object> keyvalues = new List<object>();
            List<Term> startTerms = new List<Term>();
            // Every id is tried in every store, so a term found in several stores becomes several
            // start terms.
            foreach (TermStore termStore in session.TermStores)
            {
                foreach (string guid in termGuids)
                {
                    Term t = TreeNodeTools.getTerm(termStore, guid);
                    if (t != null)
                    {
                        startTerms.Add(t);
                    }
                }
            }

            // For each start term, the callback adds {id, terms} where terms lists the subtree's
            // node ids with their default-language label.
            GraspTermStore.getMultiSubtrees(startTerms, subtreeIds => { },

                (t, nodes) =>
                {
                    List<object> terms = new List<object>();
                    // First throws if a node has no label marked default for its language.
                    terms.AddRange(nodes.Select(x => new { id = x, label = t.TermStore.GetTerm(x).Labels.First(y => y.IsDefaultForLanguage).Value }).ToArray());
                    keyvalues.Add(new { id = t.Id.ToString(), terms = terms.ToArray() });
                });




            // The result holds one entry per start term.
            return JsonConvert.SerializeObject(keyvalues.ToArray());
        }

        /// <summary>
        /// Create dictionary list of managed metadata properties
        /// </summary>
        ///


        [WebMethod]
        public static string getManagedMetadataProperties() {


            // Collects every managed-metadata field known for the current site; the choice is made
            // by getAllManagedMetadataProperties.
            var metadata = GraspTools.getAllManagedMetadataProperties(SPContext.Current.Site);

            

            // Each entry gives the field id, the field title and the list title, with list null
            // for a field not bound to a list.
            var result = metadata.Select(x => new { id = x.Field.Id.ToString(), title = x.Field.Title, list = x.List != null ? x.List.Title : null }).ToArray();
            return JsonConvert.SerializeObject(result);

        }


        /// <summary>
        /// Gets the tooltip data of a term
        /// </summary>
        ///


        [WebMethod]
        public static string getTermTooltip(string termStoreName, string termId) {

            TaxonomySession session = new TaxonomySession(SPContext.Current.Site);
            // The store is matched by its name or by its id string, whichever comes first in the
            // session.
            var termStore = session.TermStores.FirstOrDefault(x => x.Name.Equals(termStoreName) || x.Id.ToString().Equals(termStoreName));
            Term term = null;
            if (termStore == null) {
                // With no matching store, every store is searched and the first one holding the
                // term wins; termStore is then set from the term.
                foreach (TermStore tstore in session.TermStores)
                {
                    // termId must be a Guid string; any other text makes new Guid throw
                    // FormatException.
                    term = tstore.GetTerm(new Guid(termId));
                    if (term != null)
                    {
                        termStore = term.TermStore;
                        break;
                    }
                }
            }
            else {
                term = termStore.GetTerm(new Guid(termId));
            }

            if (term == null)
            {
                // An unknown term returns an empty string, not a JSON object.
                return "";
            }
            else
            {
                List<string> parentsList = new List<string>();

                // The native parent comes first, followed by parents kept through TermTools, each
                // shown by its default label.
                if (term.Parent != null) parentsList.Add(term.Parent.Labels.First(x => x.IsDefaultForLanguage).Value);

                string[] parentsGuids = TermTools.getParentGUIDs(term);

                foreach (string guid in parentsGuids) {
                    Term parentTerm = termStore.GetTerm(new Guid(guid));
                    if (parentTerm == null) continue; // guid that was deleted before
                    parentsList.Add(parentTerm.Labels.First(x => x.IsDefaultForLanguage).Value);
                }

                List<string> synonymList = new List<string>();
                // Synonyms are all labels of the term that are not the default label.
                synonymList.AddRange(term.Labels.Where(x => !x.IsDefaultForLanguage).Select(x => x.Value).ToArray());

                // Set name, group name, description, parents and synonyms are combined into one
                // tooltip object.
                TermTooltipData data = new TermTooltipData(
                                           term.TermSet.Name,
                                           term.TermSet.Group.Name,
                                           term.GetDescription(),
                                           parentsList, synonymList);
                TextWriter tw = new StringWriter();
                // The data object is serialized as it is, so its public members decide the JSON
                // keys.
                new JsonSerializer().Serialize(tw, data);



                return tw.ToString();

            }
        }



    }
}
