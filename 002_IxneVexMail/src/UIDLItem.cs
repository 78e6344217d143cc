/*
 * Declares the UIDL item contract and runtime class, together with the public ServerProtocol and
 * ServerAuthType enums that MailServer's constructors take. A UIDLItem can be created empty or
 * from five values through IUIDLItemFactory.
 */
using System;
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(UIDLItem))]
    [Windows.Foundation.Metadata.Guid(3428178997, 12661, 21853, 111, 188, 122, 97, 212, 211, 131, 183)]
    internal interface IUIDLItem
    {
        new string ToString();
    };
    
    [Windows.Foundation.Metadata.Version(83886082)]
    public enum ServerProtocol
    {
        Pop3 = 0,
        Imap4 = 1,
        ExchangeEWS = 2,
        ExchangeWebDAV = 3,
    };

    [Windows.Foundation.Metadata.Version(83886082)]
    public enum ServerAuthType
    {
        /// <summary>
        /// No member has the value 2, so AuthOXAUTH2 is 3 and a cast from 2 falls outside the named
        /// set.
        /// </summary>
        AuthLogin = 0,
        AuthCRAM5 = 1,
        AuthOXAUTH2 = 3,
    };


    [global::Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Activatable(83886082)]
    [global::Windows.Foundation.Metadata.Activatable(typeof(global::IxneVexMail.IUIDLItemFactory), 83886082)]
    [global::Windows.Foundation.Metadata.Version(83886082)]
    public sealed class UIDLItem : IUIDLItem, Windows.Foundation.IStringable
    {
        public extern UIDLItem();

        public extern UIDLItem([global::System.Runtime.InteropServices.In] string serverIdentifier, [global::System.Runtime.InteropServices.In] string uidl, [global::System.Runtime.InteropServices.In] string localFile, [global::System.Runtime.InteropServices.In] global::Windows.Foundation.DateTime downloadTime, [global::System.Runtime.InteropServices.In] int flags);

        /// <summary>
        /// ToString is both a sealed override of Object.ToString and, on the next line, the
        /// explicit IStringable implementation, so either call path reaches extern code.
        /// </summary>
        public sealed override extern string ToString();
        extern string Windows.Foundation.IStringable.ToString();
    }
}
