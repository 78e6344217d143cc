/*
 * Builds the start of a SOAP envelope for EWS calls: the XML declaration, an Envelope with the
 * SOAP and EWS types namespaces, and a Header carrying the requested server version and,
 * optionally, an impersonation block. The returned text stops after the closing header tag;
 * BodyStart and BodyEnd hold the text that opens the body and closes the envelope.
 */
using System;
using System.Linq;
using System.Text;

namespace IxneVexMail
{
    class EwsSoapHeader
    {
        public static string BodyStart = "<s:Body>";
        public static string BodyEnd = "</s:Body></s:Envelope>";

        public static string Build(string impersonatedUser, bool exchange2013 = false)
        {
            StringBuilder soap = new StringBuilder();
            soap.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            soap.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");

            // Selects the RequestServerVersion value: Exchange2013 when the flag is set,
            // Exchange2007_SP1 otherwise.
            if (exchange2013)
            { //Exchange 2013 or later
                soap.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2013\"/>");
            }
            else
            {
                soap.Append("<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/>");
            }

            // An empty user skips impersonation entirely.
            if (impersonatedUser.Length > 0)
            {
                soap.Append("<t:ExchangeImpersonation>");
                soap.Append("<t:ConnectingSID>");
                // Trim strips spaces, tabs and angle brackets only at the ends, so " <name> "
                // becomes "name".
                soap.Append(String.Format("<t:PrincipalName>{0}</t:PrincipalName>", impersonatedUser.Trim(' ', '\t', '<', '>')));
                soap.Append("</t:ConnectingSID>");
                soap.Append("</t:ExchangeImpersonation>");
            }

            soap.Append("</s:Header>");
            return soap.ToString();
        }
    }
}
