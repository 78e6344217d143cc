using System;

namespace IxneVexMail
{
    internal class GraphFolderRequest
    {
        /// <summary>
        /// The name goes in as a JSON string, its backslashes and quotes escaped.
        /// </summary>
        public static string CreateFolderJson(string displayName)
        {
            return String.Format("{{\"displayName\": \"{0}\", \"isHidden\": false}}", JsonText(displayName));
        }

        public static string RenameFolderJson(string displayName)
        {
            return String.Format("{{\"displayName\": \"{0}\"}}", JsonText(displayName));
        }

        private static string JsonText(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
