// Stand-in for the Windows Runtime storage types that IxneVexMail calls (Windows.Storage StorageFile, StorageFolder,
// FileIO, CreationCollisionOption, ApplicationData; Windows.ApplicationModel Package); runs on System.IO.
// Windows paths are taken as given, with '\' read as the directory separator of the machine.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        ReplaceExisting = 1,
        FailIfExists = 2,
        OpenIfExists = 3
    }

    /// <summary>A file, by its full path.</summary>
    public sealed class StorageFile
    {
        private StorageFile(string path)
        {
            Path = path;
        }

        internal string Path { get; }

        internal static string LocalPath(string path)
        {
            return path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>The file must exist.</summary>
        internal static StorageFile Existing(string path)
        {
            path = LocalPath(path);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return new StorageFile(path);
        }

        internal static StorageFile Create(string path, CreationCollisionOption option)
        {
            bool exists = File.Exists(path);
            if (exists && option == CreationCollisionOption.FailIfExists)
            {
                throw new IOException("Cannot create a file when that file already exists.");
            }
            if (!exists || option == CreationCollisionOption.ReplaceExisting)
            {
                File.WriteAllBytes(path, new byte[0]);
            }
            return new StorageFile(path);
        }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return AsyncInfo.Run(token => Task.FromResult(Existing(path)));
        }

        /// <summary>
        /// ms-appx:///path is a file of the installed package; ms-appdata:///local/, /roaming/ and /temp/ are files
        /// of the application data folders.
        /// </summary>
        public static IAsyncOperation<StorageFile> GetFileFromApplicationUriAsync(Uri uri)
        {
            return AsyncInfo.Run(token =>
            {
                string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
                string folder = null;
                if (uri.Scheme == "ms-appx")
                {
                    folder = Windows.ApplicationModel.Package.Current.InstalledLocation.Path;
                }
                else if (uri.Scheme == "ms-appdata")
                {
                    string root = relative.Split('/')[0];
                    relative = relative.Substring(root.Length).TrimStart('/');
                    ApplicationData data = ApplicationData.Current;
                    folder = (root == "local" ? data.LocalFolder : root == "roaming" ? data.RoamingFolder : root == "temp" ? data.TemporaryFolder : null)?.Path;
                }
                if (folder == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.", "uri");
                }
                return Task.FromResult(Existing(System.IO.Path.Combine(folder, relative)));
            });
        }

        /// <summary>Opens the file for reading and writing, at its start.</summary>
        public Task<Stream> OpenStreamForWriteAsync()
        {
            return Task.FromResult<Stream>(new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read));
        }
    }

    /// <summary>A folder, by its full path.</summary>
    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>The folder must exist.</summary>
        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return AsyncInfo.Run(token =>
            {
                path = StorageFile.LocalPath(path);
                if (!Directory.Exists(path))
                {
                    throw new FileNotFoundException("The system cannot find the file specified.", path);
                }
                return Task.FromResult(new StorageFolder(path));
            });
        }

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return AsyncInfo.Run(token => Task.FromResult(StorageFile.Create(System.IO.Path.Combine(Path, StorageFile.LocalPath(desiredName)), options)));
        }

        /// <summary>The file must exist in this folder.</summary>
        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            return AsyncInfo.Run(token => Task.FromResult(StorageFile.Existing(System.IO.Path.Combine(Path, StorageFile.LocalPath(name)))));
        }
    }

    /// <summary>Whole-file reads and writes.</summary>
    public static class FileIO
    {
        public static IAsyncAction AppendTextAsync(StorageFile file, string contents, UnicodeEncoding encoding)
        {
            return AsyncInfo.Run(token => File.AppendAllTextAsync(file.Path, contents, new System.Text.UTF8Encoding(false), token));
        }

        public static IAsyncOperation<IBuffer> ReadBufferAsync(StorageFile file)
        {
            return AsyncInfo.Run<IBuffer>(async token => new ByteBuffer(await File.ReadAllBytesAsync(file.Path, token).ConfigureAwait(false)));
        }
    }

    /// <summary>
    /// The application's data folders, under the machine's per-user folders, named after the running program;
    /// each is made when first asked for.
    /// </summary>
    public sealed class ApplicationData
    {
        private static readonly ApplicationData current = new ApplicationData();

        public static ApplicationData Current
        {
            get { return current; }
        }

        public StorageFolder LocalFolder
        {
            get { return Folder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "LocalState"); }
        }

        public StorageFolder RoamingFolder
        {
            get { return Folder(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RoamingState"); }
        }

        public StorageFolder TemporaryFolder
        {
            get { return Folder(System.IO.Path.GetTempPath(), "TempState"); }
        }

        private static StorageFolder Folder(string root, string name)
        {
            return new StorageFolder(Directory.CreateDirectory(System.IO.Path.Combine(root, AppDomain.CurrentDomain.FriendlyName, name)).FullName);
        }
    }
}

namespace Windows.ApplicationModel
{
    /// <summary>The running program's package: the folder it was installed in.</summary>
    public sealed class Package
    {
        private static readonly Package current = new Package();

        public static Package Current
        {
            get { return current; }
        }

        public StorageFolder InstalledLocation
        {
            get { return new StorageFolder(AppContext.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar)); }
        }
    }
}
