/*
 * Parses an Exchange Web Services SOAP reply and offers helpers that query it by XPath. Parse
 * loads the XML and registers the s, t and m prefixes in one namespace manager. Every later lookup
 * passes that manager to SelectSingleNode so those prefixes resolve. Callers usually fetch a
 * method's response message with GetResponseMessage, validate it with CheckResponse, then read
 * values through the text, attribute and conversion helpers.
 */
namespace IxneVexMail;

using System;
using System.Xml;

internal class EwsResponse
{
    private XmlDocument document;

    private XmlNamespaceManager namespaceManager;

    public XmlDocument Document
    {
        get { return this.document; }
        private set { this.document = value; }
    }

    public XmlNamespaceManager NamespaceManager
    {
        get { return this.namespaceManager; }
        private set { this.namespaceManager = value; }
    }

    public static EwsResponse Parse(string xml)
    {
        EwsResponse response = new EwsResponse();
        response.Document = new XmlDocument();
        response.Document.LoadXml(xml);
        response.NamespaceManager = new XmlNamespaceManager(response.Document.NameTable);
        response.NamespaceManager.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
        response.NamespaceManager.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
        response.NamespaceManager.AddNamespace("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
        return response;
    }

    /// <summary>
    /// Private so instances come only from Parse, which always sets the document and namespace
    /// manager before returning.
    /// </summary>
    private EwsResponse()
    {
    }

    public XmlNode SelectNode(XmlNode parent, string xpath)
    {
        return parent.SelectSingleNode(xpath, this.NamespaceManager);
    }

    /// <summary>
    /// The xpath must match a node that carries the attribute, because each lookup result is
    /// dereferenced directly.
    /// </summary>
    public string GetAttribute(XmlNode parent, string xpath, string attributeName)
    {
        return parent.SelectSingleNode(xpath, this.NamespaceManager).Attributes[attributeName].Value;
    }

    public string GetText(XmlNode parent, string xpath)
    {
        return parent.SelectSingleNode(xpath, this.NamespaceManager).InnerText.Trim();
    }

    public bool ToBool(XmlNode node)
    {
        if (node != null)
            return string.Compare(node.InnerText, "true", true) == 0;
        else
            return false;
    }

    /// <summary>
    /// Gives 0 for a null node and also for text that int.Parse rejects, such as "12a" or a value
    /// beyond int range.
    /// </summary>
    public int ToInt(XmlNode node)
    {
        try
        {
            if (node == null)
                return 0;

            return int.Parse(node.InnerText.Trim());
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Same rules as ToInt, for numbers that may have a fraction (EwsItemHandler reads t:Size).
    /// </summary>
    public double ToDouble(XmlNode node)
    {
        try
        {
            if (node == null)
                return 0;

            // Invariant culture makes the dot the decimal separator, so "1.5" reads as 1.5
            // whatever the thread culture.
            return double.Parse(node.InnerText.Trim(), System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    public XmlNode GetResponseMessage(string methodName)
    {
        // For methodName "GetItem" this selects
        // s:Body/m:GetItemResponse/m:ResponseMessages/m:GetItemResponseMessage.
        return Document.DocumentElement.SelectSingleNode(
            string.Format("s:Body/m:{0}Response/m:ResponseMessages/m:{0}ResponseMessage", methodName),
            this.NamespaceManager);
    }

    public void CheckResponse(XmlNode responseMessage)
    {
        if (responseMessage == null)
            throw new MailServerException("500", "No valid EWS method response message found!");

        XmlNode node = responseMessage.SelectSingleNode("m:ResponseCode", this.NamespaceManager);
        if (node == null)
            throw new MailServerException("500", "No valid EWS response code found!");

        string rescode = node.InnerText.Trim();
        // Only the first seven characters are compared, ignoring case, so any code beginning with
        // NoError returns without throwing.
        if (string.Compare(rescode, 0, "NoError", 0, "NoError".Length, true) == 0)
            return;

        XmlNode msgNode = responseMessage.SelectSingleNode("m:MessageText", this.NamespaceManager);
        // The failure code becomes the exception code, paired with the server's MessageText or a
        // fixed message when that element is absent.
        throw new MailServerException(rescode, msgNode != null ? msgNode.InnerText : "Server internal error!");
    }
}
