// Stand-in for the Windows Runtime storage types that IxneVexMail calls (Windows.Storage StorageFolder, StorageFile,
// CreationCollisionOption): a file made in a folder and opened for writing; runs on System.IO.
// Windows paths are taken as given, with '\' read as the directory separator of the machine.
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        ReplaceExisting = 1,
        FailIfExists = 2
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
    }
}
