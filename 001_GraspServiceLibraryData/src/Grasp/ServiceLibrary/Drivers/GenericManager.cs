using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using VDS.RDF;
using VDS.RDF.Query;
using VDS.RDF.Storage;
using VDS.RDF.Update;

namespace Grasp.ServiceLibrary.Drivers
{
    /// <summary>
    /// A triple store reached over the SPARQL 1.1 protocol: queries go to one endpoint, updates to
    /// another (dotNetRdf's connector speaks the protocol).
    /// </summary>
    public class GenericManager : ReadWriteSparqlConnector, IQueryRawInterface
    {
        /// <summary>The triple-store types that Manage.aspx lists.</summary>
        private static readonly string[] types = { "generic", "tsc", "topbraid", "virtuoso" };

        private readonly HttpClient client;
        private readonly Uri queryUri;

        public GenericManager(string queryUrl, string updateUrl) : this(queryUrl, updateUrl, httpClient(null, null)) { }

        private GenericManager(string queryUrl, string updateUrl, HttpClient client)
            : base(queryClient(client, queryUrl), new SparqlUpdateClient(client, new Uri(updateUrl)), SparqlConnectorLoadMethod.Construct)
        {
            this.client = client;
            this.queryUri = new Uri(queryUrl);
        }

        private static SparqlQueryClient queryClient(HttpClient client, string queryUrl)
        {
            SparqlQueryClient queryClient = new SparqlQueryClient(client, new Uri(queryUrl));
            // the result formats first: an endpoint may answer a SELECT in the first format listed
            // that it can write, and Virtuoso's N-Triples of a result set do not parse
            queryClient.RdfAcceptHeader = queryClient.ResultsAcceptHeader + ", " + queryClient.RdfAcceptHeader;
            return queryClient;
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
            return new GenericManager(url, updateUrl, httpClient(user, password));
        }

        private static HttpClient httpClient(string user, string password)
        {
            HttpClientHandler handler = new HttpClientHandler();
            if (!string.IsNullOrEmpty(user)) handler.Credentials = new NetworkCredential(user, password);
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        }

        public SPARQLResponse<string, string> QueryRaw(string query)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, queryUri)
            {
                Content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("query", query) }),
            };
            request.Headers.Accept.ParseAdd(MimeTypesHelper.HttpRdfOrSparqlAcceptHeader);
            using (HttpResponseMessage response = client.SendAsync(request).Result)
            {
                response.EnsureSuccessStatusCode();
                string body = response.Content.ReadAsStringAsync().Result;
                return new SPARQLResponse<string, string>(body, response.Content.Headers.ContentType.MediaType);
            }
        }
    }
}
