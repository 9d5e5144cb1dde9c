using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The first command of a new database makes its table; tests running side by side would race.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vfs.CommandLine.Tests
{
    /// <summary>
    /// Each test works in its own virtual folder and its own local temporary folder.
    /// </summary>
    public abstract class Shell : IDisposable
    {
        /// <summary>
        /// "user/password@host" of the throwaway PostgreSQL that tests/run starts.
        /// </summary>
        protected static readonly string Login = Environment.GetEnvironmentVariable("VFS_TEST_LOGIN");
        protected readonly string folder = "t" + Guid.NewGuid().ToString("N");
        protected readonly string local = System.IO.Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            System.IO.Directory.Delete(local, true);
        }

        protected static Postgres.FileSystemManager Manager()
        {
            string[] login = Login.Split('@', '/');
            return new Postgres.FileSystemManager(true, new Postgres.ConnectionSettings(login[0], login[1], login[2]));
        }

        /// <summary>
        /// Starts the built shell in the local folder, makes and enters the test's virtual folder,
        /// types the lines and returns what each line printed, cut at the prompts.
        /// </summary>
        protected string[] Run(params string[] lines)
        {
            string output = Start(Login, new[] { "mkdir " + folder, "cd " + folder }.Concat(lines));
            return Regex.Split(output, @"vfs://\S*?>").Skip(3).ToArray();
        }

        protected string Start(string argument, IEnumerable<string> lines)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = local,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Vfs.CommandLine.dll"));
            start.ArgumentList.Add(argument);
            using (var process = Process.Start(start))
            {
                foreach (string line in lines)
                    process.StandardInput.WriteLine(line);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }
    }
}
