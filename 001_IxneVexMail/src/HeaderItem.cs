using System;

namespace IxneVexMail
{
    /// <summary>
    /// One header line of a mail or a MIME part: the item of HeaderCollection (other parts name it
    /// MailHeader, HeaderField). Written from its callers: the key, the raw value, and SubValue
    /// for a parameter of the value (null gives the main value, e.g. "text/plain").
    /// </summary>
    public sealed class HeaderItem
    {
        private string m_key = "";
        private string m_value = "";

        public HeaderItem(string line)
        {
            line = line ?? "";
            int colon = line.IndexOf(':');
            if (colon == -1)
            {
                m_key = line.Trim();
                return;
            }
            m_key = line.Substring(0, colon).Trim();
            m_value = line.Substring(colon + 1).Trim(' ', '\t', '\r', '\n');
        }

        public HeaderItem(string key, string value)
        {
            m_key = key ?? "";
            m_value = value ?? "";
        }

        public string HeaderKey
        {
            get { return m_key; }
            set { m_key = value ?? ""; }
        }

        public string HeaderValue
        {
            get { return m_value; }
            set { m_value = value ?? ""; }
        }

        public string SubValue(string key)
        {
            string value = "";
            if (key == null || key.Length == 0)
                LicenseChecker.GetMainValue((ByteCursor)m_value, ref value);
            else
                LicenseChecker.GetSubHead((ByteCursor)m_value, key, ref value);
            return value;
        }

        public HeaderItem Copy()
        {
            return new HeaderItem(m_key, m_value);
        }

        public override string ToString()
        {
            return m_key + ": " + m_value;
        }
    }
}
