/*
 * Turns JSON response text into folder objects, category lists, a flag status string and item
 * counts, using SimpleJsonParser for key lookup and array splitting. ParseFolders takes the
 * "value" array, strips its brackets, splits it into element strings and hands each to
 * ParseFolder, keeping the order given. ParseFolder reads displayName, id and childFolderCount
 * into an Imap4Folder.
 */
using System;
using System.Collections.Generic;

namespace IxneVexMail
{
    internal class GraphFolderParser
    {
        public static List<Imap4Folder> ParseFolders(string json)
        {
            string jsonResult = SimpleJsonParser.GetJsonValue(json, "value");
            // Trim removes every leading and trailing bracket character, not just one pair, before
            // the array is split.
            string[] values = SimpleJsonParser.ParseArray(jsonResult.Trim("[]".ToCharArray()));

            List<Imap4Folder> folders = new List<Imap4Folder>();

            for (int i = 0; i < values.Length; i++)
            {
                string folderJson = values[i];
                Imap4Folder folder = ParseFolder(folderJson);                
                folders.Add(folder);
            }

            return folders;
        }

        public static CategoryCollection ParseCategories(string json)
        {
            string jsonResult = SimpleJsonParser.GetJsonValue(json, "categories");
            string[] values = SimpleJsonParser.ParseArray(jsonResult.Trim("[]".ToCharArray()));

            CategoryCollection categories = new CategoryCollection();

            for (int i = 0; i < values.Length; i++)
            {
                // Quotes and whitespace are stripped from both ends, so an element like "Red" with
                // a trailing space becomes Red.
                categories.Add(values[i].Trim("\" \t\r\n".ToCharArray()));
            }

            return categories;
        }

        public static string ParseFlagStatus(string json)
        {
            string jsonResult = SimpleJsonParser.GetJsonValue(json, "flag");
            // Brackets are trimmed off the flag value before flagStatus is looked up inside it.
            string flagStatus = SimpleJsonParser.GetJsonString(jsonResult.Trim("[]".ToCharArray()), "flagStatus");
            return flagStatus;
        }

        public static int ParseTotalItemCount(string json)
        {
            int totalItemCount = SimpleJsonParser.GetJsonInt(json, "totalItemCount");
            return totalItemCount;
        }

        // only return selected properties: id, displayName, childFolderCount
        public static Imap4Folder ParseFolder(string json)
        {
            // Surrounding quotes are removed so the folder is built from the bare display name.
            string displayName = SimpleJsonParser.GetJsonString(json, "displayName").Trim("\"".ToCharArray());
            Imap4Folder folder = new Imap4Folder(displayName)
            {
                UID = SimpleJsonParser.GetJsonString(json, "id")
            };

            // Name is copied from the ServerPath that Imap4Folder derives from the display name,
            // so this has to come after construction.
            folder.Name = folder.ServerPath;
            // A count of zero, or any negative value, leaves HasChildren false.
            folder.HasChildren = SimpleJsonParser.GetJsonInt(json, "childFolderCount") > 0;
            return folder;
        }
    }
}
