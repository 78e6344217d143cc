/*
 * Declares the interface, exclusive to AttachmentCollection, whose one member removes entries by a
 * name string.
 */
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(AttachmentCollection))]
    [Windows.Foundation.Metadata.Guid(839433888, 55154, 23409, 122, 142, 50, 62, 89, 10, 60, 117)]
    internal interface IAttachmentCollection
    {
        void RemoveByName([global::System.Runtime.InteropServices.In] string name);
    };
}
