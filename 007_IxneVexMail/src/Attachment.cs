/*
 * Attachment is a MIME entity that can write its stored bytes to a file inside the app's local
 * folder, exposed to Windows Runtime callers as an IAsyncAction.
 */
namespace IxneVexMail
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using Windows.Foundation;
    using Windows.Storage;

    public sealed class Attachment : global::IxneVexMail.MimeEntity2,
        global::Windows.Foundation.IStringable
    {
        public Attachment() 
        {
        }

        public IAsyncAction SaveAsAsync(String fileName, Boolean bOverwrite)
        {
            return SaveToLocalFolderAsync(fileName, bOverwrite).AsAsyncAction();
        }

        private async Task SaveToLocalFolderAsync(String fileName, Boolean bOverwrite)
        {
            StorageFolder doc = ApplicationData.Current.LocalFolder;
            // A trailing separator is forced so the prefix test below cannot accept a sibling
            // folder whose name merely begins with the local folder's name.
            String basePath = Path.GetFullPath( doc.Path ).TrimEnd( '\\' ) + "\\";
            String path = Path.GetFullPath( Path.Combine( basePath, fileName ) );
            if ( !path.StartsWith( basePath, StringComparison.OrdinalIgnoreCase ) )
            {
                throw new ArgumentException( "The file name must refer to a location inside the local folder.", "fileName" );
            }
            
            byte[] bytes = m_encodeBytes.ToArray();
            // FileMode.Create truncates an existing file when overwriting is allowed; CreateNew
            // throws IOException if the file already exists.
            using ( FileStream fs = new FileStream( path, bOverwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write ) )
            {
                fs.Write( bytes, 0, bytes.Length );
            }
            await doc.GetFileAsync(fileName);
        }

        public String ToBase64EncodedContent()
        {
            return m_encodeBytes.ToString();
        }

        public override string ToString() 
        {
            return Name;
        }
    }

}
