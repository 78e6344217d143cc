/*
 * Parses, holds and formats a display name and address pair. Both constructors pass their values
 * through the Name and Address setters, which reject null and trim quotes, angle brackets and
 * whitespace from the ends. The formatting methods then put the stored address in angle brackets,
 * either for a header or for an SMTP RCPT TO line.
 */
using System;

namespace IxneVexMail
{
    public sealed class MailAddress
    {
        /// <summary>
        /// Name trimming also strips single and double quotes, but address trimming does not, so an
        /// address's outer quotes survive.
        /// </summary>
        private static char[] nameTrimChars = new char[] { '<', '>', '\'', '"', ' ', '\t', '\r', '\n' };
        private static char[] addressTrimChars = new char[] { '<', '>', ' ', '\t', '\r', '\n' };

        public MailAddress(string name, string address)
        {
            this.displayName = "";
            this.address = "";
            // Additional starts empty because ToRcptToString reads its Length and neither
            // constructor sets it.
            this.additional = "";

            this.Name = name;
            this.Address = address;
        }

        public object InnerTag
        {
            get;
            set;
        }

        public MailAddress(string s)
        {
            this.displayName = "";
            this.address = "";
            this.additional = "";

            string no = "";
            string name = "";

            int npos = s.LastIndexOf("<");

            if (npos == -1)
            {
                no = s;

                // Without '<' the whole string becomes the address, and if it also lacks '@' it
                // becomes the name too, so Joe yields Name Joe and Address Joe.
                if (no.IndexOf('@') == -1)
                {
                    name = no; // it's an unknown name
                    name = name.Trim("\\\"".ToCharArray());
                }
            }
            else
            {
                no = s.Substring(npos + 1);
                name = s.Substring(0, npos);

                // Backslashes and quotes are trimmed here only when the name starts with a
                // backslash then a quote; otherwise the Name setter still removes the quotes.
                if (String.Compare(name, 0, "\\\"", 0, "\\\"".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Strip '"' sign
                    name = name.Trim("\\\"".ToCharArray());
                }
            }

            this.Name = name;
            this.Address = no;
        }

        public static MailAddress FromString(string s)
        {
            return new MailAddress(s);
        }

        public string GetAddressDomain()
        {
            string domain = "";

            // The last '@' decides, so a@b@c gives c, and no '@' gives an empty string.
            int npos = address.LastIndexOf("@");
            if (npos != -1)
            {
                domain = address.Substring(npos + 1);
            }

            return domain;
        }

        private string additional;

        public string Additional
        {
            get { return additional; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Name");
                }

                additional = value.Trim();
            }
        }


        private string displayName;
        public string Name
        {
            get { return displayName; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Name");
                }

                displayName = value.Trim(nameTrimChars);
            }
        }

        private string address;
        public string Address
        {
            get { return address; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Address");
                }

                address = value.Trim(addressTrimChars);
            }
        }

        public MailAddress Copy()
        {
            // Building through the constructor reapplies the trimming setters; InnerTag is
            // assigned by reference, so both objects share one tag.
            MailAddress addr = new MailAddress(this.displayName, this.address);

            addr.Additional = this.Additional;
            addr.InnerTag = this.InnerTag;

            return addr;
        }

        public string ToRcptToString()
        {
            if (additional.Length == 0)
            {
                return string.Format("RCPT TO:<{0}>\r\n", this.address);
            }
            else
            {
                return string.Format("RCPT TO:<{0}> {1}\r\n", this.address, this.additional);
            }
        }


        public static string Decode(string s)
        {
            string encode = "";
            string name = "";

            // The encode and name outputs are discarded, and only the returned string is passed
            // back.
            return LicenseChecker.DecodeHeader(s, "", ref encode, ref name);
        }

        public override string ToString()
        {
            if (this.displayName.Length != 0)
            {
                return string.Format("\"{0}\" <{1}>", this.displayName, this.address);
            }
            else
            {
                return string.Format("<{0}>", this.address);
            }
        }

        public string ToEncodedString(TransferEncoding encodingMethod, string charset)
        {
            if (this.displayName.Length != 0)
            {
                // Only the display name goes through EscapeStringForRFC2047 with the charset and
                // encoding, and the address is written unchanged.
                return string.Format("\"{0}\" <{1}>", LicenseChecker.EscapeStringForRFC2047(this.displayName, charset, encodingMethod), this.address);
            }
            else
            {
                return string.Format("<{0}>", this.address);
            }
        }
    }
}
