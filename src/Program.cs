using System;
using Vfs;
using System.Data;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Vfs.Exceptions;
using System.Data.Common;
namespace Vfs.CommandLine
{
    class Program
    {
        /// <summary>
        /// Set once in Main before the loop and passed to every Postgres FileSystemManager the
        /// handlers create.
        /// </summary>
        static Vfs.Postgres.ConnectionSettings _connection_settings;

        static void Main(string[] args)
        {

            // The warning does not stop the program; with no argument at all, args[0] below throws
            // and the catch reports the bad credential format instead.
            if (args.Count() != 1)
                Console.WriteLine("Some commands are missing");


            string[] credentials;
            string host;

            try
            {
                // The argument has the form username/password@host, so "u/p@h" gives host "h",
                // username "u" and password "p"; a missing '@' or '/' makes an index go out of
                // range and lands in the catch.
                credentials = args[0].Split('@');
                host = credentials[1];
                string[] userinfo = credentials[0].Split('/');
                string username = userinfo[0];
                string password = userinfo[1];

                _connection_settings = new Postgres.ConnectionSettings(username, password, host);
            }
            catch
            {
                Console.WriteLine("Invalid login/pass@host");
                return;
            }

            string current_dir = "vfs://";
            while (true)
            {

                Console.Out.Write(current_dir + ">");
                string line = Console.In.ReadLine();
                // ReadLine returns null at end of input, which ends the shell just as exit does.
                if (line == null)
                    break;
                try
                {

                    #region matches

                    // Commands are matched by prefix with case ignored, so "EXIT" or "exiting"
                    // both leave the loop, and text directly after a command name becomes its
                    // argument.
                    if (line.StartsWith("exit", StringComparison.InvariantCultureIgnoreCase) ||
                        line.StartsWith("quit", StringComparison.InvariantCultureIgnoreCase) ||
                        line.StartsWith("bye", StringComparison.InvariantCultureIgnoreCase))
                    {
                        break;
                    }
                    else if (line.StartsWith("mkdir", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string rest = line.Remove(0, 5).Trim();
                        DoMkDir(current_dir, rest);
                    }
                    else if (line.StartsWith("rmdir", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // This test must stay ahead of the rm branch below, because every rmdir
                        // line also begins with "rm" and would otherwise reach DoRm with "dir"
                        // glued to its argument.
                        string rest = line.Remove(0, 5).Trim();
                        DoRmDir(current_dir, rest);
                    }
                    else if (line.StartsWith("rm", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string rest = line.Remove(0, 2).Trim();
                        DoRm(current_dir, rest);
                    }
                    else if (line.StartsWith("cd", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string rest = line.Remove(0, 2).Trim();
                        // cd is the only command whose result is stored back; when the target does
                        // not exist, DoCd returns the old directory unchanged.
                        current_dir = DoCd(current_dir, rest);
                    }
                    else if (line.StartsWith("dir", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The remainder is not trimmed here because _DoList trims it before
                        // reading flags.
                        string rest = line.Remove(0, 3);
                        DoList(current_dir, rest);
                    }
                    else if (line.StartsWith("ls", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string rest = line.Remove(0, 2);
                        DoList(current_dir, rest);
                    }
                    else if (line.StartsWith("lls", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string rest = line.Remove(0, 3);
                        // lls lists the local working directory, and DoLocalLs replaces the
                        // virtual directory passed in.
                        DoLocalLs(current_dir, rest);
                    }
                    else if (line.StartsWith("lcd", StringComparison.InvariantCultureIgnoreCase))
                    {
                        string rest = line.Remove(0, 3).Trim();
                        DoLocalCd(rest);
                    }
                    else if (line.StartsWith("mput", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // mput and mget ignore any text after the command name and act on the
                        // files matching "*.*" in the current directory pair.
                        DoMPut(current_dir);
                    }
                    else if (line.StartsWith("mget", StringComparison.InvariantCultureIgnoreCase))
                    {
                        DoMGet(current_dir);
                    }
                    else
	                    throw new NotRecognizedCommand(line);


                    #endregion
                }
                catch (Exception ex)
                {
                    // Errors from any handler, including unrecognized commands and unknown list
                    // options, are reported, and the prompt is shown again.
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static void DoMGet(string current_dir)
        {
            // One manager serves the whole download, and Commit runs only after every file has
            // been copied, so an exception partway through skips it.
            using (var fs = new Postgres.FileSystemManager(true, _connection_settings))
            {
                var files = fs.Directory.GetFiles(current_dir, "*.*");
                foreach (var f in files)
                {

                    // Each file lands in the local working directory under its bare name, and
                    // File.Create replaces any existing file with that name.
                    var targetfilename = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), System.IO.Path.GetFileName(f));

                    long total = 0;
                  
                    using (Stream st = fs.File.Open(f, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        using (var target = File.Create(targetfilename))
                        {
                            byte[] buff = new byte[32000];
                            Console.WriteLine("Copying " + f + " to " + targetfilename);
                            while (true)
                            {
                                // The count is added before the zero check, which is harmless
                                // because the final read adds 0; total ends as the number of bytes
                                // copied.
                                int read = st.Read(buff, 0, buff.Length);
                                total += read;
                                if (read == 0)
                                    break;

                                target.Write(buff, 0, read);
                            }

                            target.Flush();
                        }
                    }

                    Console.WriteLine(total +" bytes retrieved");
                }
                fs.Commit();
            }
        }

        private static void DoMPut(string current_dir)
        {
            // Only the top level of the local working directory is uploaded; subdirectories are
            // not walked.
            var files = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.*");
            foreach (var f in files)
            {

                var targetfilename = "vfs://" + current_dir.Remove(0, "vfs://".Length) + "/" + System.IO.Path.GetFileName(f);

                long total = 0;
                // Unlike DoMGet, each file gets its own manager and its own Commit, so when a
                // later file fails, the earlier files' commits have already run.
                using (var fs = new Postgres.FileSystemManager(true, _connection_settings))
                {

                    using (FileStream fstr = new FileStream(f, FileMode.Open, FileAccess.Read))
                    {
                        using (var target = fs.File.Create(targetfilename, 4096))
                        {
                            byte[] buff = new byte[32000];
                            Console.WriteLine("Copying "  + f + "  to "+targetfilename);
                            while (true)
                            {
                                int read = fstr.Read(buff, 0, buff.Length);
                                total += read;
                                if (read == 0)
                                    break;

                                target.Write(buff, 0, read);
                            }

                            target.Flush();
                        }
                    }


                    fs.Commit();
                    Console.WriteLine(total + " bytes sent");
                }
            }
        }

        private static void DoLocalCd(string rest)
        {
            // "." leaves the directory as it is; every branch still falls through to print the
            // current local path.
            if (rest == ".")
            {
            }
            else if (rest == "..")
            {
                // GetDirectoryName of the current directory yields its parent.
                System.IO.Directory.SetCurrentDirectory(Path.GetDirectoryName(System.IO.Directory.GetCurrentDirectory()));
            }
            else
            {
                // An empty argument changes nothing and only prints the current local path.
                if (!string.IsNullOrWhiteSpace(rest))
                {
                    // Relative names are resolved against the current local directory, and rooted
                    // paths replace it.
                    if (System.IO.Path.IsPathRooted(rest))
                        System.IO.Directory.SetCurrentDirectory(rest);
                    else
                        System.IO.Directory.SetCurrentDirectory(Path.Combine(System.IO.Directory.GetCurrentDirectory(), rest));
                }
            }

            Console.WriteLine("Current local path set to: " + System.IO.Directory.GetCurrentDirectory());
        }

        private static void DoLocalLs(string current_dir, string rest)
        {
            // The virtual directory argument is overwritten, so the listing always starts at the
            // process working directory set by lcd.
            current_dir = System.IO.Directory.GetCurrentDirectory();

            using (var fs = new Vfs.Local.FileSystemManager())
            {
                rest = _DoList(current_dir, rest, fs);
                fs.Commit();
            }
        }

        /// <summary>
        /// Parses optional flags and a search pattern from rest, then prints the directory and file
        /// entries under current_dir through fs, which may be the local or the Postgres manager.
        /// The flag -a adds "." and ".." lines, -s appends file lengths and -R descends into
        /// subdirectories. Returns the trimmed text left after the flags.
        /// </summary>
        private static string _DoList(string current_dir, string rest, IFileSystemManager fs)
        {
            bool a_flag = false;
            bool R_flag = false;
            bool s_flag = false;
            rest = rest.Trim();
            // Each pass first drops one character, so "-aR *.txt" loses the '-', sets flags for
            // 'a' and 'R', and stops at the space, which leaves " *.txt" as the pattern text.
            if (rest.StartsWith("-"))
            {
                while (rest.Length > 0)
                {
                    rest = rest.Substring(1);
                    if (rest.Length > 0)
                    {
                        if (rest[0] == 'a')
                            a_flag = true;
                        else if (rest[0] == 'R')
                            R_flag = true;
                        else if (rest[0] == 's')
                            s_flag = true;
                        else
                        {
                            // A space ends the flag group; any other character, including a second
                            // '-', throws UnknownCommandOption.
                            if (Char.IsSeparator(rest[0]))
                                break;

                            throw new UnknownCommandOption(rest[0]);
                        }
                    }
                    else
                        break;

                }

            }

            rest = rest.Trim();

            string searchPattern = null;

            // Without a pattern, "*.*" is used below for both directories and files.
            if (rest.Length > 0)
                searchPattern = rest;



            // Stack of directories still to print; without -R it only ever holds the start
            // directory.
            Stack<string> ds = new Stack<string>();

            ds.Push(current_dir);

            while (ds.Count > 0)
            {
                string current = ds.Pop();
                Console.WriteLine("Directory " + current);

                Console.WriteLine();
                if (a_flag)
                {
                    Console.WriteLine("<DIR>\t.");
                    Console.WriteLine("<DIR>\t..");
                }

                // The pattern filters subdirectory entries as well as files.
                var dirs = fs.Directory.GetDirectories(current, searchPattern ?? "*.*");
                // Entries are sorted by their full path strings before printing, so output within
                // one directory comes out alphabetical.
                foreach (var dir in dirs.OrderBy(x => x))
                {
                    Console.WriteLine("<DIR>\t" +
                        fs.Directory.GetLastWriteTime(dir).ToString("s") + "\t" +
                        System.IO.Path.GetFileName(dir)
                        );
                }

                var files = fs.Directory.GetFiles(current, searchPattern ?? "*.*");
                foreach (var file in files.OrderBy(x => x))
                {
                    Console.WriteLine("<FILE>\t" +
                        fs.File.GetLastWriteTime(file).ToString("s") + "\t" +
                        System.IO.Path.GetFileName(file) +
                        (s_flag ? "\t" + fs.File.GetLength(file) : "")

                        );
                }

                if (R_flag)
                {
                    // Subdirectories are pushed with null rather than the search pattern. Because
                    // the stack is last-in-first-out, they are visited in reverse of the order
                    // GetDirectories returned.
                    fs.Directory.GetDirectories(current, null).ToList().ForEach(x => ds.Push(x));
                }

                Console.WriteLine();
            }



            return rest;
        }

        private static void DoRm(string current_dir, string rest)
        {
            // "." and ".." are rejected before any connection is opened.
            if (rest == ".")
            {
                throw new InvalidPathException();
            }
            else if (rest == "..")
            {
                throw new InvalidPathException();
            }
            else
            {
                using (var fs = new Postgres.FileSystemManager(true, _connection_settings))
                {
                    // Any '*' or '?' switches to pattern mode, where a pattern with no matches
                    // deletes nothing and raises no error.
                    if (rest.Contains('*') || rest.Contains('?'))
                    {
                        var files = fs.Directory.GetFiles(current_dir, rest);
                        files.ToList().ForEach(file_name => fs.File.Delete(file_name));
                    }
                    else
                    {
                        // A plain name is joined to the current directory with "/"; a missing file
                        // raises FileNotFoundException, which Main prints.
                        if (fs.File.Exists(current_dir + "/" + rest))
                            fs.File.Delete(current_dir + "/" + rest);
                        else
                            throw new FileNotFoundException(current_dir + "/" + rest);

                    }
                    fs.Commit();
                }
            }

        }

        private static void DoMkDir(string current_dir, string rest)
        {
            if (rest == ".")
            {
                throw new InvalidPathException();
            }
            else if (rest == "..")
            {
                throw new InvalidPathException();
            }
            else
            {
                using (var fs = new Postgres.FileSystemManager(true, _connection_settings))
                {
                    // An existing target raises DirectoryAlreadyExistsException, and Commit is
                    // skipped whenever an exception leaves the using block.
                    if (!fs.Directory.Exists(current_dir + "/" + rest))
                        fs.Directory.CreateDirectory(current_dir + "/" + rest);
                    else
                        throw new DirectoryAlreadyExistsException();
                    fs.Commit();
                }
            }

        }

        private static void DoRmDir(string current_dir, string rest)
        {
            if (rest == ".")
            {
                throw new InvalidPathException();
            }
            else if (rest == "..")
            {
                throw new InvalidPathException();
            }
            else
            {
                using (var fs = new Postgres.FileSystemManager(true, _connection_settings))
                {
                    // Delete receives false as its second argument; a missing directory raises
                    // DirectoryNotFoundException with the joined path.
                    if (fs.Directory.Exists(current_dir + "/" + rest))
                        fs.Directory.Delete(current_dir + "/" + rest, false);
                    else
                        throw new DirectoryNotFoundException(current_dir + "/" + rest);
                    fs.Commit();
                }
            }

        }

        private static string DoCd(string current_dir, string rest)
        {
            if (rest.StartsWith("/"))
            {
                if (rest == "/")
                    current_dir = "vfs://";
                else
                    using (var fs = new Vfs.Postgres.FileSystemManager(true, _connection_settings))
                    {
                        // When the directory does not exist, the current directory stays unchanged
                        // and no error is raised.
                        if (fs.Directory.Exists("vfs:/" + rest))
                            current_dir = "vfs:/" + rest;

                        fs.Commit();
                    }
            }
            else if (rest == ".")
            {
                //cd .
            }
            else if (rest == "..")
            {
                //cd ..
                if (current_dir == "vfs://")
                {
                    //we are at the top
                }
                else
                {
                    current_dir = current_dir.Remove(0, "vfs://".Length);
                    var path = current_dir.Split('/');
                    if (path.Length > 0)
                    {
                        current_dir = "vfs://" + string.Join("/", path.Take(path.Length - 1));
                    }
                }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(rest))
                    using (var fs = new Vfs.Postgres.FileSystemManager(true, _connection_settings))
                    {
                        string dir = "";
                        if (current_dir == "vfs://")
                            dir = current_dir + rest;
                        else
                            dir = current_dir + "/" + rest;

                        if (fs.Directory.Exists(dir))
                            current_dir = dir;
                        
                        fs.Commit();
                    }
            }
            // Printed for every form of cd, including ones that left the directory unchanged.
            Console.WriteLine("Current path set to: " + current_dir);
            return current_dir;
        }

        private static void DoList(string current_dir, string rest)
        {
            // Produces the same listing as lls, but for the current virtual directory through the
            // Postgres manager.
            using (var fs = new Postgres.FileSystemManager(true, _connection_settings))
            {
                rest = _DoList(current_dir, rest, fs);

                fs.Commit();
            }
        }
    }
}
