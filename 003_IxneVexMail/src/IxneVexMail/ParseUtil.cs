using System.Net;

/// <summary>
/// Parse helpers that the proxy connector (zwjmhpxv) calls as zwjmhpwh: an IP address literal and a
/// decimal number, each without throwing. Written from its callers; the first commit calls them but
/// holds no definition.
/// </summary>
internal static class zwjmhpwh
{
    public static bool zucuuanv(string value, out IPAddress address)
    {
        return IPAddress.TryParse(value, out address);
    }

    public static bool zucuuanw(string value, out int number)
    {
        return int.TryParse(value, out number);
    }
}
