using System;
using System.Net.Sockets;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// The main class of IxneVexMail library. MailClient class provides all
    /// methods for email downloading, deletion, and email sending.
    /// </summary>
    public sealed partial class MailClient
    {
        #region DELEGATE

        /// <summary>
        /// Represents the method that will retrieve data between IxneVexMail and email server
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data">byte data</param>
        /// <param name="dataStream">indicate the data is email data</param>
        /// <param name="cancel">true if cancel all, otherwise false</param>
        public delegate void OnReceiveResponseEventHandler(object sender, byte[] data, bool dataStream, ref bool cancel);

        /// <summary>
        /// Represents a method that will receive raw data
        /// after finish reading raw email stream from email server.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="info">mail header of received email</param>
        /// <param name="received">bytes received</param>
        /// <param name="total">bytes total</param>
        /// <param name="cancel">set to true to cancel all</param>
        public delegate void OnReceivingDataStreamEventHandler(object sender, MailInfo info, int received, int total, ref bool cancel);

        /// <summary>
        /// Represents the method that will retrieve data to be sent to email server.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data">byte data to be sent</param>
        /// <param name="dataStream">indicate the data is email data</param>
        /// <param name="cancel">true if cancel all, otherwise false</param>
        public delegate void OnSendCommandEventHandler(object sender, byte[] data, bool dataStream, ref bool cancel);

        /// <summary>
        /// Represents the method that will notify the status of email stream sent to email server.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="sent">the bytes size of email content sent to email server.</param>
        /// <param name="total">the bytes size of email content to send</param>
        /// <param name="cancel">true if cancel all, otherwise false</param>
        public delegate void OnSendingDataStreamEventHandler(object sender, int sent, int total, ref bool cancel);

        /// <summary>
        /// Represents the method that will notify the log stream.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="content">log content</param>
        public delegate void OnWriteLogEventHandler(object sender, string content);

        /// <summary>
        /// Represent the method that will indicate a connection has been established.
        /// If you want, you can cancel the connection by setting the cancel argument to true;
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cancel">true if cancel all, otherwise false</param>
        public delegate void OnConnectedEventHandler(object sender, ref bool cancel);

        ///Represents the method that will indicate a user has signed in to the email server successfully.
        /// <summary>
        /// If you want, you can cancel the connection by setting the cancel argument to true;
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cancel">true if cancel all, otherwise false</param>
        public delegate void OnAuthorizedEventHandler(object sender, ref bool cancel);

        /// <summary>
        /// Represents the method that will be called before the process try to StartTLS
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cancel"></param>
        public delegate void OnSecuringEventHandler(object sender, ref bool cancel);

        /// <summary>
        /// Represents the method that will be called after the process see QUIT command. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cancel"></param>
        public delegate void OnQuitEventHandler(object sender, ref bool cancel);

        /// <summary>
        /// Represents the method that will notify the client is idle.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="cancel">true if cancel all, otherwise false</param>
        public delegate void OnIdleEventHandler(object sender, ref bool cancel);

        #endregion DELEGATE

        /// <summary>
        /// Runs the operation for the given email on the underlying client.
        /// </summary>
        /// <param name="info">mail information</param>
        private async Task ProcessMailAsync(MailInfo info)
        {
            // Awaiting here, rather than returning the task directly, keeps this method on the
            // call stack of any exception thrown by zsbtmsap.zssihxlk. The exception reaches the
            // caller of ProcessMailAsync unchanged, because nothing here catches it. A null info
            // is passed through without a check, so whatever zsbtmsap.zssihxlk does with null is
            // what the caller gets.
            await zsbtmsap.zssihxlk(info);
        }

        /// <summary>
        /// Select Imap4 Folder
        /// </summary>
        /// <param name="folder">Imap4 folder</param>
        private async Task SelectFolderAsync(Imap4Folder folder)
        {
            // This overload passes the Imap4Folder object itself, while the overload below passes
            // only a name. Keep the two delegating to their separate calls rather than routing one
            // through the other. Nothing shown here converts a folder into its name. Any failure
            // from zsbtmsap.zssihxmf propagates to the caller, and no retry or fallback happens
            // here.
            await zsbtmsap.zssihxmf(folder);
        }

        /// <summary>
        /// Select Imap4 Folder
        /// </summary>
        /// <param name="folderName">folder name</param>
        /// <returns>The selected result</returns>
        private async Task<string> SelectFolderAsync(string folderName)
        {
            // The string from zsbtmsap.zssihxmh is returned unchanged, so a null or empty result
            // reaches the caller exactly as produced. folderName is not checked or trimmed before
            // the call.
            return await zsbtmsap.zssihxmh(folderName);
        }

    }
}
