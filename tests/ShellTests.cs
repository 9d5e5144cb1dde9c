/*
 * Drives the built shell as a separate process, one test per command. Run makes and enters the
 * test folder first and cuts the output at each prompt, so output[0] is what the first typed line
 * printed. Put seeds the store beforehand through a manager and commits. The shell uses its own
 * connection and sees only committed rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Vfs.CommandLine.Tests
{
    /// <summary>
    /// One test a command, typed into the built shell as a user would.
    /// </summary>
    public class ShellTests : Shell
    {
        /// <summary>
        /// Matches a four-digit year, month, day, 'T', then hours, minutes and seconds. Anything
        /// after the seconds is left unmatched.
        /// </summary>
        const string Time = @"\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d";

        void Put(string name, byte[] content)
        {
            using (var fs = Manager())
            {
                string path = "vfs://" + folder + "/" + name;
                // Cutting at the last '/' gives the parent folder. For "sub/b.bin" that is the
                // test folder's sub, and CreateDirectory also makes any folder above it that is
                // missing.
                fs.Directory.CreateDirectory(path.Remove(path.LastIndexOf('/')));
                using (var stream = fs.File.Create(path, 4096))
                    stream.Write(content, 0, content.Length);
                // Without Commit, disposing rolls the file back and the shell would find nothing.
                fs.Commit();
            }
        }

        [Fact]
        public void LoginReachesThePromptAndABadOneEnds()
        {
            // Start is used here instead of Run so the whole output can be searched for the
            // prompt.
            Assert.Contains("vfs://" + folder + ">", Start(Login, new[] { "mkdir " + folder, "cd " + folder }));
            // Exact equality shows that a bad login prints only this line and never reaches "ls".
            Assert.Equal("Invalid login/pass@host\n", Start("nobody", new[] { "ls" }));
        }

        [Theory]
        [InlineData("exit")]
        [InlineData("quit")]
        [InlineData("bye")]
        public void ExitQuitAndByeEndTheShell(string command)
        {
            // After exit no prompt follows, so the only piece left is the empty text after exit's
            // own prompt.
            Assert.Equal(new[] { "" }, Run(command, "ls"));
        }

        [Fact]
        public void MkDirMakesAFolderOnce()
        {
            // output[1] to output[4] belong to the second mkdir, ".", ".." and ls, which lists a
            // only once.
            string[] output = Run("mkdir a", "mkdir a", "mkdir .", "mkdir ..", "ls");
            Assert.Equal("The directory already exists\n", output[1]);
            Assert.Equal("The path is not valid\n", output[2]);
            Assert.Equal("The path is not valid\n", output[3]);
            Assert.Matches("<DIR>\t" + Time + "\ta\n", output[4]);
        }

        [Fact]
        public void CdMovesThePrompt()
        {
            string[] output = Run("mkdir a/b", "cd a", "cd /" + folder + "/a/b", "cd ..", "cd nowhere", "cd /");
            string[] paths = output.Skip(1).Select(o => o.Replace("Current path set to: ", "").Trim()).ToArray();
            string here = "vfs://" + folder;
            Assert.Equal(new[] { here + "/a", here + "/a/b", here + "/a", here + "/a", "vfs://", "" }, paths);
        }

        [Fact]
        public void LsAndDirListFoldersAndFiles()
        {
            Put("a.txt", new byte[5]);
            Put("sub/b.bin", new byte[3]);
            string[] output = Run("ls", "dir -s", "ls *.txt", "ls -R", "ls -a", "ls -x");
            // The anchors show that folders come before files and that the listing ends with a
            // blank line.
            Assert.Matches("^Directory vfs://" + folder + "\n\n<DIR>\t" + Time + "\tsub\n<FILE>\t" + Time + "\ta.txt\n\n$", output[0]);
            // -s adds a size column, 5 for a.txt.
            Assert.Matches("<FILE>\t" + Time + "\ta.txt\t5\n", output[1]);
            Assert.DoesNotContain("sub", output[2]);
            Assert.Contains("a.txt", output[2]);
            // -R also lists the subfolder sub with its file.
            Assert.Matches("Directory vfs://" + folder + "/sub\n\n<FILE>\t" + Time + "\tb.bin\n", output[3]);
            // -a puts the entries "." and ".." first.
            Assert.StartsWith("Directory vfs://" + folder + "\n\n<DIR>\t.\n<DIR>\t..\n<DIR>", output[4]);
            Assert.Equal("Command option 'x' is not known\n", output[5]);
        }

        [Fact]
        public void MPutSendsEveryLocalFile()
        {
            byte[] content = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(Path.Combine(local, "a.bin"), content);
            File.WriteAllText(Path.Combine(local, "b.txt"), "abc");
            string[] output = Run("mput");
            // A Guid's byte array is 16 bytes long, and "abc" is 3.
            Assert.Contains("16 bytes sent", output[0]);
            Assert.Contains("3 bytes sent", output[0]);
            using (var fs = Manager())
            using (var stream = new MemoryStream())
            {
                fs.File.Open("vfs://" + folder + "/a.bin", FileMode.Open, FileAccess.Read, FileShare.ReadWrite).CopyTo(stream);
                Assert.Equal(content, stream.ToArray());
            }
        }

        [Fact]
        public void MGetCopiesEveryFileByteForByte()
        {
            // The fixed seed makes the bytes the same on every run.
            byte[] content = new byte[70000];
            new Random(1).NextBytes(content);
            Put("big.bin", content);
            Put("empty.txt", new byte[0]);
            string[] output = Run("mget");
            Assert.Contains("70000 bytes retrieved", output[0]);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(local, "big.bin")));
            // An empty file is copied too, as an empty local file.
            Assert.Empty(File.ReadAllBytes(Path.Combine(local, "empty.txt")));
        }

        [Fact]
        public void RmDeletesANameOrTheMatches()
        {
            foreach (string name in new[] { "a.txt", "b.bin", "c.bin", "dd.bin" })
                Put(name, new byte[1]);
            // "?.bin" removes b.bin and c.bin but not dd.bin. A missing name prints its full path.
            string[] output = Run("rm a.txt", "rm ?.bin", "rm missing", "ls");
            Assert.Equal("vfs://" + folder + "/missing\n", output[2]);
            Assert.Matches("^Directory vfs://" + folder + "\n\n<FILE>\t" + Time + "\tdd.bin\n\n$", output[3]);
        }

        [Fact]
        public void RmDirDeletesOnlyAnEmptyFolder()
        {
            string[] output = Run("mkdir empty", "mkdir full/inner", "rmdir empty", "rmdir full", "rmdir nothere", "ls");
            // Removing an empty folder prints nothing.
            Assert.Equal("", output[2]);
            Assert.StartsWith("Directory not empty", output[3]);
            Assert.Equal("vfs://" + folder + "/nothere\n", output[4]);
            // full stays because it still holds inner.
            Assert.Matches("^Directory vfs://" + folder + "\n\n<DIR>\t" + Time + "\tfull\n\n$", output[5]);
        }

        [Fact]
        public void LcdAndLlsWorkOnTheLocalFolder()
        {
            System.IO.Directory.CreateDirectory(Path.Combine(local, "inner"));
            File.WriteAllText(Path.Combine(local, "inner", "x.txt"), "four");
            string[] output = Run("lcd inner", "lls -s", "lls *.none", "lcd ..", "lls");
            // lcd resolves against the shell's working directory, which Start sets to the local
            // temporary folder.
            Assert.Equal("Current local path set to: " + Path.Combine(local, "inner") + "\n", output[0]);
            Assert.Matches("<FILE>\t" + Time + "\tx.txt\t4\n", output[1]);
            Assert.DoesNotContain("x.txt", output[2]);
            // "lcd .." climbs back to the local folder itself.
            Assert.Equal("Current local path set to: " + local + "\n", output[3]);
            Assert.Matches("<DIR>\t" + Time + "\tinner\n", output[4]);
        }

        [Fact]
        public void AnUnknownCommandIsReportedAndTheShellGoesOn()
        {
            string[] output = Run("frobnicate", "ls");
            Assert.Equal("Command 'frobnicate' was not recognized\n", output[0]);
            Assert.StartsWith("Directory vfs://" + folder, output[1]);
        }
    }
}
