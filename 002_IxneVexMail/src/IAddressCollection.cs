/*
 * Declares the interface that only AddressCollection implements: Add takes all addresses in one
 * string, and ToString has a whole-collection form and a ranged form, told apart by their Overload
 * names.
 */
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(AddressCollection))]
    [Windows.Foundation.Metadata.Guid(4156444563, 44192, 20628, 84, 67, 50, 115, 114, 145, 17, 107)]
    internal interface IAddressCollection
    {
        void Add([global::System.Runtime.InteropServices.In] string addresses);
        [Windows.Foundation.Metadata.Overload("ToString1")]
        string ToString();
        [Windows.Foundation.Metadata.Overload("ToString2")]
        string ToString([global::System.Runtime.InteropServices.In] int startIndex, [global::System.Runtime.InteropServices.In] int endIndex);
    };
}
