/*
 * Holds the default command timeout of 10000 ms, which callers multiply for long transfers.
 */
namespace MWP_API
{
    class Settings
    {
        public const int DefaultCommandSendTout_mS = 10000;

        public Settings()
        {
        }
    }
}
