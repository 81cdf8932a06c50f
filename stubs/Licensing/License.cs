// Stand-in for the licensing library General.Security, which no registry serves (see README): a
// licence is an XML document signed with an enveloped XML signature.
using System.IO;
using System.Xml;

namespace General.Security
{
    public class License
    {
        private readonly XmlDocument document;

        private License(XmlDocument document)
        {
            this.document = document;
        }

        /// <summary>The licence's XML document, with its signature.</summary>
        public XmlDocument Document { get { return document; } }

        /// <summary>The product the licence is for: the text of its element "Product".</summary>
        public string Product
        {
            get
            {
                XmlNode product = document.DocumentElement.SelectSingleNode("Product");
                return product == null ? null : product.InnerText;
            }
        }

        public static License Load(Stream xml)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(xml);
            return new License(document);
        }
    }
}
