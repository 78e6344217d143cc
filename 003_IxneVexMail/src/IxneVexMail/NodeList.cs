/*
 * Keeps an ordered list of zwjmhpyj nodes in an ArrayList and looks them up by position, by name
 * or by tag. Name matching ignores case, and tag matching takes the first node whose zrkdqtuf
 * equals the tag. GetBytes and GetNumber also look inside a node: when its zrkdqtug is nonzero,
 * they ask its zrkdqttz for a child with that tag. The GetText overloads check only the top-level
 * nodes.
 */
using System;
using System.Collections;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace IxneVexMail
{
    class NodeList
    {
        // Methods
        public void Add(zwjmhpyj node)
        {
            items.Add(node);
        }


        public void Insert(int index, zwjmhpyj node)
        {
            items.Insert(index, node);
        }


        public void Clear()
        {
            items.Clear();
        }


        // Properties
        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        [System.Runtime.CompilerServices.IndexerName("Item")]
        public zwjmhpyj this[int index]
        {
            get
            {
                // Add and Insert accept only zwjmhpyj, so this cast finds the expected type.
                return items[index] as zwjmhpyj;
            }
        }


        public NodeList Clone()
        {
            // The copy holds the same node objects, so changing a node through either list affects
            // both.
            NodeList copy = new NodeList();
            for (int i = 0; i < Count; i++)
            {
                copy.Add(this[i]);
            }
            return copy;
        }


        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }


        public zwjmhpyj FindByName(string name)
        {
            for (int i = 0; i < Count; i++)
            {
                // The third argument makes the comparison case-insensitive, so "Name" and "NAME"
                // match the same node.
                if (String.Compare(this[i].zrkdqtuc, name, true) != 0) continue;
                return this[i];
            }
            return null;
        }


        public zwjmhpyj FindByTag(IxneVexMail.zwjmhpyc tag)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].zrkdqtuf != tag) continue;
                return this[i];
            }
            return null;
        }


        public void RemoveByTag(IxneVexMail.zwjmhpyc tag)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].zrkdqtuf != tag) continue;
                // Only the first node with the tag is removed, and returning right away keeps the
                // loop from skipping the item that moves into slot i.
                RemoveAt(i);
                return;
            }
        }


        public byte[] GetBytes(IxneVexMail.zwjmhpyc tag)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].zrkdqtuf == tag)
                    return this[i].zrkdqtue;
                else if (this[i].zrkdqtug != 0)
                {
                    // For example, searching for tag B in a node with tag A and zrkdqtug 3 checks
                    // that node's children for B. If none is found, the search moves on to the
                    // next node.
                    zwjmhpyi child = this[i].zrkdqttz.zldbsqcz(tag);
                    if (child != null)
                        return child.zdqndsga;
                }
            }
            return null;
        }


        public int GetNumber(IxneVexMail.zwjmhpyc tag)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].zrkdqtuf == tag)
                    return this[i].zrkdqtug;
                else if (this[i].zrkdqtug != 0)
                {
                    zwjmhpyi child = this[i].zrkdqttz.zldbsqcz(tag);
                    if (child != null)
                        return child.zdqndsgb;
                }
            }
            // A result of 0 cannot be told apart from a matching value of 0.
            return 0;
        }


        public string GetText(IxneVexMail.zwjmhpyc tag)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].zrkdqtuf == tag)
                    return this[i].zrkdqtui;
            }
            // A missing tag gives an empty string, not null.
            return "";
        }


        public string GetText(IxneVexMail.zwjmhpyc tag, Encoding encoding)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].zrkdqtuf == tag)
                    return this[i].zumegenk(encoding);
            }
            return "";
        }


        // Fields
        private ArrayList items = new ArrayList();
    }
}
