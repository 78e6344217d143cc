/*
 * Event arguments with two settable integers, DataTransfer and Total, and a MailInfo reference,
 * with no checks on their values or how they relate.
 */
namespace IxneVexMail
{
    public sealed class TransferProgress : System.EventArgs
    {
        int dataTransfer;
        public int DataTransfer
        {
            get { return dataTransfer; }
            set { dataTransfer = value; }
        }

        int total;
        public int Total
        {
            get { return total; }
            set { total = value; }
        }

        MailInfo info;
        public MailInfo Info
        {
            get { return info; }
            set { info = value; }
        }

        public TransferProgress() { }
    }
}
