/*
 * Declares the Windows Runtime interfaces for a header collection and a single header item.
 * ExclusiveTo binds each interface to one runtime class, and its Guid attribute fixes the
 * interface identity that callers query across the ABI.
 */
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(HeaderCollection))]
    [Windows.Foundation.Metadata.Guid(2150499365, 32027, 24235, 74, 17, 117, 210, 53, 121, 173, 248)]
    internal interface IHeaderCollection
    {
        /// <summary>
        /// Overload gives each same-named method its own ABI name, so callers in languages without
        /// overloading see Add1 and Add2 rather than two methods named Add.
        /// </summary>
        [Windows.Foundation.Metadata.Overload("Add1")]
        void Add([global::System.Runtime.InteropServices.In] string keyvalue);
        [Windows.Foundation.Metadata.Overload("Add2")]
        void Add([global::System.Runtime.InteropServices.In] string headerKey, [global::System.Runtime.InteropServices.In] string headerValue);
        string GetValueOfKey([global::System.Runtime.InteropServices.In] string headerKey);
        void RemoveKey([global::System.Runtime.InteropServices.In] string headerKey);
        [Windows.Foundation.Metadata.Overload("ReplaceHeader2")]
        void ReplaceHeader([global::System.Runtime.InteropServices.In] string keyvalue);
        [Windows.Foundation.Metadata.Overload("ReplaceHeader3")]
        void ReplaceHeader([global::System.Runtime.InteropServices.In] string headerKey, [global::System.Runtime.InteropServices.In] string headerValue);
        int SearchKey([global::System.Runtime.InteropServices.In] string headerKey);
        /// <summary>
        /// ToString1 and ToString2 separate the parameterless form from the one taking startIndex
        /// and endIndex; the contract types both indexes as plain ints and states no range for
        /// them.
        /// </summary>
        [Windows.Foundation.Metadata.Overload("ToString1")]
        string ToString();
        [Windows.Foundation.Metadata.Overload("ToString2")]
        string ToString([global::System.Runtime.InteropServices.In] int startIndex, [global::System.Runtime.InteropServices.In] int endIndex);
    };

    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(HeaderItem))]
    [Windows.Foundation.Metadata.Guid(452132436, 32017, 22231, 105, 205, 35, 128, 113, 186, 187, 206)]
    internal interface IHeaderItem
    {
        string SubValue([global::System.Runtime.InteropServices.In] string subKey);
        new string ToString();
    };
}
