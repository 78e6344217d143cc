/*
 * Builds the XML bodies for WebDAV requests as plain strings. The folder URL is XML-escaped with
 * SecurityElement.Escape before being spliced in, so characters such as <, & or quotes cannot
 * break the surrounding markup.
 */
namespace IxneVexMail
{
    class WebDavQueryBuilder
    {
        public static string BuildCountQuery(string folderUrl)
        {
            // Asks for the visible item count, grouped by whether items are folders.
            return "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"DAV:visiblecount\" FROM \"" + System.Security.SecurityElement.Escape(folderUrl) + "\"  GROUP BY \"DAV:isfolder\" </a:sql></a:searchrequest>";
        }

        public static string BuildPropFindQuery()
        {
            // Requests only the href, display name and has-subfolders properties.
            return "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\"><a:prop><a:href/></a:prop><a:prop><a:displayname/></a:prop><a:prop><a:hassubs/></a:prop></a:propfind>";
        }

        public static string BuildFolderSearchQuery(string folderUrl, bool includeInbox)
        {
            string escapedUrl = System.Security.SecurityElement.Escape(folderUrl);
            // Both variants select folders of either content class; the inbox variant adds the
            // httpmail inbox column that marks the inbox folder.
            if (includeInbox)
            {
                return "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"urn:schemas:httpmail:inbox\", \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" FROM SCOPE('hierarchical traversal of \"" + escapedUrl + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR  \"DAV:contentclass\" = 'urn:content-classes:folder'</a:sql></a:searchrequest>";
            }
            else
            {
                return "<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" FROM SCOPE('hierarchical traversal of \"" + escapedUrl + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR  \"DAV:contentclass\" = 'urn:content-classes:folder'</a:sql></a:searchrequest>";
            }
        }
    }
}
