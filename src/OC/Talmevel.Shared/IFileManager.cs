using System.IO;

namespace Talmevel.Shared
{
    /// <summary>File manager to read file contents</summary>
    public interface IFileManager
    {
        /// <summary>Open a stream on a file</summary>
        Stream GetFileStream(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options);
    }
}
