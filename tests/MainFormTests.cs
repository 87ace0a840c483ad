/*
 * Runs MainForm's private handlers against the site's archive through Launcher and checks the
 * status caption and the files left under the client folder. The tests cover the saved language
 * choice, a one-time install, cancel and resume, and a broken archive fetched again. They also
 * cover a local archive installed and kept, Update restoring only changed files, and Play starting
 * L2.exe in its own folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObbeDor
{
    public sealed class MainFormTests
    {
        [Fact]
        public void StartsInRussianAndKeepsEnglishForTheNextStart()
        {
            string saved = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "launcher-lang.txt");
            // With no saved choice the form starts in Russian; UseEnglish writes "en" to this file
            // and a new form reads it back.
            File.Delete(saved);
            MainForm form = new MainForm();
            Assert.Equal("Скачать клиент | Обновить | Готово", form.CaptionLine);
            form.UseEnglish();
            Assert.Equal("Download | Update | Ready", form.CaptionLine);
            Assert.Equal("en", File.ReadAllText(saved));
            Assert.Equal("Download | Update | Ready", new MainForm().CaptionLine);
        }

        [Fact]
        public void DownloadInstallsTheClientFromTheSiteOnce()
        {
            string root = Launcher.TempFolder();
            MainForm form = Launcher.Open(root);
            Launcher.Call(form, "StartFetch");
            // The site's archive holds six files, so a full install reports six.
            Assert.EndsWith("Done. Files restored: 6", Launcher.WaitFor(form, "Done."));
            Assert.True(File.Exists(Path.Combine(root, "zenrezo-client.ready")));
            Assert.True(File.Exists(Path.Combine(root, "system_ru", "L2.exe")));
            Assert.Empty(Directory.GetFiles(root, "zenrezo-client.zip*"));
            Launcher.Call(form, "StartFetch");
            // The ready marker from the first run makes a second StartFetch refuse rather than
            // download again.
            Assert.EndsWith("The client is already installed. Press Update to check files.", form.CaptionLine);
        }

        [Fact]
        public void CancelStopsADownloadThatTheNextRunFinishes()
        {
            string root = Launcher.TempFolder();
            MainForm form = Launcher.Open(root);
            Launcher.Call(form, "StartFetch");
            object cancel = typeof(MainForm).GetField("cancel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            // OnClick is protected, so the cancel control's click is raised through reflection
            // while the download runs.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cancel, new object[] { EventArgs.Empty });
            Assert.EndsWith("Cancelled.", Launcher.WaitFor(form, "Cancelled."));
            Assert.False(File.Exists(Path.Combine(root, "zenrezo-client.ready")));
            Launcher.Call(form, "StartFetch");
            Assert.EndsWith("Done. Files restored: 6", Launcher.WaitFor(form, "Done."));
        }

        [Fact]
        public void AnArchiveThatWillNotOpenIsDownloadedAgain()
        {
            string root = Launcher.TempFolder();
            string zip = Path.Combine(root, "zenrezo-client.zip");
            string token;
            long size = ClientFetch.Probe(Launcher.Url, out token);
            // A zero-filled file of the served length, paired with the served token, passes as a
            // finished download; it has no end record, so opening it fails and the form downloads
            // anew and then removes the file.
            File.WriteAllBytes(zip, new byte[size]);
            File.WriteAllText(zip + ".token", token);
            MainForm form = Launcher.Open(root);
            Launcher.Call(form, "StartFetch");
            Assert.EndsWith("Done. Files restored: 6", Launcher.WaitFor(form, "Done."));
            Assert.False(File.Exists(zip));
        }

        [Fact]
        public void DownloadWithALocalArchiveUnpacksAndKeepsIt()
        {
            string root = Launcher.TempFolder();
            string zip = ZipSourceTests.MakeZip(root);
            MainForm form = Launcher.Open(root);
            // The arguments are the root, the local archive, no remote URL and the ready marker
            // path; both entries from MakeZip count as restored.
            Launcher.Call(form, "InstallLocal", root, zip, null, Path.Combine(root, "zenrezo-client.ready"));
            Assert.EndsWith("Done. Files restored: 2", Launcher.WaitFor(form, "Done."));
            Assert.Equal("packed packed packed", File.ReadAllText(Path.Combine(root, "data", "packed.txt")));
            Assert.True(File.Exists(zip));
            Assert.True(File.Exists(Path.Combine(root, "zenrezo-client.ready")));
        }

        [Fact]
        public void UpdateRestoresMissingAndChangedFilesOnly()
        {
            string root = Launcher.InstalledClient();
            string map = Path.Combine(root, "maps", "world.txt");
            string text = File.ReadAllText(map);
            File.Delete(Path.Combine(root, "system_en", "l2.ini"));
            File.WriteAllText(map, new string('x', text.Length));    // same length, other CRC-32
            MainForm form = Launcher.Open(root);
            Launcher.Call(form, "StartRepair");
            // Two are restored, the deleted l2.ini and the rewritten world.txt; untouched files
            // are not counted.
            Assert.EndsWith("Done. Files restored: 2", Launcher.WaitFor(form, "Done."));
            Assert.Equal(text, File.ReadAllText(map));
            Assert.True(File.Exists(Path.Combine(root, "system_en", "l2.ini")));

            // A root that does not exist ends at a not-found status instead of a repair.
            form = Launcher.Open(Path.Combine(root, "absent"));
            Launcher.Call(form, "StartRepair");
            Assert.EndsWith("Client folder was not found.", Launcher.WaitFor(form, "not found"));
        }

        [Fact]
        public void PlayStartsTheClientInItsOwnFolder()
        {
            string root = Launcher.InstalledClient();
            string system = Path.Combine(root, "system_ru");
            MainForm form = Launcher.Open(root);
            Launcher.Call(form, "Play", "system_ru");
            string started = Path.Combine(system, "started.txt");
            // Polls up to 300 times at 100 ms, 30 seconds in all, for the file the started client
            // writes with its working folder.
            for (int i = 0; i < 300 && !File.Exists(started); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(system, File.ReadAllText(started));

            // With L2.exe removed, Play reports the full missing path.
            File.Delete(Path.Combine(root, "system_en", "L2.exe"));
            Launcher.Call(form, "Play", "system_en");
            Assert.EndsWith("Not found: " + Path.Combine(root, "system_en", "L2.exe"), Launcher.WaitFor(form, "Not found"));
        }
    }
}
