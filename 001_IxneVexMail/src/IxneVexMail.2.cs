/*
 * Declares the Windows Runtime surface of a mail library. Internal interfaces carry each
 * contract's interface ID and version, and public sealed classes hold extern members whose bodies
 * come from the native component, not from C#. By the ExclusiveTo rule, only the class an
 * interface names may implement it, and OAuthResponseParser, UIDLItem and UIDLManager each list
 * theirs as a base. The Activatable and Static attributes tell the runtime how to build instances
 * and where static members live. Agile marshaling lets an instance be called from any apartment
 * without a proxy.
 */
namespace IxneVexMail
{
    /// <summary>
    /// The GUID is this interface's ID, which the runtime uses to query for it across the ABI.
    /// Changing any of its values, or the version, breaks binary compatibility with the component
    /// that implements it.
    /// </summary>
    [global::Windows.Foundation.Metadata.GuidAttribute(2389637566U, 28008, 22750, 122, 145, 8, 141, 220, 41, 91, 56)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.OAuthResponseParser))]
    internal interface IOAuthResponseParser
    {
        /// <summary>
        /// InAttribute marks the string as input only across the ABI. LoadFromFile reports its
        /// outcome as a bool, while Load and SaveToFile return nothing, so only this call exposes a
        /// result to check.
        /// </summary>
        bool LoadFromFile([global::System.Runtime.InteropServices.InAttribute()] string fileName);

        void Load([global::System.Runtime.InteropServices.InAttribute()] string input);

        void SaveToFile([global::System.Runtime.InteropServices.InAttribute()] string fileName);
    }

    /// <summary>
    /// IxneVexMail.OAuthResponseParser is used to parse SASL/OAUTH response message.
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(84017159U)]
    public sealed class OAuthResponseParser : global::IxneVexMail.IOAuthResponseParser, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// Constructing the class goes through runtime activation, which the parameterless
        /// Activatable attribute above allows. The extern keyword means no C# body exists here.
        /// </summary>
        public extern OAuthResponseParser();
        public extern bool LoadFromFile([global::System.Runtime.InteropServices.InAttribute()] string fileName);
        /// <summary>
        /// Load takes the message text directly and SaveToFile writes to a path. The interface
        /// declares no ordering between the two calls.
        /// </summary>
        public extern void Load([global::System.Runtime.InteropServices.InAttribute()] string input);
        public extern void SaveToFile([global::System.Runtime.InteropServices.InAttribute()] string fileName);
        /// <summary>
        /// This is an explicit interface implementation, so it is reached only through an
        /// IStringable reference, not as a public member of the class.
        /// </summary>
        extern string global::Windows.Foundation.IStringable.ToString();
    }

    /// <summary>
    /// Each ExclusiveTo interface in this namespace pairs with exactly one class. Adding a member
    /// changes the ABI contract, which the GUID and version identify.
    /// </summary>
    [global::Windows.Foundation.Metadata.GuidAttribute(4156444563U, 44192, 20628, 84, 67, 50, 115, 114, 145, 17, 107)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.AddressCollection))]
    internal interface IAddressCollection
    {
        void Add([global::System.Runtime.InteropServices.InAttribute()] string value);

        /// <summary>
        /// Windows Runtime metadata needs a distinct ABI name for each overload, and overloads must
        /// differ in parameter count. Here ToString1 takes none and ToString2 takes two, while C#
        /// callers see only ToString.
        /// </summary>
        [global::Windows.Foundation.Metadata.OverloadAttribute("ToString1")]
        string ToString();

        [global::Windows.Foundation.Metadata.OverloadAttribute("ToString2")]
        string ToString([global::System.Runtime.InteropServices.InAttribute()] int start, [global::System.Runtime.InteropServices.InAttribute()] int length);
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(1125836073U, 25419, 21364, 124, 228, 153, 35, 236, 208, 197, 166)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.Attachment))]
    internal interface IAttachment
    {
        /// <summary>
        /// The returned IAsyncAction completes when the save finishes, and any failure surfaces
        /// when the caller awaits it. The bool parameter travels to the component unchanged.
        /// </summary>
        global::Windows.Foundation.IAsyncAction SaveAsAsync([global::System.Runtime.InteropServices.InAttribute()] string fileName, [global::System.Runtime.InteropServices.InAttribute()] bool bCreateDirectory);

        string ToBase64EncodedContent();
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(839433888U, 55154, 23409, 122, 142, 50, 62, 89, 10, 60, 117)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.AttachmentCollection))]
    internal interface IAttachmentCollection
    {
        /// <summary>
        /// RemoveByName is the only member this interface adds, and it takes the name as its single
        /// input string.
        /// </summary>
        void RemoveByName([global::System.Runtime.InteropServices.InAttribute()] string name);
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(2150499365U, 32027, 24235, 74, 17, 117, 210, 53, 121, 173, 248)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.HeaderCollection))]
    internal interface IHeaderCollection
    {
        /// <summary>
        /// Add1 and Add2 are the ABI names of the one-argument and two-argument forms of Add. The
        /// split follows the runtime's rule that overloads differ by arity.
        /// </summary>
        [global::Windows.Foundation.Metadata.OverloadAttribute("Add1")]
        void Add([global::System.Runtime.InteropServices.InAttribute()] string text);

        [global::Windows.Foundation.Metadata.OverloadAttribute("Add2")]
        void Add([global::System.Runtime.InteropServices.InAttribute()] string key, [global::System.Runtime.InteropServices.InAttribute()] string value);

        /// <summary>
        /// GetValueOfKey, RemoveKey and SearchKey each take a single key string. SearchKey returns
        /// an int, while GetValueOfKey returns a string.
        /// </summary>
        string GetValueOfKey([global::System.Runtime.InteropServices.InAttribute()] string key);
        void RemoveKey([global::System.Runtime.InteropServices.InAttribute()] string key);
        /// <summary>
        /// ReplaceHeader2 is the ABI name of the one-argument form and ReplaceHeader3 that of the
        /// two-argument form. C# callers use ReplaceHeader either way.
        /// </summary>
        [global::Windows.Foundation.Metadata.OverloadAttribute("ReplaceHeader2")]
        void ReplaceHeader([global::System.Runtime.InteropServices.InAttribute()] string key);

        [global::Windows.Foundation.Metadata.OverloadAttribute("ReplaceHeader3")]
        void ReplaceHeader([global::System.Runtime.InteropServices.InAttribute()] string key, [global::System.Runtime.InteropServices.InAttribute()] string value);

        int SearchKey([global::System.Runtime.InteropServices.InAttribute()] string key);
        /// <summary>
        /// The ToString overloads follow the same ABI naming as the address interface, so the two
        /// contracts stay distinct by their GUIDs, not by their method names.
        /// </summary>
        [global::Windows.Foundation.Metadata.OverloadAttribute("ToString1")]
        string ToString();

        [global::Windows.Foundation.Metadata.OverloadAttribute("ToString2")]
        string ToString([global::System.Runtime.InteropServices.InAttribute()] int start, [global::System.Runtime.InteropServices.InAttribute()] int length);
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(452132436U, 32017, 22231, 105, 205, 35, 128, 113, 186, 187, 206)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.HeaderItem))]
    internal interface IHeaderItem
    {
        /// <summary>
        /// SubValue takes a key and returns a string. ToString is declared here so the header
        /// item's text is part of its exclusive contract.
        /// </summary>
        string SubValue([global::System.Runtime.InteropServices.InAttribute()] string key);
        string ToString();
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(4249730120U, 35798, 23144, 90, 128, 206, 49, 88, 136, 63, 70)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.Mail))]
    internal interface IMail
    {
        void Clear();
        void DecodeTNEF();
        string GuessOriginalHtml([global::System.Runtime.InteropServices.InAttribute()] bool includeHeaders);
        string GuessOriginalText([global::System.Runtime.InteropServices.InAttribute()] bool includeHeaders);
        /// <summary>
        /// LoadAsync and LoadHeaderAsync both take a file name and complete asynchronously. Errors
        /// only appear when the returned action is awaited.
        /// </summary>
        global::Windows.Foundation.IAsyncAction LoadAsync([global::System.Runtime.InteropServices.InAttribute()] string fileName);

        global::Windows.Foundation.IAsyncAction LoadHeaderAsync([global::System.Runtime.InteropServices.InAttribute()] string fileName);

        /// <summary>
        /// A Windows Runtime array parameter needs a direction attribute. ReadOnlyArray declares a
        /// pass-in array that the callee only reads.
        /// </summary>
        void Load([global::System.Runtime.InteropServices.InAttribute()] [global::System.Runtime.InteropServices.WindowsRuntime.ReadOnlyArrayAttribute()] byte[] buffer);

        /// <summary>
        /// The bool passes through to the component unchanged, as it does in the attachment
        /// contract.
        /// </summary>
        global::Windows.Foundation.IAsyncAction SaveAsAsync([global::System.Runtime.InteropServices.InAttribute()] string fileName, [global::System.Runtime.InteropServices.InAttribute()] bool bCreateDirectory);

        /// <summary>
        /// Update and UpdateHeader are synchronous and take no arguments, unlike the async load and
        /// save members above them.
        /// </summary>
        void Update();
        void UpdateHeader();
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(1908705476U, 53942, 21904, 122, 134, 103, 239, 164, 134, 91, 82)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.MailAddress))]
    internal interface IMailAddress
    {
        /// <summary>
        /// GetAddressDomain, ToRcptToString and ToString each return a string and take no input.
        /// </summary>
        string GetAddressDomain();
        string ToRcptToString();

        string ToString();
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(867784457U, 7306, 23659, 73, 200, 81, 103, 72, 109, 41, 42)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.MailClient))]
    internal interface IMailClient
    {
        void Close();

        /// <summary>
        /// Every member except Close and RefreshMailInfos returns an async action, so callers await
        /// each one before relying on its effect.
        /// </summary>
        global::Windows.Foundation.IAsyncAction ExpungeAsync();

        /// <summary>
        /// IAsyncOperation&lt;int&gt; delivers the count as the result of the completed operation,
        /// read when it is awaited.
        /// </summary>
        global::Windows.Foundation.IAsyncOperation<int> GetMailCountAsync();

        global::Windows.Foundation.IAsyncAction LogoutAsync();

        global::Windows.Foundation.IAsyncAction NOOPAsync();

        global::Windows.Foundation.IAsyncAction QuitAsync();

        global::Windows.Foundation.IAsyncAction ReConnectAsync();

        global::Windows.Foundation.IAsyncAction RefreshFoldersAsync();

        void RefreshMailInfos();

        global::Windows.Foundation.IAsyncAction ResetAsync();
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(1441510276U, 38628, 22713, 125, 218, 105, 30, 50, 93, 188, 20)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.GetMailInfosParamType))]
    internal interface IGetMailInfosParamType
    {
        /// <summary>
        /// Reset is the only member of this contract.
        /// </summary>
        void Reset();
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(1399568910U, 31714, 22448, 88, 92, 46, 87, 227, 57, 133, 17)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.MailServer))]
    internal interface IMailServer
    {
        string ToConversationString();
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(511147610U, 13641, 23662, 104, 163, 59, 161, 177, 248, 214, 95)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.MimePart))]
    internal interface IMimePart
    {
        /// <summary>
        /// GetText takes the raw message bytes as a read-only array plus the line-break string to
        /// use, and returns text.
        /// </summary>
        string GetText([global::System.Runtime.InteropServices.InAttribute()] [global::System.Runtime.InteropServices.WindowsRuntime.ReadOnlyArrayAttribute()] byte[] mailContent, [global::System.Runtime.InteropServices.InAttribute()] string lineBreak);
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(3428178997U, 12661, 21853, 111, 188, 122, 97, 212, 211, 131, 183)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.UIDLItem))]
    internal interface IUIDLItem
    {
        /// <summary>
        /// ToString is declared on the exclusive interface, so it is part of the item's ABI
        /// contract.
        /// </summary>
        string ToString();
    }

    [global::Windows.Foundation.Metadata.GuidAttribute(1144164635U, 39682, 21711, 86, 30, 124, 236, 86, 78, 79, 149)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::IxneVexMail.UIDLManager))]
    internal interface IUIDLManager
    {
        void Clear();
        global::Windows.Foundation.IAsyncAction LoadAsync([global::System.Runtime.InteropServices.InAttribute()] string fileName);

        /// <summary>
        /// UpdateAync returns an async action. The spelling of the name is part of the ABI and must
        /// match the component.
        /// </summary>
        global::Windows.Foundation.IAsyncAction UpdateAync();
    }

    /// <summary>
    /// SimpleJsonParser provides easy methods to parse OAuth Json response message (RFC 4627)
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.StaticAttribute(typeof(global::IxneVexMail.ISimpleJsonParserStatic), 84017159U)]
    public sealed class SimpleJsonParser : global::IxneVexMail.JsonParserBase, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// The default constructor comes from the parameterless Activatable attribute. The static
        /// members are reached through the ISimpleJsonParserStatic factory that the Static
        /// attribute names.
        /// </summary>
        public extern SimpleJsonParser();
        /// <summary>
        /// Static extern members involve no instance state. Each call passes its raw input and key
        /// strings across the ABI.
        /// </summary>
        public static extern string DecodeJwtPayload([global::System.Runtime.InteropServices.InAttribute()] string input);
        public static extern bool GetJsonBool([global::System.Runtime.InteropServices.InAttribute()] string rawJson, [global::System.Runtime.InteropServices.InAttribute()] string key);
        public static extern int GetJsonInt([global::System.Runtime.InteropServices.InAttribute()] string rawJson, [global::System.Runtime.InteropServices.InAttribute()] string key);
        public static extern string GetJsonString([global::System.Runtime.InteropServices.InAttribute()] string rawJson, [global::System.Runtime.InteropServices.InAttribute()] string key);
        /// <summary>
        /// GetJsonValue takes its source as a parameter named s, while the typed getters above take
        /// rawJson. All of them pair the input with a key.
        /// </summary>
        public static extern string GetJsonValue([global::System.Runtime.InteropServices.InAttribute()] string s, [global::System.Runtime.InteropServices.InAttribute()] string key);
        /// <summary>
        /// A returned array crosses the ABI as a received array, so the caller gets a string[] that
        /// it holds after the call.
        /// </summary>
        public static extern string[] ParseArray([global::System.Runtime.InteropServices.InAttribute()] string s);
        extern string global::Windows.Foundation.IStringable.ToString();
    }

    /// <summary>
    /// IxneVexMail.UIDLItem is the class of unique identifier list (UIDL) item. UIDL is a text string consisting of 1 to 70 characters 
    /// in the range 0x21 to 0x7E. It is used to uniquely identify a message on a POP3 server. (RFC 1939)
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(typeof(global::IxneVexMail.IUIDLItemFactory), 84017159U)]
    public sealed class UIDLItem : global::IxneVexMail.IUIDLItem, global::Windows.Foundation.IStringable
    {
        public extern UIDLItem();
        /// <summary>
        /// This constructor is exposed through the IUIDLItemFactory activation factory, which the
        /// second Activatable attribute names. The parameterless form uses default activation.
        /// </summary>
        public extern UIDLItem([global::System.Runtime.InteropServices.InAttribute()] string serverIdentifier, [global::System.Runtime.InteropServices.InAttribute()] string uidl, [global::System.Runtime.InteropServices.InAttribute()] string localFile, [global::System.Runtime.InteropServices.InAttribute()] global::Windows.Foundation.DateTime downloadTime, [global::System.Runtime.InteropServices.InAttribute()] int flags);
        /// <summary>
        /// The sealed override replaces the object's ToString for C# callers, and the explicit
        /// IStringable member serves callers that hold the interface.
        /// </summary>
        public sealed override extern string ToString();
        extern string global::Windows.Foundation.IStringable.ToString();
    }

    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(84017159U)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(84017159U)]
    public sealed class UIDLManager : global::IxneVexMail.IUIDLManager, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// Only default activation is declared, so a UIDLManager starts empty of arguments. State
        /// is supplied through LoadAsync after construction.
        /// </summary>
        public extern UIDLManager();
        public extern void Clear();
        /// <summary>
        /// LoadAsync and UpdateAync are async actions that should be awaited in turn. Clear is
        /// synchronous.
        /// </summary>
        public extern global::Windows.Foundation.IAsyncAction LoadAsync([global::System.Runtime.InteropServices.InAttribute()] string fileName);
        public extern global::Windows.Foundation.IAsyncAction UpdateAync();
        extern string global::Windows.Foundation.IStringable.ToString();
    }
}
