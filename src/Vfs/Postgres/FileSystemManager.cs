using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;
using Vfs.Exceptions;

namespace Vfs.Postgres
{
    /// <summary>
    /// The virtual file system kept in PostgreSQL. Each manager holds one connection and one
    /// transaction: Commit makes its work lasting, and disposing it without Commit rolls it back.
    /// Paths are "vfs://" then folder names split by '/'; empty parts don't count, so "vfs://",
    /// "vfs:///a", "vfs://a" and "vfs://a/" name the root, a, a and a.
    /// </summary>
    public class FileSystemManager : IFileSystemManager, IDirectoryOperations, IFileOperations
    {
        /// <summary>
        /// One row an entry, keyed by its path without "vfs://"; the root is the row ''. An entry
        /// goes with its folder through ON DELETE CASCADE.
        /// </summary>
        const string Schema = @"
CREATE TABLE IF NOT EXISTS vfs_entry (
    path text PRIMARY KEY,
    parent text REFERENCES vfs_entry (path) ON DELETE CASCADE,
    is_directory boolean NOT NULL,
    content bytea,
    last_write_time timestamptz NOT NULL DEFAULT now()
);
INSERT INTO vfs_entry (path, is_directory) VALUES ('', true) ON CONFLICT DO NOTHING;";

        NpgsqlConnection connection;
        NpgsqlTransaction transaction;

        /// <param name="createSchema">Makes the table and the root when they are missing, so that
        /// a new empty database needs no manual step.</param>
        public FileSystemManager(bool createSchema, ConnectionSettings settings)
        {
            connection = new NpgsqlConnection(settings.ConnectionString);
            connection.Open();
            transaction = connection.BeginTransaction();
            if (createSchema)
                Execute(Schema, null);
        }

        public IDirectoryOperations Directory { get { return this; } }
        public IFileOperations File { get { return this; } }

        public void Commit()
        {
            transaction.Commit();
        }

        public void Dispose()
        {
            transaction.Dispose();
            connection.Dispose();
        }

        IEnumerable<string> IDirectoryOperations.GetFiles(string path, string searchPattern)
        {
            return Children(path, false, searchPattern);
        }

        IEnumerable<string> IDirectoryOperations.GetDirectories(string path, string searchPattern)
        {
            return Children(path, true, searchPattern);
        }

        DateTime IDirectoryOperations.GetLastWriteTime(string path)
        {
            return LastWriteTime(path);
        }

        bool IDirectoryOperations.Exists(string path)
        {
            return Kind(Key(path)) == true;
        }

        /// <summary>
        /// Makes the folder and every missing folder above it.
        /// </summary>
        void IDirectoryOperations.CreateDirectory(string path)
        {
            string key = "";
            foreach (string name in Key(path).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                key = key.Length == 0 ? name : key + "/" + name;
                bool? kind = Kind(key);
                if (kind == false)
                    throw new IOException("A file stands at 'vfs://" + key + "'");
                if (kind == null)
                    Write(key, true, null);
            }
        }

        void IDirectoryOperations.Delete(string path, bool recursive)
        {
            string key = Key(path);
            // The root always exists.
            if (key.Length == 0)
                throw new InvalidPathException();
            if (Kind(key) != true)
                throw new DirectoryNotFoundException("Could not find a part of the path '" + path + "'.");
            if (!recursive && Scalar("SELECT 1 FROM vfs_entry WHERE parent = @path LIMIT 1", key) != null)
                throw new IOException("Directory not empty : '" + path + "'");
            Execute("DELETE FROM vfs_entry WHERE path = @path", key);
        }

        /// <summary>
        /// Only reading is served: the whole content is read into a read-only stream.
        /// </summary>
        Stream IFileOperations.Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            object content = Scalar("SELECT content FROM vfs_entry WHERE path = @path AND NOT is_directory", Key(path));
            if (content == null)
                throw new FileNotFoundException("Could not find file '" + path + "'.", path);
            return new MemoryStream((byte[])content, false);
        }

        /// <summary>
        /// What is written replaces the file's content when the stream is disposed.
        /// </summary>
        Stream IFileOperations.Create(string path, int bufferSize)
        {
            string key = Key(path);
            if (Kind(Parent(key)) != true)
                throw new DirectoryNotFoundException("Could not find a part of the path '" + path + "'.");
            if (Kind(key) == true)
                throw new UnauthorizedAccessException("Access to the path '" + path + "' is denied.");
            return new ContentStream(content => Write(key, false, content));
        }

        DateTime IFileOperations.GetLastWriteTime(string path)
        {
            return LastWriteTime(path);
        }

        long IFileOperations.GetLength(string path)
        {
            object length = Scalar("SELECT length(content) FROM vfs_entry WHERE path = @path AND NOT is_directory", Key(path));
            if (length == null)
                throw new FileNotFoundException("Could not find file '" + path + "'.", path);
            return Convert.ToInt64(length);
        }

        bool IFileOperations.Exists(string path)
        {
            return Kind(Key(path)) == false;
        }

        /// <summary>
        /// As System.IO does, a missing file is no error.
        /// </summary>
        void IFileOperations.Delete(string path)
        {
            Execute("DELETE FROM vfs_entry WHERE path = @path AND NOT is_directory", Key(path));
        }

        static string Key(string path)
        {
            if (path == null || !path.StartsWith("vfs://"))
                throw new InvalidPathException();
            return string.Join("/", path.Substring("vfs://".Length).Split('/', StringSplitOptions.RemoveEmptyEntries));
        }

        static string Parent(string key)
        {
            return key.Substring(0, Math.Max(0, key.LastIndexOf('/')));
        }

        /// <summary>
        /// True for a folder, false for a file, null where nothing stands.
        /// </summary>
        bool? Kind(string key)
        {
            return (bool?)Scalar("SELECT is_directory FROM vfs_entry WHERE path = @path", key);
        }

        /// <summary>
        /// The full paths of a folder's files or folders whose names match the pattern: '*' any
        /// run of characters, '?' one character, and "*.*" or null every name, as System.IO does.
        /// </summary>
        List<string> Children(string path, bool directories, string searchPattern)
        {
            string key = Key(path);
            if (Kind(key) != true)
                throw new DirectoryNotFoundException("Could not find a part of the path '" + path + "'.");
            if (searchPattern == null || searchPattern == "*.*")
                searchPattern = "*";
            var pattern = new Regex("^" + Regex.Escape(searchPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");

            var children = new List<string>();
            using (var command = Command("SELECT path FROM vfs_entry WHERE parent = @path AND is_directory = @is_directory", key))
            {
                command.Parameters.AddWithValue("is_directory", directories);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        string child = reader.GetString(0);
                        if (pattern.IsMatch(child.Substring(child.LastIndexOf('/') + 1)))
                            children.Add("vfs://" + child);
                    }
            }
            return children;
        }

        /// <summary>
        /// As System.IO does, a missing entry reads as midnight, January 1, 1601 UTC.
        /// </summary>
        DateTime LastWriteTime(string path)
        {
            object time = Scalar("SELECT last_write_time FROM vfs_entry WHERE path = @path", Key(path));
            return time == null ? DateTime.FromFileTime(0) : ((DateTime)time).ToLocalTime();
        }

        /// <summary>
        /// Makes the entry, or replaces a file's content; either sets its last write time.
        /// </summary>
        void Write(string key, bool isDirectory, byte[] content)
        {
            using (var command = Command("INSERT INTO vfs_entry (path, parent, is_directory, content) " +
                "VALUES (@path, @parent, @is_directory, @content) " +
                "ON CONFLICT (path) DO UPDATE SET content = excluded.content, last_write_time = now()", key))
            {
                command.Parameters.AddWithValue("parent", Parent(key));
                command.Parameters.AddWithValue("is_directory", isDirectory);
                command.Parameters.AddWithValue("content", NpgsqlDbType.Bytea, (object)content ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        NpgsqlCommand Command(string sql, string key)
        {
            var command = new NpgsqlCommand(sql, connection, transaction);
            if (key != null)
                command.Parameters.AddWithValue("path", key);
            return command;
        }

        object Scalar(string sql, string key)
        {
            using (var command = Command(sql, key))
                return command.ExecuteScalar();
        }

        void Execute(string sql, string key)
        {
            using (var command = Command(sql, key))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Keeps what is written and hands it on once, when the stream is disposed.
        /// </summary>
        class ContentStream : MemoryStream
        {
            Action<byte[]> save;

            public ContentStream(Action<byte[]> save)
            {
                this.save = save;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && save != null)
                {
                    save(ToArray());
                    save = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
