/*
 * Declares the mail server contract and its runtime class. The class has no default activation, so
 * it is built only through the two factory constructors in IMailServerFactory, and
 * ToConversationString and IStringable.ToString are its two string outputs.
 */
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(MailServer))]
    [Windows.Foundation.Metadata.Guid(1399568910, 31714, 22448, 88, 92, 46, 87, 227, 57, 133, 17)]
    internal interface IMailServer
    {
        string ToConversationString();
    };

    [global::Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Activatable(typeof(global::IxneVexMail.IMailServerFactory), 83886082)]
    [global::Windows.Foundation.Metadata.Version(83886082)]
    public sealed class MailServer : IMailServer, Windows.Foundation.IStringable
    {
        /// <summary>
        /// The shorter form omits sslConnection and authType, and the extern implementation decides
        /// what it uses for them; use the longer form to set them explicitly.
        /// </summary>
        public extern MailServer([global::System.Runtime.InteropServices.In] string server, [global::System.Runtime.InteropServices.In] string user, [global::System.Runtime.InteropServices.In] string password, [global::System.Runtime.InteropServices.In] global::IxneVexMail.ServerProtocol protocol);

        /// <summary>
        /// sslConnection and authType are the extra inputs here; protocol chooses among the four
        /// ServerProtocol values.
        /// </summary>
        public extern MailServer([global::System.Runtime.InteropServices.In] string server, [global::System.Runtime.InteropServices.In] string user, [global::System.Runtime.InteropServices.In] string password, [global::System.Runtime.InteropServices.In] bool sslConnection, [global::System.Runtime.InteropServices.In] global::IxneVexMail.ServerAuthType authType, [global::System.Runtime.InteropServices.In] global::IxneVexMail.ServerProtocol protocol);

        public extern string ToConversationString();
        extern string Windows.Foundation.IStringable.ToString();
    }
}
