/*
 * Wraps a parsed server reply together with the XPath prefix table that the parsers use for every
 * query. Instances come only from Load, which parses the text and registers five fixed prefixes;
 * FirstResponse and Responses then select response elements directly under the root.
 */
using System.Xml;

namespace IxneVexMail
{
    class DavResponse
    {
        System.Xml.XmlDocument document = null;
        XmlNamespaceManager namespaces = null;

        DavResponse()
        {
        }

        public XmlDocument Document
        {
            get { return document; }
            private set { document = value; }
        }

        public XmlNamespaceManager Namespaces
        {
            get { return namespaces; }
            private set { namespaces = value; }
        }

        public static DavResponse Load(string xml)
        {
            DavResponse response = new DavResponse();
            response.Document = new XmlDocument();
            // With no resolver, external resources referenced by the document are not fetched
            // during loading; malformed XML makes LoadXml throw.
            response.Document.XmlResolver = null;
            response.Document.LoadXml(xml);

            // These prefixes bind query names to namespace URIs whatever prefixes the server's own
            // XML uses, so the parsers' a:, c:, d: and e: queries depend on these exact letters.
            response.Namespaces = new XmlNamespaceManager(response.Document.NameTable);
            response.Namespaces.AddNamespace("a", "DAV:");
            response.Namespaces.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            response.Namespaces.AddNamespace("c", "http://schemas.microsoft.com/Exchange/");
            response.Namespaces.AddNamespace("d", "urn:schemas:httpmail:");
            response.Namespaces.AddNamespace("e", "http://schemas.microsoft.com/mapi/proptag/");

            return response;
        }

        public XmlNode FirstResponse()
        {
            // Returns null when the root has no response child.
            return Document.DocumentElement.SelectSingleNode("a:response", Namespaces);
        }

        public XmlNodeList Responses()
        {
            return Document.DocumentElement.SelectNodes("a:response", Namespaces);
        }
    }
}
