using System.Net;

/// <summary>
/// Parse helpers that the proxy connector (ProxyConnector) calls as ParseUtil: an IP address literal and a
/// decimal number, each without throwing. Written from its callers; the first commit calls them but
/// holds no definition.
/// </summary>
internal static class ParseUtil
{
    public static bool TryParseIPAddress(string value, out IPAddress address)
    {
        return IPAddress.TryParse(value, out address);
    }

    public static bool TryParseInt32(string value, out int number)
    {
        return int.TryParse(value, out number);
    }
}
