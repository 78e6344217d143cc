/*
 * Loads a WebDAV reply into an XmlDocument and pairs it with a namespace manager whose prefixes a
 * through e match the ones the parser's XPath queries use. It then exposes the top-level
 * a:response elements.
 */
using System.Xml;
using System.Xml.XPath;

class WebDavResponse
{
	private XmlDocument document;

	private XmlNamespaceManager namespaceManager;

	public XmlDocument Document
	{
		get
		{
			return document;
		}
		private set
		{
			document = value;
		}
	}

	public XmlNamespaceManager NamespaceManager
	{
		get
		{
			return namespaceManager;
		}
		private set
		{
			namespaceManager = value;
		}
	}

	private WebDavResponse()
	{
	}

	public static WebDavResponse Parse(string strResponse)
	{
		WebDavResponse response = new WebDavResponse();
		response.Document = new XmlDocument();
		// Malformed XML makes LoadXml throw an XmlException, so no partly built response is
		// returned.
		response.Document.LoadXml(strResponse);
		response.NamespaceManager = new XmlNamespaceManager(response.Document.NameTable);
		response.NamespaceManager.AddNamespace("a", "DAV:");
		response.NamespaceManager.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
		response.NamespaceManager.AddNamespace("c", "http://schemas.microsoft.com/Exchange/");
		response.NamespaceManager.AddNamespace("d", "urn:schemas:httpmail:");
		response.NamespaceManager.AddNamespace("e", "http://schemas.microsoft.com/mapi/proptag/");
		return response;
	}

	public XmlNode GetFirstResponse()
	{
		// Only direct children of the root element are matched, and this returns null when there
		// is none.
		return Document.DocumentElement.SelectSingleNode("a:response", NamespaceManager);
	}

	public XmlNodeList GetResponses()
	{
		return Document.DocumentElement.SelectNodes("a:response", NamespaceManager);
	}
}
