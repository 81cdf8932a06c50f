using System;
using System.Collections.Generic;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// Splits a search text at white space; empty tokens are dropped.
    /// </summary>
    public class WhiteSpaceTokenizer : Tokenizer
    {
        public override IEnumerable<string> tokenize(string text)
        {
            return new List<string>((text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
