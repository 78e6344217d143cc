/*
 * Declares the integer-backed option sets for mail settings: server protocol, authentication,
 * connection security, proxy, header and transfer encoding, priority, body content, fetch filters
 * and report kinds. Every member has an explicit value, so stored numbers always map to the same
 * member.
 */
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace IxneVexMail
{   
    internal enum ServerProtocol2
    {
        Pop3 = 0,
        Imap4 = 1,
        ExchangeEWS = 2,
        ExchangeWebDAV = 3
    }

    internal enum ServerAuthType2
    {
        AuthLogin = 0,
        AuthCRAM5 = 1,
        /// <summary>
        /// Value 2 is skipped, so casting 2 to this type gives an unnamed value.
        /// </summary>
        AuthOXAUTH2 = 3
    }

    internal enum SslConnectionType
    {
        ConnectSSLAuto = 0,
        ConnectSSL = 1,
        ConnectTLS = 2
    }

    internal enum ProxyType
    {
        Socks4 = 0,
        Socks5 = 1,
        Http = 2
    }

    public enum HeaderEncodingType
    {
        EncodingAuto = 0,
        EncodingQuotedPrintable = 1,
        EncodingBase64 = 2,
        EncodingNone = 3
    }

    internal enum TransferEncodingType
    {
        EncodingAuto = 0,
        EncodingQuotedPrintable = 1,
        EncodingBase64 = 2,
        EncodingNone = 3
    }

    internal enum MailPriority
    {
        Normal = 0,
        High = 1,
        Low = 2
    }

    internal enum BodyContentType
    {
        NoBodyText = 0,
        TextBodyOnly = 1,
        HtmlBodyOnly = 2,
        TextAndHtmlBody = 3
    }

    /// <summary>
    /// Each member is a distinct power of two, so filters can be OR-combined: NewOnly | DateRange
    /// gives 66.
    /// </summary>
    internal enum MailFetchFilter
    {
        All = 1,
        NewOnly = 2,
        ReadOnly = 4,
        SeqRange = 8,
        UIDRange = 16,
        PR_ENTRYID = 32,
        DateRange = 64,
        OrderByDateTime = 128
    }

    internal enum ReportType
    {
        FailureReport = 0,
        DeliveryReceipt = 1,
        ReadReceipt = 2,
        Deleted = 3
    }        
}
