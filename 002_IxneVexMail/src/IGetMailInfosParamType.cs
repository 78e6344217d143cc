/*
 * Declares the interface, exclusive to GetMailInfosParamType, with a single parameterless Reset
 * method.
 */
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(GetMailInfosParamType))]
    [Windows.Foundation.Metadata.Guid(1441510276, 38628, 22713, 125, 218, 105, 30, 50, 93, 188, 20)]
    internal interface IGetMailInfosParamType
    {
        void Reset();
    };
}
