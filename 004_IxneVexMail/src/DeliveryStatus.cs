/*
 * EventArgs subclass holding one readable and writable status string, with no checks.
 */
namespace IxneVexMail
{
    public sealed class DeliveryStatus : System.EventArgs
    {
        public DeliveryStatus() { }

        string status;
        public string Status
        {
            get { return status; }
            set { status = value; }
        }
    }
}
