/*
 * Turns mail folder and message JSON into folder lists, category collections, a follow-up flag
 * status and an item count, reading each field through SimpleJsonParser; ParseFolders peels the
 * "value" array and hands each element to ParseFolder.
 */
using System.Collections.Generic;
using IxneVexMail;

internal class GraphFolderParser
{
    public static List<Imap4Folder> ParseFolders(string json)
    {
      List<Imap4Folder> folders = new List<Imap4Folder>();
      string jsonValue = SimpleJsonParser.GetJsonValue(json, "value");
      // Trim strips every leading and trailing bracket, so "[{a},{b}]" becomes "{a},{b}" before
      // ParseArray splits it into elements.
      foreach (string item in SimpleJsonParser.ParseArray(jsonValue.Trim("[]".ToCharArray())))
        folders.Add(GraphFolderParser.ParseFolder(item));
      return folders;
    }

    public static CategoryCollection ParseCategories(string json)
    {
      CategoryCollection categories = new CategoryCollection();
      string jsonValue = SimpleJsonParser.GetJsonValue(json, "categories");
      foreach (string str in SimpleJsonParser.ParseArray(jsonValue.Trim("[]".ToCharArray())))
        categories.Add(new Category(str.Trim("\" \t\r\n".ToCharArray())));
      return categories;
    }

    public static string ParseFlagStatus(string json)
    {
      return SimpleJsonParser.GetJsonString(SimpleJsonParser.GetJsonValue(json, "flag").Trim("[]".ToCharArray()), "flagStatus");
    }

    public static int ParseTotalItemCount(string json)
    {
      return SimpleJsonParser.GetJsonInt(json, "totalItemCount");
    }

    public static Imap4Folder ParseFolder(string json)
    {
      Imap4Folder folder = new Imap4Folder(SimpleJsonParser.GetJsonString(json, "displayName").Trim("\"".ToCharArray())) { UID = SimpleJsonParser.GetJsonString(json, "id") };
      folder.Name = folder.ServerPath;
      // zgbvkmun is true only for a positive childFolderCount, and ListFoldersAsync fetches child
      // folders only when it is set.
      folder.zgbvkmun = SimpleJsonParser.GetJsonInt(json, "childFolderCount") > 0;
      return folder;
    }
}
