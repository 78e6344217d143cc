/*
 * Builds SOAP request bodies for Exchange Web Services folder and pull-subscription operations as
 * plain strings. Every method follows the same frame: the header from
 * zwjmhpwx.zaeprklt(oServer.zxrtvall(), false), then zwjmhpwx.zesmyjvd, then one operation
 * element, then zwjmhpwx.zesmyjve. The methods only build text and keep no state. Every
 * caller-supplied value is passed through SecurityElement.Escape before it goes into an element or
 * attribute. A non-empty oServer.Alias points the mailbox-root and inbox requests at that
 * mailbox's email address.
 */
using System;
using System.Security;
using System.Text;
using IxneVexMail;

internal class zwjmhpwv
{
    /// <summary>
    /// Builds GetEvents, which polls an existing pull subscription. The server needs the
    /// subscription ID and the last watermark it returned. Escaping turns a watermark such as
    /// "a&lt;b" into "a&amp;lt;b", so characters like &amp; and &lt; cannot break the XML.
    /// </summary>
    public static string zagywjor(MailServer oServer, string sSubscriptionID, string sWatermark)
    {
        StringBuilder sbReq = new StringBuilder();

        // Header, opening fragment, body and closing fragment must stay in this order. Leaving out
        // zesmyjve would produce an unterminated document.
        sbReq.Append(zwjmhpwx.zaeprklt(oServer.zxrtvall(), false));
        sbReq.Append(zwjmhpwx.zesmyjvd);
        sbReq.Append("<GetEvents xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
        sbReq.Append("<SubscriptionId>" + SecurityElement.Escape(sSubscriptionID) + "</SubscriptionId>");
        sbReq.Append("<Watermark>" + SecurityElement.Escape(sWatermark) + "</Watermark>");
        sbReq.Append("</GetEvents>");
        sbReq.Append(zwjmhpwx.zesmyjve);

        return sbReq.ToString();
    }

    /// <summary>
    /// Builds Unsubscribe, which ends a pull subscription. Only the subscription ID is needed.
    /// </summary>
    public static string zagywjos(MailServer oServer, string sSubscriptionID)
    {
        StringBuilder sbReq = new StringBuilder();

        sbReq.Append(zwjmhpwx.zaeprklt(oServer.zxrtvall(), false));

        sbReq.Append(zwjmhpwx.zesmyjvd);

        sbReq.Append("<Unsubscribe xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
        sbReq.Append("<SubscriptionId>" + SecurityElement.Escape(sSubscriptionID) + "</SubscriptionId>");
        sbReq.Append("</Unsubscribe>");

        sbReq.Append(zwjmhpwx.zesmyjve);

        return sbReq.ToString();
    }

    /// <summary>
    /// Builds Subscribe for a pull subscription on a single folder. The subscription reports only
    /// NewMailEvent.
    /// </summary>
    public static string zagywjot(MailServer oServer, string sFolderUID, int timeout)
    {
        StringBuilder sbReq = new StringBuilder();

        sbReq.Append(zwjmhpwx.zaeprklt(oServer.zxrtvall(), false));

        sbReq.Append(zwjmhpwx.zesmyjvd);

        sbReq.Append("<Subscribe xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
        sbReq.Append("<PullSubscriptionRequest>");

        // The name "inbox" is matched case-insensitively, so "INBOX" also maps to the
        // distinguished inbox. Any other value is sent as a literal EWS folder ID.
        if (string.Compare(sFolderUID, "inbox", true) == 0)
        {
            // A non-empty Alias selects that mailbox's inbox through its email address. Alias is
            // read with .Length, so it must not be null.
            if (oServer.Alias.Length > 0)
            {
                sbReq.Append("<t:FolderIds>");
                sbReq.Append("<t:DistinguishedFolderId Id=\"inbox\">");
                sbReq.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", SecurityElement.Escape(oServer.Alias)));
                sbReq.Append("</t:DistinguishedFolderId>");
                sbReq.Append("</t:FolderIds>");
            }
            else
            {
                sbReq.Append("<t:FolderIds><t:DistinguishedFolderId Id=\"inbox\" /></t:FolderIds>");
            }
        }
        else
        {
            sbReq.Append(string.Format("<t:FolderIds><t:FolderId Id=\"{0}\"/></t:FolderIds>", SecurityElement.Escape(sFolderUID)));
        }

        sbReq.Append("<t:EventTypes><t:EventType>NewMailEvent</t:EventType></t:EventTypes>");

        // The timeout is written as a plain decimal integer. It is not range-checked here.
        sbReq.Append(string.Format("<t:Timeout>{0}</t:Timeout>", timeout));

        sbReq.Append("</PullSubscriptionRequest>");
        sbReq.Append("</Subscribe>");

        sbReq.Append(zwjmhpwx.zesmyjve);

        return sbReq.ToString();
    }

    /// <summary>
    /// Builds UpdateFolder, which renames a folder by setting its DisplayName field. Both
    /// folder.UID and folder.ChangeKey are written into the FolderId, so the folder object must
    /// already carry a change key.
    /// </summary>
    public static string zagywjou(MailServer oServer, Imap4Folder folder, string sName)
    {
        StringBuilder sbReq = new StringBuilder();

        sbReq.Append(zwjmhpwx.zaeprklt(oServer.zxrtvall(), false));
        sbReq.Append(zwjmhpwx.zesmyjvd);
        sbReq.Append("<UpdateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">"); //Begin

        sbReq.Append("<FolderChanges>");

        // A single FolderChange holds one SetFolderField. Only folder:DisplayName is touched, and
        // every other property is left alone.
        sbReq.Append("<t:FolderChange>" +
          String.Format("<t:FolderId Id=\"{0}\" ChangeKey=\"{1}\" />",
            SecurityElement.Escape(folder.UID), SecurityElement.Escape(folder.ChangeKey)) +
          "<t:Updates>" +
          "<t:SetFolderField>" +
          "<t:FieldURI FieldURI=\"folder:DisplayName\"/>" +
          "<t:Folder>" +
          String.Format("<t:DisplayName>{0}</t:DisplayName>", SecurityElement.Escape(sName)) +
          "</t:Folder>" +
          "</t:SetFolderField>" +
          "</t:Updates>" +
          "</t:FolderChange>");

        sbReq.Append("</FolderChanges>"); //End, FolderChanges

        sbReq.Append("</UpdateFolder>"); //End, UpdateFolder

        sbReq.Append(zwjmhpwx.zesmyjve);

        return sbReq.ToString();
    }

    /// <summary>
    /// Builds GetFolder with the Default shape for one folder. It uses the same "inbox" and Alias
    /// rule as the subscription request, and any other value is sent as a folder ID.
    /// </summary>
    public static string zagywjov(MailServer oServer, string sFolderUID)
    {
        StringBuilder sbReq = new StringBuilder();

        sbReq.Append(zwjmhpwx.zaeprklt(oServer.zxrtvall(), false));
        sbReq.Append(zwjmhpwx.zesmyjvd);

        sbReq.Append("<GetFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");

        sbReq.Append("<FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>");

        sbReq.Append("<FolderIds>");
        if (string.Compare(sFolderUID, "inbox", true) == 0)
        {
            if (oServer.Alias.Length > 0)
            {
                sbReq.Append("<t:DistinguishedFolderId Id=\"inbox\">");
                sbReq.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", SecurityElement.Escape(oServer.Alias)));
                sbReq.Append("</t:DistinguishedFolderId>");
            }
            else
            {
                sbReq.Append("<t:DistinguishedFolderId Id=\"inbox\" />");
            }
        }
        else
        {
            sbReq.Append(string.Format("<t:FolderId Id=\"{0}\"/>", SecurityElement.Escape(sFolderUID)));
        }
        sbReq.Append("</FolderIds>");
        sbReq.Append("</GetFolder>");

        sbReq.Append(zwjmhpwx.zesmyjve);

        return sbReq.ToString();
    }

    /// <summary>
    /// Builds a Deep FindFolder from msgfolderroot, which returns every folder below the mailbox
    /// root and not just its direct children. ParentFolderId is requested as an extra property so
    /// the reply carries each folder's parent link.
    /// </summary>
    public static string zagywjow(MailServer oServer)
    {
        StringBuilder sbReq = new StringBuilder();
        sbReq.Append(zwjmhpwx.zaeprklt(oServer.zxrtvall(), false));
        sbReq.Append(zwjmhpwx.zesmyjvd);
        sbReq.Append("<FindFolder Traversal=\"Deep\" ");
        sbReq.Append("xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
        sbReq.Append("<FolderShape>");
        sbReq.Append("<t:BaseShape>Default</t:BaseShape>");
        sbReq.Append("<t:AdditionalProperties>");
        sbReq.Append("<t:FieldURI FieldURI=\"folder:ParentFolderId\" />");
        sbReq.Append("</t:AdditionalProperties>");
        sbReq.Append("</FolderShape>");
        sbReq.Append("<ParentFolderIds>");

        // With an Alias the search starts at that mailbox's root. Without one it starts at the
        // root of the authenticated user's own mailbox.
        if (oServer.Alias.Length > 0)
        {
            sbReq.Append("<t:DistinguishedFolderId Id=\"msgfolderroot\">");
            sbReq.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", SecurityElement.Escape(oServer.Alias)));
            sbReq.Append("</t:DistinguishedFolderId>");
        }
        else
        {
            sbReq.Append("<t:DistinguishedFolderId Id=\"msgfolderroot\" />");
        }
        sbReq.Append("</ParentFolderIds>");
        sbReq.Append("</FindFolder>");
        sbReq.Append(zwjmhpwx.zesmyjve);

        return sbReq.ToString();
    }

    /// <summary>
    /// Builds a Shallow FindFolder, which lists only the direct children of one parent. This method
    /// never reads Alias.
    /// </summary>
    public static string zagywjox(MailServer oServer, string sParentFolderUID)
    {
        StringBuilder sbReq = new StringBuilder();
        sbReq.Append(zwjmhpwx.zaeprklt(oServer.zxrtvall(), false));
        sbReq.Append(zwjmhpwx.zesmyjvd);

        sbReq.Append("<FindFolder Traversal=\"Shallow\" ");
        sbReq.Append("xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
        sbReq.Append("<FolderShape>");
        sbReq.Append("<t:BaseShape>Default</t:BaseShape>");
        sbReq.Append("<t:AdditionalProperties>");
        sbReq.Append("<t:FieldURI FieldURI=\"folder:ParentFolderId\" />");
        sbReq.Append("</t:AdditionalProperties>");
        sbReq.Append("</FolderShape>");
        sbReq.Append("<ParentFolderIds>");

        // A null or empty parent ID means the public folders root. For example, passing "" lists
        // the top-level public folders.
        if (string.IsNullOrEmpty(sParentFolderUID))
        {
            sbReq.Append("<t:DistinguishedFolderId Id=\"publicfoldersroot\"/>");
        }
        else
        {
            sbReq.Append(string.Format("<t:FolderId Id=\"{0}\"/>", SecurityElement.Escape(sParentFolderUID)));
        }

        sbReq.Append("</ParentFolderIds>");
        sbReq.Append("</FindFolder>");
        sbReq.Append(zwjmhpwx.zesmyjve);

        return sbReq.ToString();
    }

    /// <summary>
    /// Builds DeleteFolder with HardDelete, which removes the folder permanently instead of moving
    /// it to Deleted Items. Only folder.UID is sent, without a change key.
    /// </summary>
    public static string zagywjoy(MailServer oServer, Imap4Folder folder)
    {
        StringBuilder sbReq = new StringBuilder();

        sbReq.Append(zwjmhpwx.zaeprklt(oServer.zxrtvall(), false));
        sbReq.Append(zwjmhpwx.zesmyjvd);

        sbReq.Append("<DeleteFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"  DeleteType=\"HardDelete\" >");
        sbReq.Append(String.Format("<FolderIds><t:FolderId Id=\"{0}\" /></FolderIds>", SecurityElement.Escape(folder.UID)));
        sbReq.Append("</DeleteFolder>");

        sbReq.Append(zwjmhpwx.zesmyjve);

        return sbReq.ToString();
    }

    /// <summary>
    /// Builds CreateFolder, which adds a child folder named sName. The parent is chosen from
    /// folder.FullPath.
    /// </summary>
    public static string zagywjoz(MailServer oServer, Imap4Folder folder, string sName)
    {
        StringBuilder sbReq = new StringBuilder();

        sbReq.Append(zwjmhpwx.zaeprklt(oServer.zxrtvall(), false));

        sbReq.Append(zwjmhpwx.zesmyjvd); //Start

        sbReq.Append("<CreateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">"); //Begin

        // "ews_publicfoldersroot" and "ews_msgfolderroot" are compared case-insensitively and
        // mapped to distinguished roots instead of folder IDs. For example, a FullPath of
        // "EWS_MsgFolderRoot" with an empty Alias yields DistinguishedFolderId Id="msgfolderroot".
        if (string.Compare(folder.FullPath, "ews_publicfoldersroot", true) == 0)
        {
            sbReq.Append("<ParentFolderId><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderId>");
        }
        else if (string.Compare(folder.FullPath, "ews_msgfolderroot", true) == 0)
        {
            if (oServer.Alias.Length > 0)
            {
                sbReq.Append("<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"><t:Mailbox><t:EmailAddress>"
                    + SecurityElement.Escape(oServer.Alias) + "</t:EmailAddress></t:Mailbox></t:DistinguishedFolderId></ParentFolderId>");
            }
            else
            {
                sbReq.Append("<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"/></ParentFolderId>");
            }
        }
        else
        {
            // Any other FullPath uses the folder's UID as the parent, so that UID must be a valid
            // EWS folder ID.
            sbReq.Append(string.Format("<ParentFolderId><t:FolderId Id=\"{0}\"/></ParentFolderId>", SecurityElement.Escape(folder.UID)));
        }

        // The display name is escaped, so a name such as "R&D" is sent as "R&amp;D".
        sbReq.Append(string.Format("<Folders><t:Folder><t:DisplayName>{0}</t:DisplayName></t:Folder></Folders>", SecurityElement.Escape(sName)));

        sbReq.Append("</CreateFolder>"); //End

        sbReq.Append(zwjmhpwx.zesmyjve); //Close

        return sbReq.ToString();
    }
}
