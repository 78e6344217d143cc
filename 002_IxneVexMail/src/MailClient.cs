/*
 * Declares the mail client contract and its runtime class, whose member bodies are extern and
 * supplied by the Windows Runtime component at run time. Instances come only from the factory
 * constructor that takes one string. The static EnvelopeToMailData comes from the static interface
 * rather than from instances. Every IMailClient member has a matching public extern in the class,
 * so calls through either one reach the same implementation.
 */
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(MailClient))]
    [Windows.Foundation.Metadata.Guid(867784457, 7306, 23659, 73, 200, 81, 103, 72, 109, 41, 42)]
    internal interface IMailClient
    {
        void Close();
        Windows.Foundation.IAsyncAction ExpungeAsync();
        Windows.Foundation.IAsyncOperation<int> GetMailCountAsync();
        Windows.Foundation.IAsyncAction LogoutAsync();
        Windows.Foundation.IAsyncAction NOOPAsync();
        Windows.Foundation.IAsyncAction QuitAsync();
        Windows.Foundation.IAsyncAction ReConnectAsync();
        Windows.Foundation.IAsyncAction RefreshFoldersAsync();
        void RefreshMailInfos();
        Windows.Foundation.IAsyncAction ResetAsync();
    };

    /// <summary>
    /// Both and Agile let the class be created in any apartment and used from any thread without
    /// marshaling proxies.
    /// </summary>
    [global::Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Activatable(typeof(global::IxneVexMail.IMailClientFactory), 83886082)]
    [global::Windows.Foundation.Metadata.Static(typeof(global::IxneVexMail.IMailClientStatic), 83886082)]
    [global::Windows.Foundation.Metadata.Version(83886082)]
    public sealed class MailClient : IMailClient, Windows.Foundation.IStringable
    {
        public extern MailClient([global::System.Runtime.InteropServices.In] string v);

        /// <summary>
        /// This static member is surfaced through IMailClientStatic; it maps a string to a byte
        /// array without needing a client instance.
        /// </summary>
        public static extern byte[] EnvelopeToMailData([global::System.Runtime.InteropServices.In] string Envelope);

        public extern void Close();

        public extern Windows.Foundation.IAsyncAction ExpungeAsync();

        /// <summary>
        /// Unlike the other async members, this one yields a result: await it to get the int.
        /// </summary>
        public extern Windows.Foundation.IAsyncOperation<int> GetMailCountAsync();

        public extern Windows.Foundation.IAsyncAction LogoutAsync();

        public extern Windows.Foundation.IAsyncAction NOOPAsync();

        public extern Windows.Foundation.IAsyncAction QuitAsync();

        public extern Windows.Foundation.IAsyncAction ReConnectAsync();

        public extern Windows.Foundation.IAsyncAction RefreshFoldersAsync();

        public extern void RefreshMailInfos();

        public extern Windows.Foundation.IAsyncAction ResetAsync();
        extern string Windows.Foundation.IStringable.ToString();
    }
}
