/*
 * Helpers shared by the MainForm tests: a form with its private clientRoot set, private methods
 * called by name, a wait that pumps window messages, fresh temp folders, and a client unpacked
 * straight from the site's archive. Parallelization is off for the assembly, so forms and files
 * are used by one test at a time.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObbeDor
{
    // Drives MainForm as the program joins it: its private handlers by name, its status through CaptionLine.
    static class Launcher
    {
        internal const string Url = "https://updates.example/downloads/clients/zenrezo-client.zip";

        internal static MainForm Open(string root)
        {
            MainForm form = new MainForm();
            Assert.NotEqual(IntPtr.Zero, form.Handle);    // Say posts to the window
            form.UseEnglish();
            // The field is set by name, so renaming clientRoot breaks the tests only at run time.
            typeof(MainForm).GetField("clientRoot", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, root);
            return form;
        }

        internal static void Call(MainForm form, string name, params object[] args)
        {
            // An unknown name makes GetMethod return null and Invoke throw; exceptions from the
            // method arrive wrapped in TargetInvocationException.
            typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }

        // Pumps the window's events until the status holds text and no job runs.
        internal static string WaitFor(MainForm form, string text)
        {
            FieldInfo running = typeof(MainForm).GetField("running", BindingFlags.Instance | BindingFlags.NonPublic);
            DateTime deadline = DateTime.Now.AddSeconds(60);
            // Gives up after 60 seconds and returns the caption anyway, so the caller's assertion
            // shows what the status said.
            while ((!form.CaptionLine.Contains(text) || (bool)running.GetValue(form)) && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return form.CaptionLine;
        }

        internal static string TempFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "midafen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // The site's client unpacked into a new folder.
        internal static string InstalledClient()
        {
            string root = TempFolder();
            string token;
            using (ZipSource site = ZipSource.OpenRemote(Url, ClientFetch.Probe(Url, out token)))
            {
                site.ReadIndex();
                // With a null remote URL, any damaged entry throws instead of being fetched again.
                site.Install(root, Url, null, delegate(string name) { },
                    delegate(int done, int total, string name) { }, delegate() { return false; });
            }
            return root;
        }
    }
}
