// New file: the PATCH body with which
// the MS Graph engine (MsGraphProtocol.Flags.cs SetMailCategories) replaces a message's categories, and the
// enumeration of the names that the Gmail request builder (GmailRequestBody.BuildCategoryChange) walks.
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace IxneVexMail
{
    public sealed partial class CategoryCollection : IEnumerable<string>
    {
        public IEnumerator<string> GetEnumerator()
        {
            return m_Categories.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_Categories.GetEnumerator();
        }

        internal string ToGraphJson()
        {
            StringBuilder sb = new StringBuilder("{\"categories\": [");
            for (int i = 0; i < Count; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                sb.Append('"').Append(this[i].Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
            }
            return sb.Append("]}").ToString();
        }
    }
}
