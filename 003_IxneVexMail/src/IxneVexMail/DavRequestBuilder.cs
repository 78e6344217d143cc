/*
 * Produces the XML request bodies sent to the server: a search query listing a folder's mail, a
 * property request naming the header fields DavMailParser.BuildHeaders reads, and a property
 * update that sets the read flag. The methods only concatenate strings and keep no state.
 */
using System;
using System.Linq;
using System.Text;

namespace IxneVexMail
{
    class DavRequestBuilder
    {
        public static string BuildSearchRequest(string folderUrl, GetMailInfosParamType param)
        {
            StringBuilder request = new StringBuilder();

            // Each appended fragment ends with a space so the next keyword does not run into it;
            // the selected columns supply the href, read flag and size that CreateMailInfo parses.
            request.Append("<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"DAV:href\", \"DAV:displayname\", \"urn:schemas:httpmail:read\", \"http://schemas.microsoft.com/mapi/proptag/x0e080003\" ");

            // The entry ID column is added only when the caller sets the PR_ENTRYID option flag,
            // which is why the parser treats that property as optional.
            if ((param.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
            {
                request.Append(", \"http://schemas.microsoft.com/mapi/proptag/x0fff0102\" ");
            }

            // Double quotes in the folder URL become %22 so they cannot close the quoted FROM
            // literal early.
            string quotedUrl = (folderUrl == null) ? null : folderUrl.Replace("\"", "%22");
            // Hidden items and folders are excluded before the caller's own condition is applied.
            request.Append("FROM \"" + quotedUrl + "\" WHERE \"DAV:ishidden\" = false AND \"DAV:isfolder\" = false ");

            // The caller's condition is appended, XML-escaped, after the fixed WHERE terms, and
            // ORDER BY must come after it.
            request.Append(System.Security.SecurityElement.Escape(param.BuildSqlCondition()));

            if ((param.GetMailInfosOptions & GetMailInfosOptionType.OrderByDateTime) == GetMailInfosOptionType.OrderByDateTime)
            {
                // Results come back oldest first by received time.
                request.Append("ORDER BY \"urn:schemas:httpmail:datereceived\" ASC ");
            }

            request.Append("</a:sql></a:searchrequest>");

            return request.ToString();
        }

        public static string BuildHeaderPropfind()
        {
            return "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\" xmlns:h=\"urn:schemas:mailheader:\" xmlns:d=\"urn:schemas:httpmail:\" xmlns:e=\"http://schemas.microsoft.com/mapi/proptag/\"><a:prop><e:x007d001e/></a:prop><a:prop><e:x0040001e/></a:prop><a:prop><e:x1035001f/></a:prop><a:prop><d:from/></a:prop><a:prop><d:to/></a:prop><a:prop><d:cc/></a:prop><a:prop><d:subject/></a:prop><a:prop><d:priority/></a:prop><a:prop><d:importance/></a:prop><a:prop><d:content-media-type/></a:prop><a:prop><d:date/></a:prop><a:prop><d:hasattachment/></a:prop><a:prop><d:thread-topic/></a:prop></a:propfind>";
        }

        public static string BuildReadFlagUpdate(bool read)
        {
            string request = "<?xml version=\"1.0\"?><a:propertyupdate xmlns:a=\"DAV:\" xmlns:m=\"urn:schemas:httpmail:\" ><a:set><a:prop>";

            // The flag is written as 1 or 0, which the parser reads back as a number where any
            // positive value means read.
            if (read == true)
            {
                request += "<m:read>1</m:read>";
            }
            else
            {
                request += "<m:read>0</m:read>";
            }

            request += "</a:prop></a:set></a:propertyupdate>";

            return request;
        }
    }
}
