namespace IxneVexMail
{
    /// <summary>
    /// Specifies the socks proxy protccol
    /// </summary>
    public enum SocksProxyProtocol
    {
        /// <summary>
        /// Socks v4 protccol
        /// </summary>
        Socks4,

        /// <summary>
        /// Socks v5 protccol
        /// </summary>
        Socks5,

        /// <summary>
        /// Http proxy protccol
        /// </summary>
        Http
    }
}
