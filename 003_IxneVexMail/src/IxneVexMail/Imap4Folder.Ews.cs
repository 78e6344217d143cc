// New file: the members the EWS engine
// (EwsProtocolClient.cs) and its folder parser (EwsResponseHandler.cs) call on the folder and no
// file defines. The two root folders carry the pseudo paths that the request builders
// (EwsRequestBuilder.cs BuildCreateFolder) match: "ews_msgfolderroot" and "ews_publicfoldersroot".
using System;

namespace IxneVexMail
{
    public sealed partial class Imap4Folder
    {
        // The mailbox's message root, the parent of the top-level mailbox folders.
        internal static readonly Imap4Folder EWSMsgRoot = new Imap4Folder("ews_msgfolderroot");

        // The root of the public folders.
        internal static readonly Imap4Folder EWSPublicRoot = new Imap4Folder("ews_publicfoldersroot");

        // The EWS id of the parent folder, read from t:ParentFolderId.
        internal string ParentUID = "";

        /// <summary>
        /// Gives every sub-folder, at every depth, the path of this folder followed by its own
        /// name, once the tree is linked.
        /// </summary>
        internal void RefreshSubFolders()
        {
            foreach (Imap4Folder folder in SubFolderList)
            {
                folder.FullPath = FullPath + m_Delimiter + folder.Name;
                folder.ServerPath = ServerPath + m_Delimiter + folder.Name;
                folder.RefreshSubFolders();
            }
        }
    }
}
