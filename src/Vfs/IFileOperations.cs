using System;
using System.IO;

namespace Vfs
{
    /// <summary>
    /// The file calls of a file system, shaped like System.IO.File's.
    /// </summary>
    public interface IFileOperations
    {
        Stream Open(string path, FileMode mode, FileAccess access, FileShare share);
        Stream Create(string path, int bufferSize);
        DateTime GetLastWriteTime(string path);
        long GetLength(string path);
        bool Exists(string path);
        void Delete(string path);
    }
}
