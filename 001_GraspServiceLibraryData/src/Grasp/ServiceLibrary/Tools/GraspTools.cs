using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VDS.RDF;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Query;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Grasp.ServiceLibrary.Drivers;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// Helpers shared by the pages, web parts and cmdlets.
    /// </summary>
    public static class GraspTools
    {
        /// <summary>The managed-metadata fields of the site: its site columns, then those of its webs' lists.</summary>
        public static IEnumerable<ManagedMetadataProperty> getAllManagedMetadataProperties(SPSite site)
        {
            List<ManagedMetadataProperty> properties = new List<ManagedMetadataProperty>();
            foreach (SPField field in site.RootWeb.Fields.OfType<TaxonomyField>())
            {
                properties.Add(new ManagedMetadataProperty(field, null));
            }
            foreach (SPWeb web in site.AllWebs)
            {
                foreach (SPList list in web.Lists)
                {
                    foreach (SPField field in list.Fields.OfType<TaxonomyField>())
                    {
                        properties.Add(new ManagedMetadataProperty(field, list));
                    }
                }
            }
            return properties;
        }

        /// <summary>
        /// The site collections of the farm's content web applications, the portal's first; with
        /// withoutAdministration false, Central Administration's sites follow.
        /// </summary>
        public static List<SPSite> getAllSites(bool withoutAdministration)
        {
            List<SPSite> sites = new List<SPSite>();
            foreach (SPWebApplication webApplication in SPWebService.ContentService.WebApplications)
            {
                sites.AddRange(webApplication.Sites);
            }
            if (!withoutAdministration)
            {
                foreach (SPWebApplication webApplication in SPWebService.AdministrationService.WebApplications)
                {
                    sites.AddRange(webApplication.Sites);
                }
            }
            return sites;
        }

        /// <summary>
        /// <para>Fills the four collections from the SPARQL web part's variable mappings: the JSON that
        /// its tool pane (sparql_webpart.js) keeps in the hidden field grasp_sparql_variable_mapping_json,
        /// an array of one object a mapping:</para>
        /// <code>[{"variable": "x", "action": "show", "value": "Name"}, {"variable": "t", "action": "send", "value": "TermNode.URI"}]</code>
        /// <para>variable is a query variable (a leading "?" is dropped); action is one of
        /// "show" (shown under value; varsToShow), "link_to" (the same as show), "send" (a click on a
        /// value sends it to connected web parts, named value; varsToSend), "link_to_doc" (shown as the
        /// documents tagged with its term in the managed-metadata field whose id is value, empty or the
        /// empty GUID for any field; varsToDecorateWithDocuments) or "hide" (not shown; varsToHide).
        /// An empty value stands for the variable's own name (for link_to_doc: any field). A variable
        /// may have more than one mapping, e.g. show and send. An empty text holds no mappings; any
        /// other text that is not such an array gives an ArgumentException.</para>
        /// </summary>
        public static void parseMappingsAsJSON(string json, List<string> varsToHide, Dictionary<string, string> varsToDecorateWithDocuments, Dictionary<string, string> varsToSend, Dictionary<string, string> varsToShow)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            JArray mappings;
            try
            {
                mappings = JArray.Parse(json);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("The variable mappings are not a JSON array: " + e.Message, e);
            }
            foreach (JToken token in mappings)
            {
                JObject mapping = token as JObject;
                string variable = mapping == null ? null : ((string)mapping["variable"] ?? "").TrimStart('?');
                if (string.IsNullOrEmpty(variable)) throw new ArgumentException("A variable mapping names no variable: " + token.ToString(Formatting.None));
                string value = (string)mapping["value"] ?? "";
                string action = ((string)mapping["action"] ?? "").ToLowerInvariant();
                if (action == "show" || action == "link_to") varsToShow[variable] = value == "" ? variable : value;
                else if (action == "send") varsToSend[variable] = value == "" ? variable : value;
                else if (action == "link_to_doc") varsToDecorateWithDocuments[variable] = value == "" ? Guid.Empty.ToString() : value;
                else if (action == "hide") { if (!varsToHide.Contains(variable)) varsToHide.Add(variable); }
                else throw new ArgumentException("The variable mapping of ?" + variable + " has an unknown action '" + action + "'.");
            }
        }

        /// <summary>f's result when it comes within the timeout; f's exception when it throws; a TimeoutException else.</summary>
        public static T RunAsync<T>(TimeSpan timeout, Func<T> f)
        {
            Task<T> task = Task.Run(f);
            try
            {
                if (!task.Wait(timeout)) throw new TimeoutException("No answer within " + timeout.TotalSeconds + " seconds.");
            }
            catch (AggregateException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return task.Result;
        }

        /// <summary>The results with every variable bound in every result: an unbound one to null.</summary>
        public static SparqlResultSet rewriteUnboundVars(SparqlResultSet results)
        {
            if (results.ResultsType != SparqlResultsType.VariableBindings) return results;
            List<string> variables = results.Variables.Union(results.Results.SelectMany(r => r.Variables)).ToList();
            return resultSet(variables, results.Results.Select(r => variables.Select(v => r.HasValue(v) ? r[v] : null)));
        }

        /// <summary>A graph's triples as results of the variables s, p and o.</summary>
        public static SparqlResultSet convertGraphToSparqlResultSet(Graph graph)
        {
            return resultSet(new List<string> { "s", "p", "o" }, graph.Triples.Select(t => new[] { t.Subject, t.Predicate, t.Object }));
        }

        private static SparqlResultSet resultSet(List<string> variables, IEnumerable<IEnumerable<INode>> rows)
        {
            SparqlResultSet results = new SparqlResultSet();
            ResultSetHandler handler = new ResultSetHandler(results);
            handler.StartResults();
            foreach (string variable in variables)
            {
                handler.HandleVariable(variable);
            }
            foreach (IEnumerable<INode> row in rows)
            {
                handler.HandleResult(new SparqlResult(variables.Zip(row, (v, n) => new KeyValuePair<string, INode>(v, n))));
            }
            handler.EndResults(true);
            return results;
        }

        /// <summary>
        /// The answer of the SPARQL endpoint at endpointUrl to the query (parseSPARQLResult);
        /// endpointType is one of GenericManager.getDriverTypesForExternalEndpoints, empty for
        /// "generic". Throws when the endpoint does not answer.
        /// </summary>
        public static object doQuery(string endpointUrl, string query, string endpointType)
        {
            using (GenericManager manager = GenericManager.getStorage(endpointType == "" ? "generic" : endpointType, endpointUrl, null, null))
            {
                SPARQLResponse<string, string> response = manager.QueryRaw(query);
                return parseSPARQLResult(response.result, response.contentType);
            }
        }

        /// <summary>An endpoint's answer read by its content type: a SparqlResultSet for the SPARQL results formats, else a Graph.</summary>
        public static object parseSPARQLResult(string result, string contentType)
        {
            if (contentType.StartsWith("application/sparql-results") || contentType == "text/boolean")
            {
                SparqlResultSet results = new SparqlResultSet();
                MimeTypesHelper.GetSparqlParser(contentType).Load(results, new StringReader(result));
                return results;
            }
            Graph graph = new Graph();
            MimeTypesHelper.GetParser(contentType).Load(graph, new StringReader(result));
            return graph;
        }

        /// <summary>The XML text's root element indented, one element a line.</summary>
        public static string PrintXML(string xml)
        {
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.LoadXml(xml);
            StringWriter text = new StringWriter();
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(text, new System.Xml.XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                document.DocumentElement.WriteTo(writer);
            }
            return text.ToString();
        }

        /// <summary>"key=value" as { key, value }, split at the first '='; without one, { text, "" }.</summary>
        public static string[] splitOnFirstEquation(string text)
        {
            int at = text.IndexOf('=');
            return at < 0 ? new[] { text, "" } : new[] { text.Substring(0, at), text.Substring(at + 1) };
        }

        /// <summary>The site collections of the content web applications (in getAllSites' order)
        /// whose root web has the site content type of that name.</summary>
        public static List<SPSite> getAllSitesWithCT(string contentTypeName)
        {
            return getAllSites(true).Where(site => site.RootWeb.ContentTypes[contentTypeName] != null).ToList();
        }
    }
}
