/*
 * Declares the MIME part contract and its runtime class. The class has a default activatable
 * constructor and one method that turns a byte array plus a charset name into a string.
 */
using System.Runtime.InteropServices.WindowsRuntime;
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(MimePart))]
    [Windows.Foundation.Metadata.Guid(511147610, 13641, 23662, 104, 163, 59, 161, 177, 248, 214, 95)]
    internal interface IMimePart
    {
        /// <summary>
        /// ReadOnlyArray comes from the using directive above and marks data as input only; charset
        /// is passed as a plain string, so the implementation decides which names it accepts.
        /// </summary>
        string GetText([global::System.Runtime.InteropServices.In] [ReadOnlyArray()] byte[] data, [global::System.Runtime.InteropServices.In] string charset);
    };

    [global::Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Activatable(83886082)]
    [global::Windows.Foundation.Metadata.Version(83886082)]
    public sealed class MimePart : IMimePart, Windows.Foundation.IStringable
    {
        public extern MimePart();

        public extern string GetText([global::System.Runtime.InteropServices.In] [ReadOnlyArray()] byte[] data, [global::System.Runtime.InteropServices.In] string charset);
        extern string Windows.Foundation.IStringable.ToString();
    }
}
