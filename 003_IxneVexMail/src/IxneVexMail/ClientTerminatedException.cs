using System;

namespace IxneVexMail
{
    /// <summary>
    /// Thrown by MailClient's idle check (CheckTerminated) while a socket wait is polled, when the caller has
    /// cancelled the session; the proxy connector and the HTTP transport catch it to stop retrying.
    /// Written from its callers; the first commit catches it in five files but holds no definition.
    /// </summary>
    internal class ClientTerminatedException : Exception
    {
        public ClientTerminatedException()
            : base("Operation is terminated by user!")
        {
        }
    }
}
