/*
 * Declares the UIDL manager contract and its runtime class, which is created with a default
 * constructor. LoadAsync reads from a file name and UpdateAync runs as an awaitable action, while
 * Clear is synchronous.
 */
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(UIDLManager))]
    [Windows.Foundation.Metadata.Guid(1144164635, 39682, 21711, 86, 30, 124, 236, 86, 78, 79, 149)]
    internal interface IUIDLManager
    {
        void Clear();
        /// <summary>
        /// Both asynchronous members return IAsyncAction with no result, so the caller sees success
        /// only as completion without an exception.
        /// </summary>
        Windows.Foundation.IAsyncAction LoadAsync([global::System.Runtime.InteropServices.In] string fileName);
        Windows.Foundation.IAsyncAction UpdateAync();
    };

    [global::Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Activatable(83886082)]
    [global::Windows.Foundation.Metadata.Version(83886082)]
    public sealed class UIDLManager : IUIDLManager, Windows.Foundation.IStringable
    {
        public extern UIDLManager();

        public extern void Clear();

        public extern Windows.Foundation.IAsyncAction LoadAsync([global::System.Runtime.InteropServices.In] string fileName);

        public extern Windows.Foundation.IAsyncAction UpdateAync();
        extern string Windows.Foundation.IStringable.ToString();
    }
}
