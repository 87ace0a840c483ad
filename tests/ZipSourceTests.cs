/*
 * Builds small archives with ZipArchive and checks how ZipSource fails in three cases. These are a
 * damaged entry with no site to fall back on, an entry name that climbs out of the root, and a
 * file that is not an archive at all.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace ObbeDor
{
    public sealed class ZipSourceTests
    {
        // A local archive with two deflated entries in subfolders (the site's archive has the stored one).
        internal static string MakeZip(string folder)
        {
            // The same file name FindLocalZip looks for.
            string zip = Path.Combine(folder, "zenrezo-client.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                Put(archive, "system_ru/l2.ini", "[Engine]");
                Put(archive, "data/packed.txt", "packed packed packed");
            }
            return zip;
        }

        static void Put(ZipArchive archive, string name, string text)
        {
            // Disposing the writer closes the entry stream, which ZipArchive requires before
            // another entry can be created.
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }

        [Fact]
        public void ADamagedEntryWithoutTheSiteThrowsNamingIt()
        {
            string folder = Launcher.TempFolder();
            string zip = MakeZip(folder);
            byte[] bytes = File.ReadAllBytes(zip);
            // IndexOf finds the name's first occurrence, in its local header, because the central
            // directory copy comes after all entry data; at is the index just past it.
            int at = Encoding.ASCII.GetString(bytes).IndexOf("data/packed.txt") + "data/packed.txt".Length;
            bytes[at + 1] ^= 0xFF;    // the first local header names it, its data follows
            File.WriteAllBytes(zip, bytes);
            using (ZipSource source = ZipSource.OpenFile(zip))
            {
                source.ReadIndex();
                InvalidDataException e = Assert.Throws<InvalidDataException>(delegate()
                {
                    // With no remote URL, Install rethrows the failure and names both the entry
                    // and the archive.
                    source.Install(folder, zip, null, delegate(string name) { },
                        delegate(int done, int total, string name) { }, delegate() { return false; });
                });
                Assert.Contains("data/packed.txt", e.Message);
                Assert.Contains(zip, e.Message);
            }
        }

        [Fact]
        public void AnEntryOutsideTheRootIsNeitherInstalledNorRepaired()
        {
            string folder = Launcher.TempFolder();
            string root = Path.Combine(folder, "client");
            string zip = Path.Combine(folder, "zenrezo-client.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // With root folder/client, this name resolves to folder/escape.txt, outside the
                // root prefix, so Inside throws before anything is written.
                Put(archive, "../escape.txt", "outside");
            }
            using (ZipSource source = ZipSource.OpenFile(zip))
            {
                source.ReadIndex();
                Assert.Throws<InvalidDataException>(delegate()
                {
                    source.Install(root, zip, null, delegate(string name) { },
                        delegate(int done, int total, string name) { }, delegate() { return false; });
                });
                Assert.Throws<InvalidDataException>(delegate()
                {
                    // Repair runs Inside before checking the file, so it throws too.
                    source.Repair(root, delegate(string name) { },
                        delegate(int done, int total, string name) { }, delegate() { return false; });
                });
            }
            Assert.False(File.Exists(Path.Combine(folder, "escape.txt")));
        }

        [Fact]
        public void AFileThatIsNoZipFailsReadIndex()
        {
            string path = Path.Combine(Launcher.TempFolder(), "zenrezo-client.zip");
            // These 24 bytes form the whole tail; the scan tries offsets 2, 1 and 0, finds no end
            // record and throws.
            File.WriteAllText(path, "not a zip archive at all");
            using (ZipSource source = ZipSource.OpenFile(path))
            {
                Assert.Throws<InvalidDataException>(delegate() { source.ReadIndex(); });
            }
        }
    }
}
