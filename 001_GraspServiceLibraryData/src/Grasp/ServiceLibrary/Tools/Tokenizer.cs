using System.Collections.Generic;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// Splits a search text into tokens. The tokens may be enumerated more than once and must come
    /// back the same, in the same order, each time.
    /// </summary>
    public abstract class Tokenizer
    {
        public abstract IEnumerable<string> tokenize(string text);
    }
}
