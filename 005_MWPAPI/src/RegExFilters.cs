/*
 * Keeps a client-side copy of the server's regex filters and filter group names, plus a separate
 * test set, and moves them to and from the server through MWPapi. FetchAllFilters fills the main
 * list from the server's REGEXLIST XML. AddEditFilter and DeleteFilter edit that list locally and,
 * when asked, on the server. SyncAllFilters and SyncTestFilter clear the server's lists and resend
 * them, and a static mutex shared by every instance serializes these changes. Each RegExFilter is
 * built from a FILTER XML node or from a name, logic action, fields and pattern, and can serialize
 * itself as a Base64 block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace MWP_API
{
    /// <summary>
    /// This Class is a container for RegEx filters
    /// </summary>
    public class RegExFilters
    {
        public RegExFilters(MWPapi mwapi)
        {
            m_mwapi = mwapi;
        }

        /// <summary>
        /// call once only
        /// </summary>
        /// <returns></returns>
        public List<RegExFilter> FetchAllFilters()
        {
            XmlDocument xdoc = new XmlDocument();
            RegExFilter rx;
            rx = new RegExFilter();

            // The whole fetch runs under the mutex. If GetRegExList, LoadXml or a FILTER node
            // throws, the mutex is released and the exception goes to the caller.
            m_ChangeMutex.WaitOne();
            try
            {
                string xml = m_mwapi.GetRegExList();
                // LoadXml throws on malformed text, and SelectNodes finds FILTER elements only
                // when they are children of a REGEXLIST root.
                xdoc.LoadXml(xml);
                XmlNodeList NodeList = xdoc.SelectNodes("REGEXLIST/FILTER");
                // Clearing happens only after the XML has parsed, so a malformed reply leaves the
                // previous filters in place; a node that throws in the RegExFilter constructor
                // leaves the list partly filled.
                m_RegExList.Clear();

                foreach (XmlNode node in NodeList)
                {
                    m_RegExList.Add(new RegExFilter(node));
                }
            }
            finally
            {
                m_ChangeMutex.ReleaseMutex();
            }

            // Returns the same list object as AllFilters, not a copy.
            return m_RegExList;
        }

        /// <summary>
        /// Call to sync all the filters to the server
        /// </summary>
        public void SyncAllFilters()
        {
            string FilterName;
            string LogicActionName;
            string Expressoin;
            string FieldList;
            bool ExitOnHit;

            m_ChangeMutex.WaitOne();
            try
            {
                List<RegExFilter> FilterList = new List<RegExFilter>();
                FilterList.Clear();

                // Each filter is rebuilt through the manual constructor, which also replaces
                // spaces, '#' and '@' in the name with '_'.
                foreach (RegExFilter rx in m_RegExList)
                {
                    FilterName = rx.FilterName;
                    LogicActionName = rx.BoolActionText();
                    Expressoin = rx.Expresion;
                    FieldList = "";
                    ExitOnHit = rx.ExitOnHit;

                    for (int i = 0; i < rx.Fields.Count; i++)
                    {
                        FieldList += rx.Fields[i].ToString();
                        // i - 1 < Count holds for every index, so every field, the last one
                        // included, is followed by a comma: ["from","to"] gives "from,to,", and
                        // the constructor then drops the empty piece after the final comma.
                        if (i - 1 < rx.Fields.Count)
                        {
                            FieldList += ",";
                        }
                    }
                    FilterList.Add(new RegExFilter(FilterName, LogicActionName, FieldList, Expressoin, ExitOnHit));
                }

                // The server's groups and regex filters are cleared before resending, so an empty
                // local list leaves the server with none.
                m_mwapi.ClearFilterGroups();
                m_mwapi.ClearAllRegEx();

                if (m_RegExList.Count > 0)
                {
                    m_mwapi.SyncAllRegEx(FilterList);
                }

                if(m_Groups.Count > 0)
                {
                    // Groups returns m_Groups itself, so this sends the same list the property
                    // exposes.
                    m_mwapi.SyncFilterGroups(Groups);
                }
            }
            finally
            {
                m_ChangeMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// sync test filting to api
        /// </summary>
        public void SyncTestFilter()
        {
            string FilterName;
            string LogicActionName;
            string Expressoin;
            string FieldList;
            bool ExitOnHit;

            m_ChangeMutex.WaitOne();
            try
            {
                List<RegExFilter> FilterList = new List<RegExFilter>();
                FilterList.Clear();

                foreach (RegExFilter rx in m_TestRegExList)
                {
                    FilterName = rx.FilterName;
                    LogicActionName = rx.BoolActionText();
                    Expressoin = rx.Expresion;
                    FieldList = "";
                    ExitOnHit = rx.ExitOnHit;

                    for (int i = 0; i < rx.Fields.Count; i++)
                    {
                        FieldList += rx.Fields[i].ToString();
                        if (i - 1 < rx.Fields.Count)
                        {
                            FieldList += ",";
                        }
                    }
                    FilterList.Add(new RegExFilter(FilterName, LogicActionName, FieldList, Expressoin, ExitOnHit));
                }

                m_mwapi.ClearTestFilterGroups();
                m_mwapi.ClearTestRegEx();
        
                // Unlike in SyncAllFilters, the test list is sent even when it is empty, while
                // test groups are sent only when present.
                m_mwapi.SyncTestFilter(FilterList);

                if (m_TestGroups.Count > 0)
                {
                    m_mwapi.SyncTestFilterGroups(m_TestGroups);
                }
            }
            finally
            {
                m_ChangeMutex.ReleaseMutex();
            }
        }


        /// <summary>
        /// These properties return the live lists rather than copies, so changes made through them
        /// are what the Sync methods later send.
        /// </summary>
        public List<RegExFilter> AllFilters
        {
            get { return m_RegExList; }
        }

        public List<RegExFilter> TestFilters
        {
            get { return m_TestRegExList; }
        }

        /// <summary>
        /// Filter Gorups
        /// </summary>
        public List<string> Groups
        {
            get { return m_Groups; }
        }

        public List<string> TestGroups
        {
            get { return m_TestGroups; }
        }



        /// <summary>
        /// clears all the filetrs from this client
        /// </summary>
        public void ClearAllFilters()
        {
            m_ChangeMutex.WaitOne();
            // Only the local list is cleared; the server keeps its filters until SyncAllFilters
            // runs or DeleteFilter is called with ChangeServer.
            m_RegExList.Clear();
            m_ChangeMutex.ReleaseMutex();
        }

        /// <summary>
        /// clears all the filetrs from this client
        /// </summary>
        public void ClearTestFilter()
        {
            m_ChangeMutex.WaitOne();
            m_TestRegExList.Clear();
            m_ChangeMutex.ReleaseMutex();
        }

        /// <summary>
        /// deletes a filter
        /// </summary>
        public void DeleteFilter(string FilterName, bool ChangeServer)
        {
            m_ChangeMutex.WaitOne();
            try
            {
                int Count = m_RegExList.Count;
                for (int i = 0; i < Count; i++)
                {
                    // Only the first filter with this exact, case-sensitive name is removed.
                    if (m_RegExList[i].FilterName == FilterName)
                    {
                        m_RegExList.RemoveAt(i);
                        break;
                    }

                }

                //delete from server
                if (ChangeServer == true)
                {
                    // The server delete is sent whenever ChangeServer is true, even if no local
                    // filter matched.
                    m_mwapi.DeleteRegEx(FilterName);
                }
            }
            finally
            {
                m_ChangeMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// adds or edits a filter to the list
        /// </summary>
        public void AddEditFilter(RegExFilter rx, bool ChangeServer)
        {
            m_ChangeMutex.WaitOne();
            try
            {
                int Count = m_RegExList.Count;
                for (int i = 0; i < Count; i++)
                {
                    if (m_RegExList[i].FilterName == rx.FilterName)
                    {
                        // An existing name is replaced in place.
                        m_RegExList[i] = rx;
                        break;
                    }
                }

                // Contains compares references, since RegExFilter does not override Equals. After
                // an in-place replacement rx is found and nothing is appended; a filter with a new
                // name is appended at the end.
                if (m_RegExList.Contains(rx) == false)
                {
                    m_RegExList.Add(rx);
                }

                //add/edit to server
                if (ChangeServer == true)
                {
                    // With ChangeServer, the filter goes to the server through AddRegEx, whether
                    // its name is new or edited.
                    m_mwapi.AddRegEx(rx);
                }
            }
            finally
            {
                m_ChangeMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// finds a filter and returns it
        /// </summary>
        public RegExFilter GetFilter(string FilterName)
        {
            m_ChangeMutex.WaitOne();
            // When no name matches, an empty filter with FilterName "" and BoolAction -1 is
            // returned instead of null; a match returns the stored instance itself.
            RegExFilter rx = new RegExFilter();
            int Count = m_RegExList.Count;
            for (int i = 0; i < Count; i++)
            {
                if (m_RegExList[i].FilterName == FilterName)
                {
                    rx = m_RegExList[i];
                    break;
                }
            }

            m_ChangeMutex.ReleaseMutex();
            return rx;
        }

        /// <summary>
        /// get one filter from server
        /// </summary>
        public RegExFilter GetRegExIO(string FilterName)
        {
            XmlDocument xdoc = new XmlDocument();
            RegExFilter rx;
            m_ChangeMutex.WaitOne();
            try
            {
                string xml = m_mwapi.GetRegEx(FilterName);
                xdoc.LoadXml(xml);
                // The reply's root element is parsed as a filter node, so it needs the same NAME,
                // REGEX, BOOL_ACTION_TEXT and EXIT_ON_HIT children as a FILTER node.
                rx = new RegExFilter(xdoc.DocumentElement);
            }
            finally
            {
                m_ChangeMutex.ReleaseMutex();
            }

            return rx;
        }

        public string GetFixedFilterFields()
        {
            // A fixed, comma-separated list of 23 field names with no trailing comma.
            return ("header,body,email,subject,from,to,cc,bcc,received,return-path,original-recipient,friendslist,blacklist,"
                + "bayeswordcount,bayesrawspamyness,bayesspamyness,bayesgoodcount,bayesbadcount,bayesgoodgain,bayesbadgain,"
                + "bayesinterestingwordcountfactor,bayestotalwordcountfactor,bayescorpuswords");
        }

        public string[] GetFixedFilterFieldsArray()
        {
            string FixedFilters = GetFixedFilterFields();
            // Splitting gives 23 entries, none of them empty, because the list has no doubled or
            // trailing commas.
            string[] SplitFilterList = FixedFilters.Split(new Char [] {','});
            return SplitFilterList;
        }

        /// <summary>
        /// Static, so every RegExFilters instance shares one lock.
        /// </summary>
        static System.Threading.Mutex m_ChangeMutex = new System.Threading.Mutex();

        private MWPapi m_mwapi;
        List<RegExFilter> m_RegExList = new List<RegExFilter>();
        /// <summary>
        /// The test set mirrors the main lists but is sent only through SyncTestFilter.
        /// </summary>
        List<RegExFilter> m_TestRegExList = new List<RegExFilter>();
        List<String> m_Groups = new List<String>();
        List<String> m_TestGroups = new List<String>();
    }

    /// <summary>
    /// A class that represents a regex filter
    /// </summary>
    public class RegExFilter
    {
        public RegExFilter() { }

        public RegExFilter(XmlNode RegExNode)
        {
            // A copy of the node's XML is kept in a separate document, exposed through XMLnodes.
            m_XMLnodes.LoadXml(RegExNode.OuterXml);

            //get name and regex
            m_FilterName = RegExNode.SelectSingleNode("NAME").InnerText;
            // SelectSingleNode returns null for a missing child, so NAME, REGEX, BOOL_ACTION_TEXT
            // and EXIT_ON_HIT must all exist or a NullReferenceException is thrown. The name is
            // taken as is, without the character replacement the manual constructors apply.
            m_Expresion = RegExNode.SelectSingleNode("REGEX").InnerText;

            //AND,OR,NOT
            string ActionText = RegExNode.SelectSingleNode("BOOL_ACTION_TEXT").InnerText;

            string ExitOnHitText = RegExNode.SelectSingleNode("EXIT_ON_HIT").InnerText;

            // Only the exact text "1" enables exit on hit; "true" or any other text leaves it
            // false.
            if (ExitOnHitText == "1")
            {
                m_ExitOnHit = true;
            }
            else
            {
                m_ExitOnHit = false;
            }

            // The match is case-sensitive; any text other than OR, AND or NOT leaves m_BoolAction
            // at -1, which BoolActionText reports as "Unknown".
            if (ActionText == "OR")
            {
                m_BoolAction = 0; //0
            }
            else if (ActionText == "AND")
            {
                m_BoolAction = 1; //1
            }
            else if (ActionText == "NOT")
            {
                m_BoolAction = 2; //2
            }

            //fields to search, email,from,to,subject,body,header etc
            XmlNodeList FieldsNode = RegExNode.SelectNodes("FIELDS/FIELD");

            m_Fields.Clear();
            foreach (XmlNode iNode in FieldsNode)
            {
                // FIELD elements with empty text are skipped.
                if (iNode.InnerText != "")
                {
                    m_Fields.Add(iNode.InnerText);
                }
            }

            m_Input = "";
            m_Output = "";
        }

        /// <summary>
        /// ctor for manual regex building
        /// </summary>
        public RegExFilter(
            string FilterName,
            string LogicAction,
            string Fields,
            string regex,
            bool ExitOnHit)
        {
            // Spaces, '#' and '@' become underscores; for example, "My Filter#1" becomes
            // "My_Filter_1".
            m_FilterName = FilterName.Replace(' ', '_');
            m_FilterName = m_FilterName.Replace('#', '_');
            m_FilterName = m_FilterName.Replace('@', '_');
            m_Expresion = regex;
            m_ExitOnHit = ExitOnHit;

            if (LogicAction == "OR")
            {
                m_BoolAction = 0; //0
            }
            else if (LogicAction == "AND")
            {
                m_BoolAction = 1; //1
            }
            else if (LogicAction == "NOT")
            {
                m_BoolAction = 2; //2
            }

            //fields to search, email,from,to,subject,body,header etc
            string[] split = Fields.Split(new Char[] { ',' });
            m_Fields.Clear();

            // Empty pieces from leading, doubled or trailing commas are dropped, so "from,,to,"
            // yields just from and to.
            foreach (string s in split)
            {
                if (s != "")
                {
                    m_Fields.Add(s);
                }
            }

            m_Input = "";
            m_Output = "";
        }

        /// <summary>
        /// ctor for manual regex building
        /// </summary>
        public RegExFilter(
            string FilterName,
            string LogicAction,
            string regex)
        {
            m_FilterName = FilterName.Replace(' ', '_');
            m_FilterName = m_FilterName.Replace('#', '_');
            m_FilterName = m_FilterName.Replace('@', '_');
            // This form takes no fields, and ExitOnHit keeps its false default; fields can be
            // added afterwards with AddField.
            m_Expresion = regex;
            m_Fields.Clear();

            if (LogicAction == "OR")
            {
                m_BoolAction = 0; //0
            }
            else if (LogicAction == "AND")
            {
                m_BoolAction = 1; //1
            }
            else if (LogicAction == "NOT")
            {
                m_BoolAction = 2; //2
            }

            m_Input = "";
            m_Output = "";
        }

        public int AddField(string Field)
        {
            m_Fields.Add(Field);
            // Returns the new count; duplicate fields are not checked.
            return m_Fields.Count;
        }

        public string FilterName
        {
            get { return m_FilterName; }
        }

        public string Expresion
        {
            get { return m_Expresion; }
        }

        public List<string> Fields
        {
            // Returns the live field list, so callers can change it directly.
            get { return m_Fields; }
        }

        public int BoolAction
        {
            get { return m_BoolAction; }
        }

        public bool ExitOnHit
        {
            get { return m_ExitOnHit; }
        }

        public string BoolActionText()
        {
            // Maps the codes set by the constructors back to their text; -1, the unset value, and
            // any other code give "Unknown".
            switch (m_BoolAction)
            {
                case 0:
                return "OR";

                case 1:
                return "AND";

                case 2:
                return "NOT";

                default:
                return "Unknown";
            }
        }

        public string Input
        {
            get { return m_Input; }
            set { m_Input = value; }
        }

        public string Output
        {
            // Output has no setter, and only the constructors assign m_Output, always as "".
            get { return m_Output; }
        }

        public XmlDocument XMLnodes
        {
            get { return m_XMLnodes; }
        }

        public string ToBase64String()
        {
            string One = "";

            //add filter name first
            One += m_FilterName + "\n";
            // The block holds the name, the pattern, the action text, the exit flag as 1 or 0,
            // then each non-empty field, each followed by "\n". For example, name a, pattern x,
            // OR, no exit and field from give "a\nx\nOR\n0\nfrom\n".
            One += m_Expresion + "\n";
            One += this.BoolActionText() + "\n";
            if (this.ExitOnHit)
            {
                One += "1\n";
            }
            else
            {
                One += "0\n";
            }

            foreach (string Token in this.Fields)
            {
                if (Token != "")
                {
                    One += Token + "\n";
                }
            }

            byte[] tmpStr = Encoding.UTF8.GetBytes(One);
            // The UTF-8 bytes are Base64 encoded and a newline is added after the encoded text, so
            // consecutive filters come out one per line.
            string returnvalue = Convert.ToBase64String(tmpStr);
            returnvalue += "\n";
            return (returnvalue);
        }

        private bool m_ExitOnHit = false;
        private string m_FilterName = "";
        private string m_Expresion = "";
        private List<string> m_Fields = new List<string>();
        //AND, OR, NOT
        private int m_BoolAction = -1;
        private string m_Input = "";
        private string m_Output = "";

        private XmlDocument m_XMLnodes = new XmlDocument();
    }
}
