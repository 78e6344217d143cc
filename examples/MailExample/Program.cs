// Example of the IxneVexMail library as a caller uses it: connect to a mail server, list the mailbox and
// print each mail's sender, subject and attachment names.
//   MailExample <server> <port> <pop3|imap4> <plain|ssl|starttls|auto> <user> <password>
using System;
using System.Threading.Tasks;
using IxneVexMail;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 6)
        {
            Console.Error.WriteLine("usage: MailExample <server> <port> <pop3|imap4> <plain|ssl|starttls|auto> <user> <password>");
            return 2;
        }

        ServerProtocol protocol = (ServerProtocol)Enum.Parse(typeof(ServerProtocol), args[2], true);
        ConnectionSecurity security = (ConnectionSecurity)Enum.Parse(typeof(ConnectionSecurity), args[3], true);

        // No licence key: downloaded mails carry the library's trial notice in their subject.
        MailClient client = new MailClient("TryIt");
        try
        {
            await client.LoginAsync(protocol, args[0], int.Parse(args[1]), security, args[4], args[5]);
            MailInfo[] infos = await client.GetMailInfosAsync();
            Console.WriteLine("{0} mail(s)", infos.Length);
            foreach (MailInfo info in infos)
            {
                Mail mail = await client.GetMailAsync(info);
                Console.WriteLine("#{0} From: {1}", info.Index, mail.From.ToString());
                Console.WriteLine("   Subject: {0}", mail.Subject);
                foreach (Attachment attachment in mail.Attachments)
                    Console.WriteLine("   Attachment: {0}", attachment.Name);
            }
            await client.CloseAsync();
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("error: " + ex.Message);
            return 1;
        }
    }
}
