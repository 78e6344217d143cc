// New file (written for the one IxneVexMail build): the category list of an email message, which
// no first-commit file defines. Written from its callers: the EWS, MS Graph and IMAP4 engines fill it
// with Add/Clear and read it with Count and the indexer; the EWS UpdateItem request (Soap.cs) writes
// it with ToEWSCategoryXml.
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;

namespace IxneVexMail
{
    public sealed partial class CategoryCollection
    {
        private List<string> m_Categories = new List<string>();

        public CategoryCollection()
        {
        }

        public int Count
        {
            get
            {
                return m_Categories.Count;
            }
        }

        public string this[int index]
        {
            get
            {
                return m_Categories[index];
            }
        }

        public void Add(string category)
        {
            m_Categories.Add(category);
        }

        public void Clear()
        {
            m_Categories.Clear();
        }

        // The item:Categories value of an EWS SetItemField: <t:Categories><t:String>..</t:String></t:Categories>.
        public string ToEWSCategoryXml()
        {
            StringBuilder xml = new StringBuilder("<t:Categories>");
            for (int i = 0; i < m_Categories.Count; i++)
            {
                xml.Append(String.Format("<t:String>{0}</t:String>", SecurityElement.Escape(m_Categories[i])));
            }
            xml.Append("</t:Categories>");
            return xml.ToString();
        }
    }
}
