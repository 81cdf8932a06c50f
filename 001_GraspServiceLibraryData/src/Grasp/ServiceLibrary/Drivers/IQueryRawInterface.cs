namespace Grasp.ServiceLibrary.Drivers
{
    /// <summary>
    /// A driver that answers a SPARQL query with the endpoint's response as it came.
    /// </summary>
    public interface IQueryRawInterface
    {
        SPARQLResponse<string, string> QueryRaw(string query);
    }
}
