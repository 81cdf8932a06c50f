// Stand-in for the licensing library General.Security, which no registry serves (see README).
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace General.Security
{
    public static class LicenseAuthorization
    {
        /// <summary>
        /// Returns when the licence is signed with the private half of the public key (an RSA key
        /// in XML) and is for the product; throws a SecurityException otherwise.
        /// </summary>
        public static void ValidateLicense(License license, string publicKey, string productName)
        {
            if (string.IsNullOrEmpty(publicKey)) throw new SecurityException("The licence cannot be verified: no public key is configured.");
            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            key.FromXmlString(publicKey);

            XmlNodeList signatures = license.Document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count != 1) throw new SecurityException("The licence is not signed.");
            SignedXml signed = new SignedXml(license.Document);
            signed.LoadXml((XmlElement)signatures[0]);
            // the signature must cover the whole document
            if (signed.SignedInfo.References.Count != 1 || ((Reference)signed.SignedInfo.References[0]).Uri != "")
                throw new SecurityException("The licence's signature does not cover the licence.");
            if (!signed.CheckSignature(key)) throw new SecurityException("The licence's signature is not valid.");
            if (license.Product != productName) throw new SecurityException("The licence is not for " + productName + ".");
        }
    }
}
