/*
 * Builds JSON request bodies as plain strings for Gmail message and label operations, and maps
 * integer codes to other integers. Message inserts carry the raw message bytes in URL-safe Base64,
 * while label, read-state and category changes are all expressed as addLabelIds and removeLabelIds
 * arrays. Label names for create and rename are escaped through JsonText. The methods are static
 * and share no state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IxneVexMail;

class GmailRequestBody
{
    public static string BuildInsertMessage(byte[] rawMessage, string labelIds)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{");
        sb.Append("\"labelIds\":[");
        // labelIds is inserted verbatim, so the caller must pass already quoted, comma-separated
        // ids.
        sb.Append(labelIds);
        sb.Append("],");
        sb.Append("\"raw\": \"");
        // Converts to base64url without padding, e.g. bytes "ab" give "YWI=" and then "YWI".
        sb.Append(
            Convert.ToBase64String(rawMessage, 0, rawMessage.Length).TrimEnd('=').Replace('+', '-').Replace('/', '_')
            );
        sb.Append("\"}");

        return sb.ToString();
    }

    public static string BuildAddLabel(string labelId)
    {
        return String.Format("{{\"addLabelIds\": [\"{0}\"],\"removeLabelIds\": []}}", labelId);
    }

    public static string BuildMoveLabel(string fromLabelId, string toLabelId)
    {
        // The arguments are swapped against the placeholder order: {0} is the target label to add
        // and {1} the source label to remove.
        return String.Format("{{\"addLabelIds\": [\"{0}\"],\"removeLabelIds\": [\"{1}\"]}}", toLabelId, fromLabelId);
    }

    public static string BuildReadState(bool isRead)
    {
        // Marking as read means removing the UNREAD label, and marking as unread means adding it.
        if (isRead)
        {
            return "{\"addLabelIds\": [],\"removeLabelIds\": [\"UNREAD\"]}";
        }

        return "{\"addLabelIds\": [\"UNREAD\"],\"removeLabelIds\": []}";
    }

    public static string BuildCategoryChange(CategoryCollection oldCategories, CategoryCollection newCategories)
    {
        // Case-insensitive set of the old names, so "Work" and "work" count as the same category.
        Dictionary<string, int> nameDic = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (string category in oldCategories)
        {
            if (!nameDic.ContainsKey(category))
                nameDic.Add(category, 0);
        }

        StringBuilder strAddLabels = new StringBuilder();
        // New names missing from the old set are added, e.g. old {A, b} and new {B, c} add only
        // "c".
        foreach (string category in newCategories)
        {
            if (!nameDic.ContainsKey(category))
            {
                strAddLabels.Append(String.Format("\"{0}\"", category));
                strAddLabels.Append(",");
            }
        }

        nameDic.Clear();
        // The set is rebuilt from the new names, so old names missing from it are removed; in the
        // example only "A" goes.
        foreach (string category in newCategories)
        {
            if (!nameDic.ContainsKey(category))
                nameDic.Add(category, 0);
        }

        StringBuilder strRemoveLabels = new StringBuilder();
        foreach (string category in oldCategories)
        {
            if (!nameDic.ContainsKey(category))
            {
                strRemoveLabels.Append(String.Format("\"{0}\"", category));
                strRemoveLabels.Append(",");
            }
        }

        // The trailing comma is trimmed, and an empty list yields [].
        return String.Format("{{\"addLabelIds\": [{0}],\"removeLabelIds\": [{1}]}}",
            strAddLabels.ToString().TrimEnd(",".ToCharArray()), strRemoveLabels.ToString().TrimEnd(",".ToCharArray()));
    }

    /// <summary>
    /// The label name goes in as a JSON string, its backslashes and quotes escaped.
    /// </summary>
    public static string BuildCreateLabel(string name)
    {
        return String.Format("{{\"labelListVisibility\": \"labelShow\", \"messageListVisibility\": \"show\", \"name\": \"{0}\"}}",
            JsonText(name));
    }

    public static string BuildRenameLabel(string name)
    {
        return String.Format("{{\"name\": \"{0}\"}}",
            JsonText(name));
    }

    private static string JsonText(string text)
    {
        // Backslashes are doubled first so the backslashes added before quotes are not doubled
        // again.
        return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    internal static int MapCode(int code)
    {
        switch (code)
        {
            case 100:
                return 56;

            case 101:
                return -56;

            case 107:
                return 13;

            case 109:
                return 12;

            case 111:
                return 10;

            case 115:
                return 6;

            case 116:
                return 11;

            case 117:
                return 30;
        }

        // Any code not listed maps to -1.
        return -1;
    }
}
