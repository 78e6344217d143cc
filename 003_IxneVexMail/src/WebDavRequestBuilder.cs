/*
 * Builds the XML bodies sent to a WebDAV mail server: a SQL search listing the messages in a
 * folder, a PROPFIND asking for the header properties that WebDavMailParser.BuildHeaders reads,
 * and a property update that sets the read flag.
 */
using System.Security;
using System.Text;
using IxneVexMail;

class WebDavRequestBuilder
{
    public static string BuildSearchRequest(string folder, GetMailInfosParamType param)
    {
		StringBuilder strxml = new StringBuilder();

		// Each SQL fragment ends with a space so the next clause can be appended directly after
		// it.
		strxml.Append("<?xml version=\"1.0\"?><a:searchrequest xmlns:a=\"DAV:\"><a:sql>SELECT \"DAV:href\", \"DAV:displayname\", \"urn:schemas:httpmail:read\", \"http://schemas.microsoft.com/mapi/proptag/x0e080003\" ");
		if ((param.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
		{
			strxml.Append(", \"http://schemas.microsoft.com/mapi/proptag/x0fff0102\" ");
		}
		// The folder name is XML-escaped so characters such as & or < cannot break the surrounding
		// searchrequest element; hidden items and folders are always excluded.
		strxml.Append("FROM \"" + SecurityElement.Escape(folder) + "\" WHERE \"DAV:ishidden\" = false AND \"DAV:isfolder\" = false ");
		// Whatever GetSearchCondition returns is placed right after the base WHERE clause and
		// before any ORDER BY.
		strxml.Append(param.GetSearchCondition());
		if ((param.GetMailInfosOptions & GetMailInfosOptionType.OrderByDateTime) == GetMailInfosOptionType.OrderByDateTime)
		{
			strxml.Append("ORDER BY \"urn:schemas:httpmail:datereceived\" ASC ");
		}
		strxml.Append("</a:sql></a:searchrequest>");
		return strxml.ToString();
	}

    public static string BuildPropFindRequest()
    {
		return "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\" xmlns:h=\"urn:schemas:mailheader:\" xmlns:d=\"urn:schemas:httpmail:\" xmlns:e=\"http://schemas.microsoft.com/mapi/proptag/\"><a:prop><e:x007d001e/></a:prop><a:prop><e:x0040001e/></a:prop><a:prop><e:x1035001f/></a:prop><a:prop><d:from/></a:prop><a:prop><d:to/></a:prop><a:prop><d:cc/></a:prop><a:prop><d:subject/></a:prop><a:prop><d:priority/></a:prop><a:prop><d:importance/></a:prop><a:prop><d:content-media-type/></a:prop><a:prop><d:date/></a:prop><a:prop><d:hasattachment/></a:prop><a:prop><d:thread-topic/></a:prop></a:propfind>";
	}

    public static string BuildReadFlagUpdate(bool bRead)
	{
		// A true bRead yields <m:read>1</m:read>, and a false one yields <m:read>0</m:read>.
		string str2 = "<?xml version=\"1.0\"?><a:propertyupdate xmlns:a=\"DAV:\" xmlns:m=\"urn:schemas:httpmail:\" ><a:set><a:prop>" + ((!bRead ? 0 : 1) != 0 ? "<m:read>1</m:read>" : "<m:read>0</m:read>") + "</a:prop></a:set></a:propertyupdate>";
		return str2;
	}
}
