using System;

namespace IxneVexMail
{
    internal class GraphFolderRequest
    {
        /// <summary>
        /// The name is inserted without JSON escaping, so quotes or backslashes in it produce
        /// invalid JSON.
        /// </summary>
        public static string CreateFolderJson(string displayName)
        {
            return String.Format("{{\"displayName\": \"{0}\", \"isHidden\": false}}", displayName);
        }

        public static string RenameFolderJson(string displayName)
        {
            return String.Format("{{\"displayName\": \"{0}\"}}", displayName);
        }
    }
}
