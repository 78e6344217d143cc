namespace IxneVexMail
{
    /// <summary>
    /// Specifies the IPv6 policy
    /// </summary>
    public enum IPv6PolicyOptions
    {
        /// <summary>
        /// The default policy (IPv6_Prefer and IPv4)
        /// </summary>
        Default                     = 0,

        /// <summary>
        /// Prefer using IPv6, then IPv4 if there is no IPv6 address found on the host
        /// </summary>
        IPv6_Prefer                 = 1,

        /// <summary>
        /// Disable IPv6 support and only use IPv4.
        /// </summary>
        IPv6_Disable                = 2        
    }
}
