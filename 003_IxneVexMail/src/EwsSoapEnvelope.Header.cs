/*
 * Builds the opening of an EWS SOAP request: the XML declaration, an Envelope declaring the s and
 * t prefixes, and a Header with the server version and optional impersonation. The returned string
 * leaves the Envelope open; callers append BodyStart, their body, then BodyEnd, which closes Body
 * and Envelope.
 */
using System;
using System.Text;

class EwsSoapEnvelope
{
    public static string BuildHeader(string impersonatedUser, bool useExchange2013 = false)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");

        // SOAP Envelope
        builder.Append(@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">");

        // SOAP Header        
        if (useExchange2013)        
            builder.Append(@"<s:Header><t:RequestServerVersion Version=""Exchange2013""/>");
        else
            builder.Append(@"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/>");

        // A null user throws here; any non-empty value adds impersonation after spaces, tabs and
        // angle brackets are trimmed from both ends.
        if(impersonatedUser.Length > 0)
        {
            builder.Append("<t:ExchangeImpersonation>");
            builder.Append("<t:ConnectingSID>");
            builder.Append(string.Format("<t:PrincipalName>{0}</t:PrincipalName>", impersonatedUser.Trim(" \t<>".ToCharArray())));
            builder.Append("</t:ConnectingSID>");
            builder.Append("</t:ExchangeImpersonation>");
        }

        builder.Append(@"</s:Header>");        

        return builder.ToString();
    }

    // SOAP prefix
    public static string BodyStart = @"<s:Body>";
    // SOAP postfix
    public static string BodyEnd = @"</s:Body></s:Envelope>";       
}
