/*
 * Declares the address interface exclusive to MailAddress; its new ToString hides Object.ToString
 * in the contract, beside two other methods that return strings.
 */
namespace IxneVexMail
{
    
    [Windows.Foundation.Metadata.Version(83886082)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(MailAddress))]
    [Windows.Foundation.Metadata.Guid(1908705476, 53942, 21904, 122, 134, 103, 239, 164, 134, 91, 82)]
    internal interface IMailAddress
    {
        string GetAddressDomain();
        string ToRcptToString();
        new string ToString();
    };
}
