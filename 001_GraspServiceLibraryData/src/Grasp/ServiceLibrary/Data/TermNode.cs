using System.Collections.Generic;

namespace Grasp.ServiceLibrary.Data
{
    /// <summary>
    /// One concept read from an ontology: its IRI, scheme, labels and descriptions per language
    /// tag ("" when untagged), and its broader and related concepts.
    /// </summary>
    public class TermNode
    {
        public string Uri;
        public string SchemeUri;
        public Dictionary<string, string> PrefLabels = new Dictionary<string, string>();
        public Dictionary<string, List<string>> AltLabels = new Dictionary<string, List<string>>();
        public Dictionary<string, string> Descriptions = new Dictionary<string, string>();
        public List<TermNode> Broader = new List<TermNode>();
        public List<TermNode> Related = new List<TermNode>();
    }
}
