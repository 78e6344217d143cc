/*
 * Holds the state of one asynchronous HTTP exchange: the request and its body, the request and
 * response streams, the received bytes and a wait handle for completion. Bytes collect in Buffer,
 * and BytesReceived counts its valid prefix, which is what Text and Data read.
 */
using System;

using System.IO;
using System.Net;
using System.Threading;

namespace IxneVexMail
{
    // This is the basic state object we use for reading operation.
    internal class AsyncRequestState
    {
        public HttpWebResponse Response;
       
        public HttpWebRequest Request;
        public byte[] RequestBody;

        public Stream RequestStream;

        public Stream ResponseStream;

        // max length of per read
        public const int BufferSize = 8192;
        
        public int BytesReceived;
        protected internal Exception Error;
        public MailClient2 Sender;
       
        public int Attempts;

        public int Stage;

        public MailFolder Mail;

        public bool Completed;

        public bool Cancelled;

        /// <summary>
        /// Starts unsignaled. DoneHandle hands it out only as a WaitHandle, so callers can wait on
        /// it but cannot Set or Reset it.
        /// </summary>
        protected internal System.Threading.ManualResetEvent DoneEvent =
            new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Starts empty. Only the first BytesReceived bytes are data, so Buffer can be longer than
        /// what was read.
        /// </summary>
        public byte[] Buffer = new byte[0];

        public int BufferCapacity = 16384;
        
        public AsyncRequestState(MailClient2 sender, HttpWebRequest request, 
            byte[] requestBody)
        {         
            this.Request = request;
            this.RequestBody = requestBody;
            this.Sender = sender;
        }

        public WaitHandle DoneHandle
        {
            get
            {
                return DoneEvent;
            }
        }
         
        public string Text
        {
            get
            {
                // A null Buffer gives an empty string. Otherwise only the received prefix is
                // decoded as UTF-8.
                if (this.Buffer != null)
                    return System.Text.Encoding.UTF8.GetString(this.Buffer, 0, this.BytesReceived);
                
                return "";
            }
        }

        public byte[] Data
        {
            get
            {
                // Each call returns a new array; for example, 10 received bytes give a 10-byte
                // copy. BlockCopy throws if BytesReceived is larger than Buffer or Buffer is null.
                byte[] datas = new byte[this.BytesReceived];

                System.Buffer.BlockCopy(this.Buffer, 0, datas, 0, this.BytesReceived);

                return datas;

            }
        }

    }

} // end namespace IxneVexMail
