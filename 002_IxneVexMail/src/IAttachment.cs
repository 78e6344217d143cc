/*
 * Declares the attachment interface: SaveAsAsync returns an IAsyncAction for callers to await and
 * passes bOverwrite through, and ToBase64EncodedContent returns the content as a string.
 */
using System;
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(Attachment))]
    [Windows.Foundation.Metadata.Guid(1125836073, 25419, 21364, 124, 228, 153, 35, 236, 208, 197, 166)]
    internal interface IAttachment
    {
        Windows.Foundation.IAsyncAction SaveAsAsync([global::System.Runtime.InteropServices.In] string fileName, [global::System.Runtime.InteropServices.In] bool bOverwrite);
        string ToBase64EncodedContent();
    };
}
