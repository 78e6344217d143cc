/*
 * Declares the mail interface exclusive to Mail. Loading and saving by file name run
 * asynchronously through IAsyncAction, while loading from memory, clearing and updating run
 * synchronously.
 */
namespace IxneVexMail
{
    
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(Mail))]
    [Windows.Foundation.Metadata.Guid(4249730120, 35798, 23144, 90, 128, 206, 49, 88, 136, 63, 70)]
    internal interface IMail
    {
        void Clear();
        void DecodeTNEF();
        string GuessOriginalHtml([global::System.Runtime.InteropServices.In] bool Original);
        string GuessOriginalText([global::System.Runtime.InteropServices.In] bool Original);
        Windows.Foundation.IAsyncAction LoadAsync([global::System.Runtime.InteropServices.In] string fileName);
        Windows.Foundation.IAsyncAction LoadHeaderAsync([global::System.Runtime.InteropServices.In] string fileName);
        /// <summary>
        /// ReadOnlyArray marks data as an input-only array in the Windows Runtime array-passing
        /// pattern, so the array flows only from caller to callee.
        /// </summary>
        void Load([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.WindowsRuntime.ReadOnlyArrayAttribute()] byte[] data);
        Windows.Foundation.IAsyncAction SaveAsAsync([global::System.Runtime.InteropServices.In] string fileName, [global::System.Runtime.InteropServices.In] bool overwrite);
        void Update();
        void UpdateHeader();
    };
}
