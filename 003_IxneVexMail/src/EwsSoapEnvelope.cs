using System;
using System.Text;

class EwsSoapEnvelope
{
    #region public const and variables
    public static string SoapBodyStart = "<s:Body>";
    public static string SoapBodyEnd = "</s:Body></s:Envelope>";

    #endregion

    #region public method

    public static string BuildSoapHeader(string impersonatedUser, bool exchange2013 = false)
    {
        StringBuilder soapMessage = new StringBuilder();
        soapMessage.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        soapMessage.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");

        // The default requests the Exchange2007_SP1 schema version; Exchange2013 must be asked for
        // explicitly.
        if (exchange2013)
        {
            soapMessage.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2013\"/>");
        }
        else
        {
            soapMessage.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/>");
        }

        // A null impersonatedUser throws here, while an empty string omits the impersonation block
        // entirely.
        if (impersonatedUser.Length > 0)
        {
            soapMessage.Append("<t:ExchangeImpersonation>");
            soapMessage.Append("<t:ConnectingSID>");
            // Only leading and trailing spaces, tabs and angle brackets are stripped; the name is
            // inserted into the XML without further escaping.
            soapMessage.Append(string.Format("<t:PrincipalName>{0}</t:PrincipalName>", impersonatedUser.Trim(" \t<>".ToCharArray())));
            soapMessage.Append("</t:ConnectingSID>");
            soapMessage.Append("</t:ExchangeImpersonation>");
        }

        // Only the header is closed here; the caller appends SoapBodyStart, the body and
        // SoapBodyEnd, which also closes the envelope.
        soapMessage.Append("</s:Header>");
        return soapMessage.ToString();
    }
    #endregion
}
