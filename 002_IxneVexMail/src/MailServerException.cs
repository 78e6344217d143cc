/*
 * An exception that carries a mail server's raw response text, a message, and an optional hint,
 * reason and server settings, all of which can be changed after it is built.
 */
using System;

namespace IxneVexMail
{
    /// <summary>
    /// The exception that is thrown when the mail service reports an error.
    /// </summary>
    public sealed class MailServerException : System.Exception
    {
        private MailServer m_Server;
        private string m_strResponse = "";
        private string m_strMsg = "";
        private string m_strHint = "";
        private string m_strReason = "";
        /// <summary>
        /// Calls the base constructor without arguments, so Exception's own message and inner
        /// exception stay unset. The Message override supplies the text instead.
        /// </summary>
        public MailServerException(string strResponse, string strMsg)
        {
            m_strResponse = strResponse;
            m_strMsg = strMsg;
        }

        /// <summary>
        /// 'new' hides Exception.Source rather than overriding it, so code that holds a plain
        /// System.Exception reference reads the base Source, not the server response.
        /// </summary>
        public new string Source
        {
            get
            {
                return m_strResponse;
            }
            set
            {
                m_strResponse = value;
            }
        }
        public override string Message
        {
            get
            {
                return m_strMsg;
            }
        }

        /// <summary>
        /// Shares m_strMsg with Message, so assigning ErrorMessage also changes what Message
        /// returns.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return m_strMsg;
            }
            set
            {
                m_strMsg = value;
            }
        }

        public string Hint
        {
            get
            {
                return m_strHint;
            }
            set
            {
                m_strHint = value;
            }
        }

        public MailServer Server
        {
            get
            {
                return m_Server;
            }
            set
            {
                m_Server = value;
            }
        }

        public string Reason
        {
            get
            {
                return m_strReason;
            }
            set
            {
                m_strReason = value;
            }
        }
    }

} // end namespace IxneVexMail
