using System;

namespace Vfs
{
    /// <summary>
    /// A file system the shell works on: its folders, its files, and a unit of work that only
    /// Commit makes lasting.
    /// </summary>
    public interface IFileSystemManager : IDisposable
    {
        IDirectoryOperations Directory { get; }
        IFileOperations File { get; }
        void Commit();
    }
}
