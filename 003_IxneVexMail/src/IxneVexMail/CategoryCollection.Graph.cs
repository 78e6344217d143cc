// New file (helper http, for the owner of CategoryCollection to take over): the PATCH body with which
// the MS Graph engine (zwjmhpxd.cs SetMailCategories) replaces a message's categories.
using System.Text;

namespace IxneVexMail
{
    public sealed partial class CategoryCollection
    {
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
