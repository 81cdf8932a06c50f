namespace Grasp.ServiceLibrary.QueryDecorators
{
    /// <summary>A document a decorator found: its title and its address.</summary>
    public class GraspDocument
    {
        public string Title;
        public string Url;

        public GraspDocument(string title, string url)
        {
            Title = title;
            Url = url;
        }
    }
}
