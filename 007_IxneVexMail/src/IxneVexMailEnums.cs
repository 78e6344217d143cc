/*
 * Option values for mail protocols, authentication, secure connections, message priority, transfer
 * encoding, fetch filtering, body selection, receipts and proxies. Only TransferEncoding and
 * BodyType are public; the rest are internal.
 */
namespace IxneVexMail
{
    internal enum ProtocolType
    {
        Pop3 = 0,
        Imap4 = 1,
        ExchangeEWS = 2,
        ExchangeWebDAV = 3
    };

    internal enum AuthType
    {
        AuthLogin = 0,
        AuthCRAM5 = 1,
        AuthOXAUTH2 = 3
    };

    internal enum SslMode
    {
        ConnectSSLAuto = 0,
        ConnectSSL = 1,
        ConnectTLS = 2
    };

    internal enum Priority
    {
        Normal = 0,
        High = 1,
        Low = 2
    };

    public enum TransferEncoding
    {
        EncodingAuto = 0,
        EncodingQuotedPrintable = 1,
        EncodingBase64 = 2,
        EncodingNone = 3
    };

    /// <summary>
    /// The values are distinct powers of two, so filters can be combined with bitwise OR.
    /// </summary>
    internal enum FetchFilter
    {
        All = 1,
        NewOnly = 2,
        ReadOnly = 4,
        SeqRange = 8,
        UIDRange = 16,
        PR_ENTRYID = 32,
        DateRange = 64,
        OrderByDateTime = 128
    };

    public enum BodyType
    {
        NoBodyText = 0,
        TextBodyOnly = 1,
        HtmlBodyOnly = 2,
        /// <summary>
        /// 3 equals TextBodyOnly | HtmlBodyOnly.
        /// </summary>
        TextAndHtmlBody = 3
    };

    internal enum ReceiptType
    {
        FailureReport = 0,
        DeliveryReceipt = 1,
        ReadReceipt = 2,
        Deleted = 3
    };

    internal enum ProxyType
    {
        Socks4 = 0,
        Socks5 = 1,
        Http = 2
    };
}
