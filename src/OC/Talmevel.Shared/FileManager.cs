using System.IO;

namespace Talmevel.Shared
{
    /// <summary>File manager on the local file system</summary>
    public class FileManager : IFileManager
    {
        /// <summary>Open a FileStream on a file</summary>
        public Stream GetFileStream(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options)
        {
            // The buffer is 4096 bytes. The options, such as Asynchronous, pass through unchanged.
            return new FileStream(path, mode, access, share, 4096, options);
        }
    }
}
