/*
 * Reads base64-encoded subject and body templates from a language XML file, and fills a mail
 * template's placeholders with sender, recipients and subject.
 */
namespace MWP_API
{
    using System;
    using System.Text;
    using System.Xml;

    public class MWPemails : ApiBase
    {
        public MWPemails()
        {
        }

        public void GetTellFriend(string FileName, ref string Subject, ref string Message)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(FileName);
            string xmlPath = "Language/TellAFriend/Message";
            GetMessageParts(doc, xmlPath, ref Subject, ref Message);
        }

        /// <summary>
        /// Both templates are decoded with FromBase64String. The node is returned so that callers
        /// can read other children under the same path. A missing path or missing Template child
        /// throws NullReferenceException.
        /// </summary>
        public XmlNode GetMessageParts(XmlDocument doc, string XmlPath, ref string Subject, ref string Message)
        {
            XmlNode node = doc.SelectSingleNode(XmlPath);
            Subject = FromBase64String(node.SelectSingleNode("Subject/Template").InnerText);
            Message = FromBase64String(node.SelectSingleNode("Body/Template").InnerText);
            return node;
        }

        public string BuildMessageForSendMailList(string From, string To, string Subject, string cc, string bcc, string MessageTemplate)
        {
            try
            {
                // Checks run in this order, and the first empty field wins. A null value is not
                // equal to "" and passes these checks.
                if (From == "")
                {
                    throw new Exception("Empty From field");
                }
                if (To == "")
                {
                    throw new Exception("Empty To field");
                }
                if (Subject == "")
                {
                    throw new Exception("Empty Subject field");
                }
                if (MessageTemplate == "")
                {
                    throw new Exception("Empty Body");
                }
                MessageTemplate = MessageTemplate.Replace("[FROM]", From);
                MessageTemplate = MessageTemplate.Replace("[TO]", To);
                // An empty cc or bcc leaves the [CC] or [BCC] placeholder in the text unchanged.
                if (cc != "")
                {
                    MessageTemplate = MessageTemplate.Replace("[CC]", cc);
                }
                if (bcc != "")
                {
                    MessageTemplate = MessageTemplate.Replace("[BCC]", bcc);
                }
                MessageTemplate = MessageTemplate.Replace("[SUBJECT]", Subject);
                // The UTF-8 round trip gives back the same text, except that unpaired surrogate
                // characters come back as U+FFFD.
                byte[] bytes = Encoding.UTF8.GetBytes(MessageTemplate);
                return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                API_Logger(ex.Source.ToString(), eLogLevel.error, ex.Message);
                // Callers receive a plain Exception carrying only the message. The original
                // exception type and stack are not passed on.
                throw new Exception(ex.Message);
            }
        }
    }
}
