using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// The members of IMailProtocolHandler that the WebDAV engine (ExchangeWebDAVProtocol, the class of
    /// WebDavEngine.cs) holds under no name: the connection state and default folder under the
    /// interface's names and Logout (as Quit); its async forms are the interface's, which run the
    /// engine's sync bodies (the engine has no async members).
    /// </summary>
    internal partial class ExchangeWebDAVProtocol
    {
        public bool IsConnected
        {
            get { return Connected; }
        }

        public string DefaultFolderName
        {
            get { return FolderPath; }
        }

        public void Logout()
        {
            Quit();
        }

    }
}
