/*
 * Turns the SOAP text of EWS (Exchange Web Services) replies into folder objects, subscription ids
 * and watermarks. Each public static method parses the raw text with EwsResponse.Parse, picks the
 * response message named after its operation, and passes it to CheckResponse before reading any
 * child nodes. Methods that read more than a few nodes create a private instance that holds the
 * parsed response. Its namespace manager and GetText/GetAttribute helpers are then shared by
 * ReadFolderId, BuildCreatedFolder, BuildFolderTree and ReadFolder. Results come back as return
 * values or through ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

using IxneVexMail;

namespace IxneVexMail
{
    class EwsResponseHandler
    {
        /// <summary>
        /// Parsed reply set once by the private constructor; it supplies the namespace manager
        /// every XPath query here needs for the m: and t: prefixes.
        /// </summary>
        EwsResponse _response;

        /// <summary>
        /// Returns true only if at least one NewMailEvent is present; watermark is left untouched
        /// when the reply has no NewMailEvent and no StatusEvent watermark.
        /// </summary>
        public static bool ParseGetEvents(string soapResponse, ref string watermark)
        {
            EwsResponse rpi = EwsResponse.Parse(soapResponse);

            XmlNode responseMessageNode = rpi.GetResponseMessage("GetEvents");
            rpi.CheckResponse(responseMessageNode);

            XmlNodeList nodes = responseMessageNode.SelectNodes("m:Notification/t:NewMailEvent", rpi.NamespaceManager);

            bool newMailEvent = false;

            // Each new-mail event overwrites watermark, so the last one wins: events with W1 then
            // W2 leave W2.
            for (int i = 0; i < nodes.Count; i++)
            {
                XmlNode node = nodes[i];
                watermark = node.SelectSingleNode("t:Watermark", rpi.NamespaceManager).InnerText;
                newMailEvent = true;
            }

            // A status event's watermark, when present, takes precedence over any new-mail
            // watermark read above; only the first matching status event is read.
            XmlNode eventWaterMark = responseMessageNode.SelectSingleNode("m:Notification/t:StatusEvent/t:Watermark", rpi.NamespaceManager);

            if (eventWaterMark != null)
            {
                watermark = eventWaterMark.InnerText;
            }

            return newMailEvent;
        }

        public static void ParseUnsubscribe(string soapResponse)
        {
            //Unsubscribe
            EwsResponse rpi = EwsResponse.Parse(soapResponse);

            XmlNode responseMessageNode = rpi.GetResponseMessage("Unsubscribe");
            rpi.CheckResponse(responseMessageNode);
        }

        /// <summary>
        /// Both out values are trimmed of surrounding whitespace before being handed back.
        /// </summary>
        public static void ParseSubscribe(string soapResponse, ref string subscriptionId, ref string watermark)
        {
            EwsResponse rpi = EwsResponse.Parse(soapResponse);

            XmlNode responseMessageNode = rpi.GetResponseMessage("Subscribe");
            rpi.CheckResponse(responseMessageNode);

            subscriptionId = responseMessageNode.SelectSingleNode("m:SubscriptionId", rpi.NamespaceManager).InnerText.Trim();
            watermark = responseMessageNode.SelectSingleNode("m:Watermark", rpi.NamespaceManager).InnerText.Trim();
        }

        /// <summary>
        /// Same path as ParseFindPublicFolders except that the built folders are marked as
        /// non-public.
        /// </summary>
        public static List<Imap4Folder> ParseFindFolders(string soapResponse)
        {
            EwsResponse rpi = EwsResponse.Parse(soapResponse);

            XmlNode responseMessageNode = rpi.GetResponseMessage("FindFolder");
            rpi.CheckResponse(responseMessageNode);

            EwsResponseHandler handler = new EwsResponseHandler(rpi);
            return handler.BuildFolderTree(responseMessageNode, false);
        }

        public static List<Imap4Folder> ParseFindPublicFolders(string soapResponse)
        {
            EwsResponse rpi = EwsResponse.Parse(soapResponse);
            XmlNode responseMessageNode = rpi.GetResponseMessage("FindFolder");
            rpi.CheckResponse(responseMessageNode);

            EwsResponseHandler handler = new EwsResponseHandler(rpi);
            return handler.BuildFolderTree(responseMessageNode, true);
        }

        /// <summary>
        /// soapNodes is the raw reply text; the parent supplies the new folder's public flag and
        /// server path.
        /// </summary>
        public static Imap4Folder ParseCreateFolder(Imap4Folder parentFolder, string newFolderName, string soapNodes)
        {
            EwsResponse rpi = EwsResponse.Parse(soapNodes);
            XmlNode responseMessageNode = rpi.GetResponseMessage("CreateFolder");
            rpi.CheckResponse(responseMessageNode);
            EwsResponseHandler handler = new EwsResponseHandler(rpi);
            return handler.BuildCreatedFolder(parentFolder, newFolderName, responseMessageNode);
        }

        public static void ParseDeleteFolder(string soapResponse)
        {
            EwsResponse rpi = EwsResponse.Parse(soapResponse);

            XmlNode responseMessageNode = rpi.GetResponseMessage("DeleteFolder");
            rpi.CheckResponse(responseMessageNode);
        }

        /// <summary>
        /// The caller's folder object is updated in place; if the reply carries no FolderId, its
        /// UID and ChangeKey keep their old values.
        /// </summary>
        public static void ParseUpdateFolder(string soapResponse, ref Imap4Folder folder)
        {
            EwsResponse rpi = EwsResponse.Parse(soapResponse);

            XmlNode responseMessageNode = rpi.GetResponseMessage("UpdateFolder");
            rpi.CheckResponse(responseMessageNode);
            XmlNode folderIDNode = responseMessageNode.SelectSingleNode("m:Folders/t:Folder/t:FolderId", rpi.NamespaceManager);

            if (folderIDNode != null)
            {
                folder.UID = folderIDNode.Attributes["Id"].Value;
                folder.ChangeKey = folderIDNode.Attributes["ChangeKey"].Value;
            }
        }

        public static int ParseFolderTotalCount(string soapResponse)
        {
            EwsResponse rpi = EwsResponse.Parse(soapResponse);

            XmlNode responseMessageNode = rpi.GetResponseMessage("GetFolder");
            rpi.CheckResponse(responseMessageNode);
            // Reads the first returned folder's TotalCount; Int32.Parse throws if the text is
            // missing or not an integer.
            return Int32.Parse(responseMessageNode.SelectSingleNode("m:Folders/t:Folder/t:TotalCount", rpi.NamespaceManager).InnerText.Trim());
        }

        public static bool ParseGetFolder(string soapResponse, ref Imap4Folder folder)
        {
            EwsResponse rpi = EwsResponse.Parse(soapResponse);
            XmlNode responseMessageNode = rpi.GetResponseMessage("GetFolder");
            rpi.CheckResponse(responseMessageNode);

            EwsResponseHandler handler = new EwsResponseHandler(rpi);
            return handler.ReadFolderId(responseMessageNode, ref folder);
        }

        private EwsResponseHandler(EwsResponse response)
        {
            _response = response;
        }

        /// <summary>
        /// Returns false without touching folder when the reply has no Folder element, so callers
        /// can tell "not found" from a successful read.
        /// </summary>
        private bool ReadFolderId(XmlNode responseMessageNode, ref Imap4Folder folder)
        {
            XmlNode folderNode = responseMessageNode.SelectSingleNode("m:Folders/t:Folder", _response.NamespaceManager);

            if (folderNode == null)
                return false;

            folder.UID = _response.GetAttribute(folderNode, "t:FolderId", "Id");
            folder.ChangeKey = _response.GetAttribute(folderNode, "t:FolderId", "ChangeKey");

            return true;
        }

        private Imap4Folder BuildCreatedFolder(Imap4Folder parentFolder, string newFolderName, XmlNode responseMessageNode)
        {
            XmlNode folderNode = responseMessageNode.SelectSingleNode("m:Folders/t:Folder", _response.NamespaceManager);
            Imap4Folder imap4Folder = new Imap4Folder(newFolderName);


            imap4Folder.UID = _response.GetAttribute(folderNode, "t:FolderId", "Id");
            imap4Folder.ChangeKey = _response.GetAttribute(folderNode, "t:FolderId", "ChangeKey");
            imap4Folder.EWSPublicFolder = parentFolder.EWSPublicFolder;
            imap4Folder.Name = newFolderName;

            // The path becomes parent path + "/" + name only for parents other than the public
            // root and the message root, e.g. parent "Inbox" and name "Work" give "Inbox/Work";
            // under either root the path is left as the constructor set it.
            if (String.Compare(parentFolder.ServerPath, Imap4Folder.EWSPublicRoot.ServerPath) != 0)
            {
                if (String.Compare(parentFolder.ServerPath, Imap4Folder.EWSMsgRoot.ServerPath) != 0)
                {
                    imap4Folder.ServerPath = String.Format("{0}/{1}", parentFolder.ServerPath, newFolderName);
                }
            }

            return imap4Folder;
        }

        /// <summary>
        /// Works in two passes because a child can appear in the reply before its parent: first
        /// every folder is read and indexed by UID, then each is attached to its parent if that
        /// parent is in the same reply, otherwise returned as top level. For A (parent absent) and
        /// B (parent A) the result is [A] with B in A.SubFolderList.
        /// </summary>
        private List<Imap4Folder> BuildFolderTree(XmlNode responseMessageNode, bool publicFolder)
        {                                   
            List<Imap4Folder> outputList = new List<Imap4Folder>();            
            XmlNodeList resultNodes;

            List<Imap4Folder> folders = new List<Imap4Folder>();

            Dictionary<string, Imap4Folder> uidFolders = new Dictionary<string,Imap4Folder>();

            resultNodes = responseMessageNode.SelectNodes("m:RootFolder/t:Folders/t:Folder", _response.NamespaceManager);

            for (int i = 0; i < resultNodes.Count; i++)
            {
                Imap4Folder f = ReadFolder(resultNodes[i]);
                // Overrides the false that ReadFolder always sets.
                f.EWSPublicFolder = publicFolder;
                folders.Add(f);                
                // Dictionary.Add throws if two folders in the reply share a UID.
                uidFolders.Add(f.UID, f);
            }

            for (int i = 0; i < folders.Count; i++)
            {
                Imap4Folder f = folders[i];
                if (!uidFolders.ContainsKey(f.ParentUID))
                    outputList.Add(f);
                else
                    uidFolders[f.ParentUID].SubFolderList.Add(f);                
            }
           
            // Only the top-level folders are passed on here.
            RefreshFolders(outputList);          
            return outputList;
        }

        private static void RefreshFolders(IEnumerable<Imap4Folder> folders)
        {
            foreach (Imap4Folder folder in folders)
            {
                folder.RefreshSubFolders();
            }                       
        }      

        private Imap4Folder ReadFolder(XmlNode folderNode)
        {
            bool hasSubFolders = false;

            // If parsing the child count throws, for example on non-numeric text, the error is
            // swallowed and HasChildren stays false.
            try
            {
                if(Int32.Parse(_response.GetText(folderNode, "t:ChildFolderCount")) > 0)
                    hasSubFolders = true;
            }
            catch
            {}
                        
            string displayName = _response.GetText(folderNode, "t:DisplayName");
            string folderUID = _response.GetAttribute(folderNode, "t:FolderId", "Id");
            string changeKey = _response.GetAttribute(folderNode, "t:FolderId", "ChangeKey");
            // The parent id is what BuildFolderTree uses to nest this folder under another one.
            string parentUID = _response.GetAttribute(folderNode, "t:ParentFolderId", "Id");

            //EWSFolder
            return new Imap4Folder(displayName)
            {
                Name = displayName,
                UID = folderUID,
                ChangeKey = changeKey,
                EWSPublicFolder = false,
                ParentUID = parentUID,
                HasChildren = hasSubFolders
            };

        }
    }
}
