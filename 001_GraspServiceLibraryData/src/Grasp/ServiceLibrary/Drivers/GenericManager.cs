using System;
using System.IO;
using System.Net;
using System.Net.Http;
using VDS.RDF;
using VDS.RDF.Parsing.Handlers;
using VDS.RDF.Query;
using VDS.RDF.Storage;
using VDS.RDF.Update;

namespace Grasp.ServiceLibrary.Drivers
{
    /// <summary>
    /// A triple store reached over the SPARQL 1.1 protocol: queries go to one endpoint, updates to
    /// another (through dotNetRdf's update client); dotNetRdf parses the answers.
    /// </summary>
    public class GenericManager : ReadWriteSparqlConnector, IQueryableStorage, IQueryRawInterface
    {
        /// <summary>The triple-store types that Manage.aspx lists.</summary>
        private static readonly string[] types = { "generic", "tsc", "topbraid", "virtuoso" };

        private readonly NetworkCredential credentials;
        private readonly Uri queryUri;

        public GenericManager(string queryUrl, string updateUrl) : this(queryUrl, updateUrl, (NetworkCredential)null) { }

        private GenericManager(string queryUrl, string updateUrl, NetworkCredential credentials) : this(queryUrl, updateUrl, httpClient(credentials))
        {
            this.credentials = credentials;
        }

        private GenericManager(string queryUrl, string updateUrl, HttpClient client)
            : base(new SparqlQueryClient(client, new Uri(queryUrl)), new SparqlUpdateClient(client, new Uri(updateUrl)), SparqlConnectorLoadMethod.Construct)
        {
            this.queryUri = new Uri(queryUrl);
        }

        public static string[] getDriverTypesForExternalEndpoints()
        {
            return (string[])types.Clone();
        }

        public static IQueryableStorage getQueryStorage(string type, string url)
        {
            return getStorage(type, url, null, null);
        }

        public static IQueryRawInterface getQueryRawStorage(string type, string url)
        {
            return getStorage(type, url, null, null);
        }

        /// <summary>
        /// A driver for a triple store of one of the types: it queries the endpoint at url and
        /// updates through the same endpoint, or for Virtuoso through its authenticated endpoint
        /// (url + "-auth", as /sparql-auth). The user and password, when given, answer the
        /// endpoints' authentication (basic or digest).
        /// </summary>
        public static GenericManager getStorage(string type, string url, string user, string password)
        {
            if (Array.IndexOf(types, type) < 0) throw new ArgumentException("Unknown triple store type '" + type + "'.");
            string updateUrl = type == "virtuoso" ? url.TrimEnd('/') + "-auth" : url;
            return new GenericManager(url, updateUrl, string.IsNullOrEmpty(user) ? null : new NetworkCredential(user, password));
        }

        private static HttpClient httpClient(NetworkCredential credentials)
        {
            // the HttpWebRequest handler: Mono's default (sockets) handler fails on digest authentication
            WebRequestHandler handler = new WebRequestHandler { Credentials = credentials };
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>Runs the query: a SparqlResultSet or a Graph.</summary>
        public new object Query(string sparqlQuery)
        {
            Graph graph = new Graph();
            SparqlResultSet results = new SparqlResultSet();
            Query(new GraphHandler(graph), new ResultSetHandler(results), sparqlQuery);
            return results.ResultsType == SparqlResultsType.Unknown ? (object)graph : results;
        }

        /// <summary>
        /// Runs the query; the answer goes to the results handler when it is a result set and to
        /// the RDF handler when it is a graph.
        /// </summary>
        public new void Query(IRdfHandler rdfHandler, ISparqlResultsHandler resultsHandler, string sparqlQuery)
        {
            SPARQLResponse<string, string> response = QueryRaw(sparqlQuery);
            TextReader reader = new StringReader(response.result);
            if (response.contentType.StartsWith("application/sparql-results") || response.contentType == "text/boolean")
                MimeTypesHelper.GetSparqlParser(response.contentType).Load(resultsHandler, reader);
            else
                MimeTypesHelper.GetParser(response.contentType).Load(rdfHandler, reader);
        }

        /// <summary>
        /// The endpoint's answer to the query. Result formats are asked for first: an endpoint may
        /// answer in the first format listed that it can write (dotNetRdf's own query client lists
        /// graph formats first, and Virtuoso's N-Triples of a result set do not parse). An endpoint
        /// that refuses the query gives a WebException with its response, its answer (the reason)
        /// read into the message.
        /// </summary>
        public SPARQLResponse<string, string> QueryRaw(string query)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(queryUri);
            request.Method = "POST";
            request.Credentials = credentials;
            request.Timeout = 30000;
            request.Accept = MimeTypesHelper.HttpSparqlAcceptHeader + ", " + MimeTypesHelper.HttpAcceptHeader;
            request.ContentType = "application/x-www-form-urlencoded";
            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write("query=" + Uri.EscapeDataString(query));
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return new SPARQLResponse<string, string>(reader.ReadToEnd(), response.ContentType.Split(';')[0].Trim());
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                throw new WebException(e.Message + " " + new StreamReader(e.Response.GetResponseStream()).ReadToEnd(), null, e.Status, e.Response);
            }
        }
    }
}
