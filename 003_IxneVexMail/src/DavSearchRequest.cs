/*
 * Builds the XML bodies for WebDAV SEARCH and PROPFIND calls: a visible-count query, a request for
 * href, displayname and hassubs, and a hierarchical folder search. Caller-supplied folder URLs are
 * escaped before being spliced into the SQL text.
 */
using System;
using System.Security;

internal class DavSearchRequest
{
    public static string BuildVisibleCountQuery(string folderUrl)
    {
        return "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"DAV:visiblecount\" FROM \"" + EscapeXml(folderUrl) + "\"  GROUP BY \"DAV:isfolder\" </a:sql></a:searchrequest>";
    }

    public static string BuildFolderPropfind()
    {
        return "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\"><a:prop><a:href/></a:prop><a:prop><a:displayname/></a:prop><a:prop><a:hassubs/></a:prop></a:propfind>";
    }

    public static string BuildFolderSearch(string folderUrl, bool includeInbox)
    {
        // The inbox property is added only on request, and DavFolderParser reads it from the first
        // result when finding the inbox.
        if (includeInbox)
        {
            return "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"urn:schemas:httpmail:inbox\", \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" FROM SCOPE('hierarchical traversal of \"" + EscapeScopeUrl(folderUrl) + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR  \"DAV:contentclass\" = 'urn:content-classes:folder'</a:sql></a:searchrequest>";
        }
        return "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" FROM SCOPE('hierarchical traversal of \"" + EscapeScopeUrl(folderUrl) + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR  \"DAV:contentclass\" = 'urn:content-classes:folder'</a:sql></a:searchrequest>";
    }

    private static string EscapeXml(string value)
    {
        // A null URL becomes an empty string.
        return value == null ? "" : SecurityElement.Escape(value);
    }

    private static string EscapeScopeUrl(string value)
    {
        // Single quotes are doubled first because the URL sits inside a single-quoted SCOPE
        // literal, then the whole string is XML-escaped. For example, "a'b" becomes "a''b" and
        // then "a&apos;&apos;b", which the server's XML parser reads back as "a''b".
        return value == null ? "" : SecurityElement.Escape(value.Replace("'", "''"));
    }
}
