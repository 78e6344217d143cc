/*
 * Declares an empty internal class that has no members and no behavior.
 */
namespace IxneVexMail
{
    class OAuthResponseParser
    {
    }
}
