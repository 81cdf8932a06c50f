namespace Grasp.ServiceLibrary.Drivers
{
    /// <summary>
    /// An endpoint's response: its body and its content type.
    /// </summary>
    public class SPARQLResponse<TResult, TContentType>
    {
        public TResult result;
        public TContentType contentType;

        public SPARQLResponse(TResult result, TContentType contentType)
        {
            this.result = result;
            this.contentType = contentType;
        }
    }
}
