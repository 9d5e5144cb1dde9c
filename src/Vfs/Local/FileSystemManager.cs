/*
 * Every folder and file call goes straight to System.IO's Directory, File and FileInfo on the
 * local disk, so each change lasts as soon as the call returns. The manager hands itself out as
 * both Directory and File, so the explicit interface members are reached only through those two
 * properties. Commit and Dispose do nothing because there is no transaction or connection to end.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Vfs.Local
{
    /// <summary>
    /// The local disk through System.IO. The disk has no transaction, so Commit has nothing to do
    /// and every change lasts at once.
    /// </summary>
    public class FileSystemManager : IFileSystemManager, IDirectoryOperations, IFileOperations
    {
        /// <summary>
        /// Both properties return this same object, cast to the interface the caller asks for.
        /// </summary>
        public IDirectoryOperations Directory { get { return this; } }
        public IFileOperations File { get { return this; } }

        public void Commit()
        {
        }

        public void Dispose()
        {
        }

        // A null pattern means every name, as the listing's -R passes it.
        IEnumerable<string> IDirectoryOperations.GetFiles(string path, string searchPattern)
        {
            return System.IO.Directory.GetFiles(path, searchPattern ?? "*");
        }

        IEnumerable<string> IDirectoryOperations.GetDirectories(string path, string searchPattern)
        {
            // A null pattern becomes "*" here too, since System.IO.Directory.GetDirectories throws
            // on a null pattern.
            return System.IO.Directory.GetDirectories(path, searchPattern ?? "*");
        }

        DateTime IDirectoryOperations.GetLastWriteTime(string path)
        {
            return System.IO.Directory.GetLastWriteTime(path);
        }

        bool IDirectoryOperations.Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        void IDirectoryOperations.CreateDirectory(string path)
        {
            System.IO.Directory.CreateDirectory(path);
        }

        void IDirectoryOperations.Delete(string path, bool recursive)
        {
            System.IO.Directory.Delete(path, recursive);
        }

        Stream IFileOperations.Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return System.IO.File.Open(path, mode, access, share);
        }

        Stream IFileOperations.Create(string path, int bufferSize)
        {
            return System.IO.File.Create(path, bufferSize);
        }

        DateTime IFileOperations.GetLastWriteTime(string path)
        {
            return System.IO.File.GetLastWriteTime(path);
        }

        long IFileOperations.GetLength(string path)
        {
            // FileInfo.Length throws FileNotFoundException when the path is missing or names a
            // folder.
            return new FileInfo(path).Length;
        }

        bool IFileOperations.Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        void IFileOperations.Delete(string path)
        {
            // System.IO.File.Delete raises no error for a missing file.
            System.IO.File.Delete(path);
        }
    }
}
