/*
 * Checks the PostgreSQL store directly, with no shell in between. Each test uses the fresh folder
 * name from Shell. Each Manager() call opens its own connection and transaction, so a second
 * manager sees only what an earlier one committed.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Vfs.CommandLine.Tests
{
    /// <summary>
    /// The rules of the PostgreSQL store that the commands rest on.
    /// </summary>
    public class FileSystemManagerTests : Shell
    {
        [Fact]
        public void PathFormsNameOneEntryAndPatternsMatchAsOnADisk()
        {
            using (var fs = Manager())
            {
                fs.Directory.CreateDirectory("vfs:///" + folder + "/sub");
                foreach (string name in new[] { "a.txt", "ab", "b.bin" })
                    fs.File.Create("vfs://" + folder + "//" + name, 4096).Dispose();
                string here = "vfs://" + folder;

                Assert.True(fs.Directory.Exists(here + "/sub/"));
                // One key holds one kind: sub is a folder, so File.Exists is false.
                Assert.False(fs.File.Exists(here + "/sub"));
                Assert.False(fs.Directory.Exists(here + "/ab"));
                // A null pattern lists every name.
                Assert.Equal(new[] { here + "/sub" }, fs.Directory.GetDirectories("vfs:///" + folder, null));
                // "*.*" becomes "*", so "ab", which has no dot, matches too. The query has no
                // ORDER BY, hence the sort.
                Assert.Equal(new[] { here + "/a.txt", here + "/ab", here + "/b.bin" }, fs.Directory.GetFiles(here, "*.*").OrderBy(x => x));
                // '?' stands for exactly one character, so "ab" and "b.bin" fall out.
                Assert.Equal(new[] { here + "/a.txt" }, fs.Directory.GetFiles(here, "?.txt"));
                Assert.Equal(new[] { here + "/a.txt", here + "/ab" }, fs.Directory.GetFiles(here, "a*").OrderBy(x => x));
            }
        }

        [Fact]
        public void WorkNotCommittedIsRolledBack()
        {
            using (var fs = Manager())
                fs.Directory.CreateDirectory("vfs://" + folder);
            using (var fs = Manager())
                Assert.False(fs.Directory.Exists("vfs://" + folder));
        }

        [Fact]
        public void CreateReplacesContent()
        {
            string path = "vfs://" + folder + "/a.txt";
            using (var fs = Manager())
            {
                fs.Directory.CreateDirectory("vfs://" + folder);
                using (var stream = fs.File.Create(path, 4096))
                    stream.Write(new byte[] { 1, 2, 3, 4 });
                // The second Create hits the ON CONFLICT branch and replaces the content, so four
                // bytes become one.
                using (var stream = fs.File.Create(path, 4096))
                    stream.Write(new byte[] { 5 });
                fs.Commit();
            }
            using (var fs = Manager())
            using (var stream = new MemoryStream())
            {
                fs.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite).CopyTo(stream);
                Assert.Equal(new byte[] { 5 }, stream.ToArray());
                // GetLength reads length(content) from the stored row, 1 here.
                Assert.Equal(1, fs.File.GetLength(path));
            }
        }
    }
}
