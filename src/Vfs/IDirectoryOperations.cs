using System;
using System.Collections.Generic;

namespace Vfs
{
    /// <summary>
    /// The folder calls of a file system, shaped like System.IO.Directory's. Listings return
    /// full paths of the direct children whose names match the pattern.
    /// </summary>
    public interface IDirectoryOperations
    {
        IEnumerable<string> GetFiles(string path, string searchPattern);
        IEnumerable<string> GetDirectories(string path, string searchPattern);
        DateTime GetLastWriteTime(string path);
        bool Exists(string path);
        void CreateDirectory(string path);
        void Delete(string path, bool recursive);
    }
}
