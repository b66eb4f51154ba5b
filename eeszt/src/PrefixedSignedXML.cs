using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace eeszt
{
    /// <summary>
    /// SignedXml that finds references by wsu:Id and writes the signature with the "ds" prefix;
    /// the signature value is computed over the prefixed SignedInfo so that it verifies as written.
    /// </summary>
    public class PrefixedSignedXML : SignedXml
    {
        private const string prefix = "ds";
        private readonly XmlDocument document;

        public PrefixedSignedXML(XmlDocument document) : base(document)
        {
            this.document = document;
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            return base.GetIdElement(document, idValue) ?? Helper.GetElementId(document, idValue);
        }

        public new void ComputeSignature()
        {
            base.ComputeSignature();
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.AppendChild(doc.ImportNode(SignedInfo.GetXml(), true));
            SetPrefix(doc.DocumentElement);
            // The namespaces in scope in the document take part in the canonical form (the
            // inclusive prefixes), as they do when the signature is checked in place.
            foreach (XmlAttribute a in document.DocumentElement.Attributes)
                if (a.Prefix == "xmlns" && !doc.DocumentElement.HasAttribute(a.Name))
                    doc.DocumentElement.SetAttribute(a.Name, a.Value);
            Transform c14n = SignedInfo.CanonicalizationMethodObject;
            c14n.LoadInput(doc);
            SignatureDescription description = (SignatureDescription)CryptoConfig.CreateFromName(SignedInfo.SignatureMethod);
            HashAlgorithm hash = description.CreateDigest();
            c14n.GetDigestedOutput(hash);
            Signature.SignatureValue = description.CreateFormatter(SigningKey).CreateSignature(hash);
        }

        public new XmlElement GetXml()
        {
            XmlElement xml = base.GetXml();
            SetPrefix(xml);
            return xml;
        }

        private static void SetPrefix(XmlNode node)
        {
            if (node.NamespaceURI == XmlDsigNamespaceUrl) node.Prefix = prefix;
            foreach (XmlNode child in node.ChildNodes) SetPrefix(child);
        }
    }
}
