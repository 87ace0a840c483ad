/*
 * Builds a fixed-size, borderless launcher window that downloads or restores a client into a
 * chosen folder, starts either language build of it, and shows bilingual status text. The Download
 * and Update buttons each start a background thread (Fetch or Repair) that works through ZipSource
 * and ClientFetch. These threads report back through Say, SetBytes and SetProgress, which marshal
 * onto the UI thread, and they poll the volatile stop flag that Cancel sets. BeginJob must run on
 * the UI thread before a worker starts, and each worker ends with EndJob in a finally block, which
 * re-enables the buttons. Status text is kept as a code plus argument, so a language switch can
 * re-render whatever message is showing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ObbeDor
{
    sealed class MainForm : Form
    {
        /// <summary>
        /// Height in pixels of the dark strip below the splash art; the client height is the art
        /// height plus this value.
        /// </summary>
        const int DeckHeight = 148;

        readonly Label folder = new Label();
        readonly TextBox log = new TextBox();
        readonly LoadBar bar = new LoadBar();
        readonly GameButton fetch, check, playRu, playEn, cancel, browse;
        readonly LangSwitch langs = new LangSwitch();
        readonly Label status = new Label();
        /// <summary>
        /// The splash bitmap's own height sets where the deck starts, for layout, painting and
        /// WinterSnow.Attach alike.
        /// </summary>
        readonly Bitmap splash;
        readonly int artHeight;

        /// <summary>
        /// An empty string means no folder is chosen yet: the folder label then shows the
        /// "nofolder" phrase, and StartFetch falls back to the executable's directory.
        /// </summary>
        string clientRoot;
        /// <summary>
        /// Cursor position within the form at the last left-button press, used to drag the
        /// borderless window.
        /// </summary>
        Point drag;
        /// <summary>
        /// Set by Cancel, by BeginJob (cleared) and by Fits when space runs out; worker threads
        /// read it between steps and through the callbacks passed to ZipSource and ClientFetch,
        /// hence volatile.
        /// </summary>
        volatile bool stop;
        /// <summary>
        /// True from BeginJob until EndJob's queued block runs; StartFetch and StartRepair return
        /// early while it is set, so only one job runs at a time.
        /// </summary>
        volatile bool running;
        /// <summary>
        /// While true, Say drops any code that is neither a progress code nor a final one.
        /// </summary>
        volatile bool counting;
        bool english;
        /// <summary>
        /// The current status code and argument, kept so ApplyLanguage can re-render the status in
        /// the other language.
        /// </summary>
        string shown = "ready";
        string shownArg = "";
        /// <summary>
        /// The status code SetProgress reports under: "check" for Repair, switched to "fetch" and
        /// then "unpack" inside InstallLocal.
        /// </summary>
        string progressCode = "check";
        /// <summary>
        /// Byte count at the first SetBytes call of a download, or -1 before it; together with
        /// fetchStamp (a TickCount value) it gives the transfer rate.
        /// </summary>
        long fetchBase = -1;
        int fetchStamp;

        internal MainForm()
        {
            Text = "MIDAFEN";
            Icon = LoadIcon("MIDAFEN.ico");
            ShowIcon = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(6, 14, 29);
            splash = LoadBitmap("splash.png");
            artHeight = splash.Height;
            ClientSize = new Size(splash.Width, artHeight + DeckHeight);
            DoubleBuffered = true;
            string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
            // The executable's folder counts as the client folder only when a system_ru directory
            // already sits beside it.
            clientRoot = Directory.Exists(Path.Combine(exeDir, "system_ru")) ? exeDir : "";
            // Reads the saved language before the first ApplyLanguage call, so the window opens in
            // that language.
            english = LoadEnglish(exeDir);

            folder.ForeColor = Color.FromArgb(198, 224, 252);
            folder.BackColor = Color.Transparent;
            folder.AutoSize = false;
            folder.TextAlign = ContentAlignment.MiddleLeft;
            folder.Font = new Font("Georgia", 9.5f);
            status.ForeColor = Color.FromArgb(238, 246, 255);
            status.BackColor = Color.Transparent;
            status.AutoSize = false;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.Font = new Font("Georgia", 10f);

            // All buttons share these three bitmaps for their normal, hover and pressed looks.
            Bitmap face = LoadBitmap("btn.png");
            Bitmap over = LoadBitmap("btn_over.png");
            Bitmap down = LoadBitmap("btn_down.png");
            fetch = new GameButton(face, over, down, "Скачать клиент");
            fetch.Width = 196;
            fetch.Click += delegate { StartFetch(); };
            check = new GameButton(face, over, down, "Обновить");
            check.Width = 132;
            check.Click += delegate { StartRepair(); };
            playRu = new GameButton(face, over, down, "Играть RU");
            playRu.Width = 148;
            playRu.Click += delegate { Play("system_ru"); };
            playEn = new GameButton(face, over, down, "Играть EN");
            playEn.Width = 148;
            playEn.Click += delegate { Play("system_en"); };
            cancel = new GameButton(face, over, down, "Отмена");
            cancel.Width = 112;
            // Cancel only raises the flag; the running worker notices it at its next check and
            // reports "cancelled" itself.
            cancel.Click += delegate { stop = true; };
            browse = new GameButton(face, over, down, "Папка");
            browse.Width = 112;
            browse.Click += delegate { Browse(); };
            GameButton close = new GameButton(face, over, down, "X");
            close.Width = 52;
            close.Click += delegate { Close(); };
            GameButton mini = new GameButton(face, over, down, "–");
            mini.Width = 44;
            mini.Click += delegate { WindowState = FormWindowState.Minimized; };

            log.Multiline = true;
            log.ScrollBars = ScrollBars.Vertical;
            log.ReadOnly = true;
            log.BorderStyle = BorderStyle.None;
            log.BackColor = Color.FromArgb(16, 18, 28);
            log.ForeColor = Color.FromArgb(240, 205, 126);
            log.Font = new Font("Consolas", 9f);
            log.Visible = false;
            bar.Visible = true;

            langs.Picked += delegate(bool toEnglish) { SetEnglish(toEnglish); };
            // Runs after every button width is set, because the centred button row is computed
            // from those widths.
            LayoutControls(browse, close, mini);
            // Gives every control its text in the loaded language and turns the initial "ready"
            // code into visible status text.
            ApplyLanguage();

            // Pinning both minimum and maximum to the current size keeps the window at the
            // splash-derived size.
            MinimumSize = Size;
            MaximumSize = Size;
            KeyPreview = true;
            // With KeyPreview on, the form sees keys before the focused control: a bare N switches
            // to English and a bare R back, and those keys are then swallowed; any key held with
            // Alt or Ctrl, and any other key, passes through untouched.
            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Alt || e.Control)
                {
                    return;
                }
                if (e.KeyCode == Keys.N)
                {
                    SetEnglish(true);
                }
                else if (e.KeyCode == Keys.R)
                {
                    SetEnglish(false);
                }
                else
                {
                    return;
                }
                e.Handled = true;
                e.SuppressKeyPress = true;
            };
            Controls.Add(status);
            Controls.Add(folder);
            Controls.Add(browse);
            Controls.Add(mini);
            Controls.Add(close);
            Controls.Add(fetch);
            Controls.Add(check);
            Controls.Add(playRu);
            Controls.Add(playEn);
            Controls.Add(cancel);
            Controls.Add(log);
            Controls.Add(bar);
            Controls.Add(langs);
            // The window has no title bar, so it is dragged by its own surface: the press point is
            // remembered, and each move shifts the window by how far the cursor has travelled from
            // it.
            MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    drag = e.Location;
                }
            };
            MouseMove += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                // Because the window moves by the same amount, the cursor stays at the drag
                // offset, and e.X - drag.X stays near zero once the window catches up.
                Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y);
            };
            WinterSnow.Attach(this, artHeight);
        }

        // The promo image fills the top, folder and buttons sit on a dark deck below.
        void LayoutControls(GameButton browse, GameButton close, GameButton mini)
        {
            // Rows are placed from the top of the deck: status, then a 4-pixel load bar, then the
            // Folder button and path, then the button row at deck + 98.
            int deck = artHeight;
            status.SetBounds(28, deck + 14, ClientSize.Width - 56, 22);
            langs.SetBounds(24, 16, 250, 24);    // top left
            bar.SetBounds(28, deck + 40, ClientSize.Width - 56, 4);
            browse.SetBounds(28, deck + 52, browse.Width, 36);
            folder.SetBounds(152, deck + 56, ClientSize.Width - 180, 28);
            int top = deck + 98;
            int gap = 8;
            // Five buttons and four 8-pixel gaps: 196 + 132 + 148 + 148 + 112 + 32 = 768 pixels,
            // so a window 800 pixels wide starts the row at x = 16.
            int total = fetch.Width + check.Width + playRu.Width + playEn.Width + cancel.Width + gap * 4;
            int x = (ClientSize.Width - total) / 2;
            // A window narrower than the row would give a negative start; clamping keeps the first
            // button 8 pixels from the left edge.
            if (x < 8)
            {
                x = 8;
            }
            fetch.SetBounds(x, top, fetch.Width, 36);
            x += fetch.Width + gap;
            check.SetBounds(x, top, check.Width, 36);
            x += check.Width + gap;
            playRu.SetBounds(x, top, playRu.Width, 36);
            x += playRu.Width + gap;
            playEn.SetBounds(x, top, playEn.Width, 36);
            x += playEn.Width + gap;
            cancel.SetBounds(x, top, cancel.Width, 36);
            close.SetBounds(ClientSize.Width - 64, 12, 48, 30);
            mini.SetBounds(ClientSize.Width - 116, 12, 44, 30);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            int deck = artHeight;
            // The splash is drawn at the full client width over the art area, which matches its
            // own size because ClientSize was built from it.
            e.Graphics.DrawImage(splash, new Rectangle(0, 0, ClientSize.Width, deck));
            // A 40-pixel band across the seam fades from transparent to the deck colour, so the
            // art blends into the deck instead of ending on a hard edge.
            using (LinearGradientBrush join = new LinearGradientBrush(
                new Point(0, deck - 16), new Point(0, deck + 24),
                Color.FromArgb(0, 10, 24, 46), Color.FromArgb(255, 6, 14, 29)))
            {
                e.Graphics.FillRectangle(join, 0, deck - 16, ClientSize.Width, 40);
            }
            // Fills the rest of the deck with a slight downward darkening that starts at the same
            // colour the seam band ends on, which is also the form's BackColor.
            using (LinearGradientBrush foot = new LinearGradientBrush(
                new Point(0, deck + 24), new Point(0, ClientSize.Height),
                Color.FromArgb(6, 14, 29), Color.FromArgb(4, 10, 22)))
            {
                e.Graphics.FillRectangle(foot, 0, deck + 24, ClientSize.Width, ClientSize.Height - (deck + 24));
            }
        }

        /// <summary>
        /// Reads an image embedded in the assembly under this exact manifest name; the form's
        /// constructor needs every image it asks for, so a missing one stops the window from being
        /// built.
        /// </summary>
        static Bitmap LoadBitmap(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new InvalidDataException("Missing " + name + " in the build");
                }
                using (Bitmap source = new Bitmap(stream))
                {
                    return new Bitmap(source);    // detach from the stream, GDI+ keeps reading it lazily
                }
            }
        }

        /// <summary>
        /// Same pattern as LoadBitmap, but the result is fixed at 32 by 32 pixels.
        /// </summary>
        static Icon LoadIcon(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new InvalidDataException("Missing " + name + " in the build");
                }
                using (Icon source = new Icon(stream))
                {
                    return new Icon(source, 32, 32);    // detaches it from the stream
                }
            }
        }

        void Browse()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                // Opens the dialog at the current client folder; if the user cancels, the folder
                // and its label stay as they were.
                dialog.SelectedPath = clientRoot;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    clientRoot = dialog.SelectedPath;
                    folder.Text = clientRoot;
                }
            }
        }

        /// <summary>
        /// Starts the client executable inside the chosen language subfolder of the client root,
        /// with that subfolder as the working directory. If the file is absent, the status shows
        /// "missing" with the full path instead.
        /// </summary>
        void Play(string system)
        {
            string exe = Path.Combine(clientRoot, system, "L2.exe");
            if (!File.Exists(exe))
            {
                Say("missing", exe);
                return;
            }
            ProcessStartInfo start = new ProcessStartInfo(exe);
            start.WorkingDirectory = Path.GetDirectoryName(exe);
            Process.Start(start);
        }

        /// <summary>
        /// Runs on the UI thread before a worker thread starts: it clears the cancel flag, turns on
        /// progress filtering, resets the rate baseline and empties the bar. Every button except
        /// Cancel, Close and minimise is disabled until EndJob.
        /// </summary>
        void BeginJob(string code)
        {
            stop = false;
            running = true;
            counting = true;
            progressCode = code;
            fetchBase = -1;
            bar.Amount = 0;
            fetch.Enabled = false;
            check.Enabled = false;
            playRu.Enabled = false;
            playEn.Enabled = false;
            browse.Enabled = false;
        }

        /// <summary>
        /// Called from worker threads in their finally blocks. BeginInvoke queues the reset without
        /// making the worker wait for it, and the check skips it when the window has no handle.
        /// </summary>
        void EndJob()
        {
            if (!IsHandleCreated)
            {
                return;
            }
            BeginInvoke(new Action(delegate
            {
                running = false;
                counting = false;
                // A cancelled or refused job leaves the bar where it stopped; only an uncancelled
                // job shows it full.
                if (!stop)
                {
                    bar.Amount = 1;
                }
                fetch.Enabled = true;
                check.Enabled = true;
                playRu.Enabled = true;
                playEn.Enabled = true;
                browse.Enabled = true;
            }));
        }

        /// <summary>
        /// Either language build's executable is enough to count the client as present.
        /// </summary>
        static bool ClientInstalled(string root)
        {
            return File.Exists(Path.Combine(root, "system_ru", "L2.exe"))
                || File.Exists(Path.Combine(root, "system_en", "L2.exe"));
        }

        /// <summary>
        /// Deletion is best effort: errors are swallowed, so callers clearing leftover download
        /// files can go on when a file is locked or already gone.
        /// </summary>
        static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Chooses between three cases. If the client is installed and the ready marker exists,
        /// leftover archive pieces are removed and nothing is downloaded. If the client is
        /// installed and no archive pieces exist, the install is only reported. Otherwise a fetch
        /// runs, which also resumes an install that left pieces behind without writing the marker.
        /// </summary>
        void StartFetch()
        {
            if (running)
            {
                return;
            }
            if (clientRoot.Length == 0)
            {
                clientRoot = Path.GetDirectoryName(Application.ExecutablePath);
            }
            folder.Text = clientRoot;
            Directory.CreateDirectory(clientRoot);
            string zip = Path.Combine(clientRoot, "zenrezo-client.zip");
            string part = zip + ".part";
            string ready = Path.Combine(clientRoot, "zenrezo-client.ready");
            // A whole archive, a partial download or its map file all mean an earlier install did
            // not finish.
            bool pending = File.Exists(zip) || File.Exists(part) || File.Exists(part + ".map");
            if (ClientInstalled(clientRoot) && File.Exists(ready))
            {
                TryDelete(zip);
                TryDelete(zip + ".token");
                TryDelete(part);
                TryDelete(part + ".map");
                Show("haveclient", "");
                return;
            }
            if (ClientInstalled(clientRoot) && !pending)
            {
                Show("haveclient", "");
                return;
            }
            BeginJob("fetch");
            Show("fetch", "");
            // The folder is copied into a local variable so a later change through Browse does not
            // reach the running thread.
            string root = clientRoot;
            Thread work = new Thread(delegate() { Fetch(root); });
            work.IsBackground = true;
            work.Start();
        }

        /// <summary>
        /// The worker repairs whatever folder was current at the click, passed by value for the
        /// same reason as in StartFetch.
        /// </summary>
        void StartRepair()
        {
            string root = clientRoot;
            if (running)
            {
                return;
            }
            if (!Directory.Exists(root))
            {
                Say("noclient", "");
                return;
            }
            BeginJob("check");
            Show("check", "0/0");
            Thread work = new Thread(delegate() { Repair(root); });
            work.IsBackground = true;
            work.Start();
        }

        // The site's archive first, a copy on disk when the site has none.
        void Repair(string root)
        {
            try
            {
                StringBuilder probeLog = new StringBuilder();
                long size = ZipSource.ProbeRemote("https://updates.example/downloads/clients/zenrezo-client.zip", probeLog);
                ZipSource source = null;
                if (size > 0)
                {
                    source = ZipSource.OpenRemote("https://updates.example/downloads/clients/zenrezo-client.zip", size);
                    // While counting is on, Say drops the "site" code, so this line does not show
                    // during the job.
                    Say("site", size.ToString());
                }
                else
                {
                    string found = ZipSource.FindLocalZip(root);
                    if (found == null)
                    {
                        found = ZipSource.FindLocalZip(Path.GetDirectoryName(Application.ExecutablePath));
                    }
                    if (found == null)
                    {
                        throw new InvalidDataException("noarchive");
                    }
                    source = ZipSource.OpenFile(found);
                    Say("local", Path.GetFileName(found));
                }
                using (source)
                {
                    Say("reading", "");
                    source.ReadIndex();
                    Say("count", source.Entries.Count.ToString());
                    // The return value is a count of files, shown in the "done" message. The
                    // callbacks report each downloaded name, drive the progress bar under the
                    // "check" code, and let ZipSource see a cancel request.
                    int files = source.Repair(root,
                        delegate(string name) { Say("download", name); },
                        SetProgress,
                        delegate() { return stop; });
                    if (stop)
                    {
                        Say("cancelled", "");
                    }
                    else
                    {
                        Say("done", files.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // Turning counting off first means nothing still running is filtered once the job
                // has failed.
                counting = false;
                Say(e.Message == "noarchive" ? "noarchive" : "error", e.Message);
            }
            finally
            {
                EndJob();
            }
        }

        // Downloads the client archive after checking the disk has room, or takes a copy on disk when
        // the site has none, and unpacks it into the client root.
        //   zenrezo-client.zip            the archive
        //   zenrezo-client.ready          written once the install has finished
        void Fetch(string root)
        {
            // Paths are rebuilt from the captured root rather than read from clientRoot, which the
            // UI thread may change.
            string zip = Path.Combine(root, "zenrezo-client.zip");
            string ready = Path.Combine(root, "zenrezo-client.ready");
            try
            {
                string url = "https://updates.example/downloads/clients/zenrezo-client.zip";
                string token = "";
                long size;
                // Any probe failure counts as "no remote archive" (size -1), so the local-archive
                // branch takes over.
                try { size = ClientFetch.Probe(url, out token); } catch (Exception) { size = -1; }
                if (stop)
                {
                    Say("cancelled", "");
                    return;
                }
                if (size > 0)
                {
                    Say("reading", "");
                    // Reads the remote archive's index before downloading, so the space check can
                    // include the unpacked size.
                    long unpacked = UnpackedSize(url, size);
                    if (stop)
                    {
                        Say("cancelled", "");
                        return;
                    }
                    // When Fits refuses, it has already set stop and shown "nospace", so the job
                    // ends without a "cancelled" message.
                    if (!Fits(root, zip, size, unpacked))
                    {
                        return;
                    }
                    // The download is skipped when ClientFetch.Fresh returns true for the file on
                    // disk, the probed size and the token.
                    if (!ClientFetch.Fresh(zip, size, token))
                    {
                        ClientFetch.Save(url, size, zip, token,
                            delegate(long a, long b) { SetBytes(a, b); },
                            delegate() { return stop; });
                    }
                    if (stop)
                    {
                        Say("cancelled", "");
                        return;
                    }
                    // Installing from a downloaded archive passes the URL, which lets InstallLocal
                    // download it again once if it will not open and delete it afterwards.
                    InstallLocal(root, zip, url, ready);
                }
                else
                {
                    string found = ZipSource.FindLocalZip(root);
                    if (found == null)
                    {
                        found = ZipSource.FindLocalZip(Path.GetDirectoryName(Application.ExecutablePath));
                    }
                    if (found == null)
                    {
                        throw new InvalidDataException("noarchive");
                    }
                    Say("local", Path.GetFileName(found));
                    // A local archive is installed with no URL, so it gets no retry and is kept
                    // after the install.
                    InstallLocal(root, found, null, ready);
                }
            }
            catch (Exception e)
            {
                // A failure raised after Cancel, or one whose message is "cancelled", is reported
                // as a cancellation, not an error.
                if (stop || e.Message == "cancelled")
                {
                    Say("cancelled", "");
                }
                else
                {
                    counting = false;
                    Say(e.Message == "noarchive" ? "noarchive" : "error", e.Message);
                }
            }
            finally
            {
                EndJob();
            }
        }

        // Total size of the files in the remote archive.
        static long UnpackedSize(string url, long remote)
        {
            using (ZipSource source = ZipSource.OpenRemote(url, remote))
            {
                source.ReadIndex();
                long total = 0;
                foreach (ZipEntry entry in source.Entries.Values)
                {
                    if (!entry.IsDirectory)
                    {
                        total += entry.Size;
                    }
                }
                return total;
            }
        }

        // Free space must cover what is left of the download, the unpacked files and 64 MB of headroom.
        bool Fits(string root, string zipPath, long remote, long unpacked)
        {
            try
            {
                string drive = Path.GetPathRoot(Path.GetFullPath(root));
                DriveInfo info = new DriveInfo(drive);
                long have = 0;
                if (File.Exists(zipPath))
                {
                    have = new FileInfo(zipPath).Length;
                }
                string part = zipPath + ".part";
                if (File.Exists(part))
                {
                    long left = new FileInfo(part).Length;
                    if (left > have)
                    {
                        have = left;
                    }
                }
                if (have > remote)
                {
                    have = remote;
                }
                long need = remote - have + unpacked + 64L * 1024 * 1024;
                if (info.AvailableFreeSpace >= need)
                {
                    return true;
                }
                // Setting stop ends the job early and leaves the bar unfilled; counting is cleared
                // first, although "nospace" is a final code that Say shows in any case.
                counting = false;
                stop = true;
                // Both amounts travel in one argument split by '|', which SpacePhrase takes apart.
                Say("nospace", ClientFetch.Volume(info.AvailableFreeSpace) + "|" + ClientFetch.Volume(need));
                return false;
            }
            catch (Exception)
            {
                // An unreadable volume is not grounds to stop a user with room to spare.
                return true;
            }
        }

        /// <summary>
        /// At most two passes. The first opens the archive on disk. If reading its index fails and
        /// a URL was given, the second pass deletes the archive and its token, probes the URL
        /// again, downloads a fresh copy and tries once more. Only an index failure leads to a
        /// retry; a failure in OpenFile or Install passes straight up to Fetch.
        /// </summary>
        void InstallLocal(string root, string zipPath, string remoteUrl, string readyPath)
        {
            Exception first = null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (attempt == 1)
                {
                    // The archive would not open: throw it away and download it again.
                    if (string.IsNullOrEmpty(remoteUrl) || first == null)
                    {
                        // A local archive, with no URL, cannot be downloaded again, so its index
                        // error is raised as it stands.
                        throw first;
                    }
                    TryDelete(zipPath);
                    TryDelete(zipPath + ".token");
                    string fresh;
                    long size = ClientFetch.Probe(remoteUrl, out fresh);
                    if (size <= 0)
                    {
                        throw first;
                    }
                    // The re-download reports byte progress under "fetch" and restarts the rate
                    // measurement from its own first chunk.
                    progressCode = "fetch";
                    fetchBase = -1;
                    ClientFetch.Save(remoteUrl, size, zipPath, fresh,
                        delegate(long a, long b) { SetBytes(a, b); },
                        delegate() { return stop; });
                    if (stop)
                    {
                        Say("cancelled", "");
                        return;
                    }
                }
                progressCode = "unpack";
                using (ZipSource source = ZipSource.OpenFile(zipPath))
                {
                    try
                    {
                        Say("reading", "");
                        source.ReadIndex();
                        first = null;
                    }
                    catch (Exception e)
                    {
                        first = e;
                        // Leaving the using block through continue disposes the archive before the
                        // retry deletes it.
                        continue;
                    }
                    Say("count", source.Entries.Count.ToString());
                    int installed = source.Install(root, zipPath, remoteUrl,
                        delegate(string name) { Say("unpack", name); },
                        SetProgress,
                        delegate() { return stop; });
                    if (stop)
                    {
                        Say("cancelled", "");
                        return;
                    }
                    // The marker is written only after a complete, uncancelled install; StartFetch
                    // uses it together with an installed executable to skip further downloads.
                    File.WriteAllText(readyPath, "ok", new UTF8Encoding(false));
                    // A downloaded archive and its resume files are removed once installed; a
                    // local archive the user supplied is kept.
                    if (!string.IsNullOrEmpty(remoteUrl))
                    {
                        TryDelete(zipPath);
                        TryDelete(zipPath + ".token");
                        TryDelete(zipPath + ".part");
                        TryDelete(zipPath + ".part.map");
                    }
                    Say("done", installed.ToString());
                    return;
                }
            }
            // Reached only when the second pass also failed to read the index; the error from that
            // later attempt is the one raised.
            if (first != null)
            {
                throw first;
            }
        }

        /// <summary>
        /// Called on the download thread. The first call of a download records its byte count and
        /// time, so bytes resumed from disk do not inflate the rate. Example: the first report at
        /// 300 MB, then 320 MB two seconds later, gives 20 MB over 2 s = 10.0 MB/s.
        /// </summary>
        void SetBytes(long got, long all)
        {
            if (!IsHandleCreated || all <= 0)
            {
                return;
            }
            if (fetchBase < 0)
            {
                fetchBase = got;    // the resume offset does not count toward the rate
                fetchStamp = Environment.TickCount;
            }
            long moved = got - fetchBase;
            int spent = Environment.TickCount - fetchStamp;
            string speed = "";
            // Under half a second the figure would swing too much, so no rate is shown until then.
            if (spent > 500 && moved > 0)
            {
                double mb = moved / 1048576.0 / (spent / 1000.0);
                speed = "   " + mb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB/s";
            }
            float value = (float)((double)got / all);
            string arg = ClientFetch.Volume(got) + " / " + ClientFetch.Volume(all) + speed;
            // Invoke blocks the download thread until the bar and status are updated, so progress
            // updates cannot queue up faster than the window shows them.
            Invoke(new Action(delegate
            {
                bar.Amount = value;
                Show("fetch", arg);
            }));
        }

        /// <summary>
        /// Called on worker threads for file counts. Example: 37 of 120 with a name gives a bar at
        /// about 0.31 and the argument "37/120  name", shown under the current progressCode.
        /// </summary>
        void SetProgress(int done, int total, string name)
        {
            if (!IsHandleCreated || total <= 0)
            {
                return;
            }
            float value = (float)done / total;
            string arg = done + "/" + total;
            if (!string.IsNullOrEmpty(name))
            {
                arg = arg + "  " + name;
            }
            // The code is read before marshalling, so the message uses the phase that was current
            // when the count was reported.
            string code = progressCode;
            Invoke(new Action(delegate
            {
                bar.Amount = value;
                Show(code, arg);
            }));
        }

        internal void UseEnglish()
        {
            SetEnglish(true);
        }

        /// <summary>
        /// The Download and Update button texts and the status, joined by " | ".
        /// </summary>
        internal string CaptionLine
        {
            get { return fetch.Text + " | " + check.Text + " | " + status.Text; }
        }

        /// <summary>
        /// When the language is unchanged and the status already has text, the texts are refreshed
        /// but the choice is not saved again; otherwise the new choice is applied and written to
        /// disk.
        /// </summary>
        void SetEnglish(bool value)
        {
            if (english == value && status.Text != null && status.Text.Length > 0)
            {
                ApplyLanguage();
                return;
            }
            english = value;
            ApplyLanguage();
            SaveEnglish();
        }

        /// <summary>
        /// Sets every translatable text from the current language flag, and re-renders the status
        /// from the stored code and argument, so a message on screen is translated rather than
        /// reset.
        /// </summary>
        void ApplyLanguage()
        {
            langs.English = english;
            fetch.Text = english ? "Download" : "Скачать клиент";
            check.Text = english ? "Update" : "Обновить";
            playRu.Text = english ? "Play RU" : "Играть RU";
            playEn.Text = english ? "Play EN" : "Играть EN";
            cancel.Text = english ? "Cancel" : "Отмена";
            browse.Text = english ? "Folder" : "Папка";
            folder.Text = clientRoot.Length == 0 ? Phrase("nofolder", "") : clientRoot;
            status.Text = Phrase(shown, shownArg);
        }

        /// <summary>
        /// UI thread only: it stores the code and argument for later re-rendering before turning
        /// them into status text; a null argument is stored as empty.
        /// </summary>
        void Show(string code, string arg)
        {
            shown = code;
            shownArg = arg ?? "";
            status.Text = Phrase(shown, shownArg);
        }

        void Say(string code, string arg)
        {
            if (!IsHandleCreated)
            {
                return;
            }
            // Waits for the window: Mono runs a backlog of queued calls out of order.
            Invoke(new Action(delegate
            {
                // Final codes end or refuse an operation and are always shown, even while a job is
                // counting.
                bool final = code == "done" || code == "cancelled" || code == "missing" || code == "noclient"
                    || code == "noarchive" || code == "error" || code == "nospace" || code == "haveclient";
                // Codes that are neither progress nor final, such as "site", are dropped while a
                // job runs.
                if (counting && code != "check" && code != "download" && code != "fetch"
                    && code != "unpack" && code != "reading" && code != "count" && code != "local" && !final)
                {
                    return;    // progress lines own the status while a job runs
                }
                Show(code, arg);
            }));
        }

        /// <summary>
        /// Maps a status code to a sentence in the current language, with the argument appended. An
        /// unknown code, "error" among them, returns the argument on its own, so an exception
        /// message is shown as it stands.
        /// </summary>
        string Phrase(string code, string arg)
        {
            if (arg == null)
            {
                arg = "";
            }
            if (english)
            {
                if (code == "ready") return "Ready";
                if (code == "nofolder") return "Folder not selected";
                if (code == "check") return "Checking files: " + arg;
                if (code == "missing") return "Not found: " + arg;
                if (code == "noclient") return "Client folder was not found.";
                if (code == "site") return "Site, " + arg + " bytes";
                if (code == "noarchive") return "The site has no client archive. Put zenrezo-client.zip next to the launcher.";
                if (code == "local") return "Local archive: " + arg;
                if (code == "reading") return "Reading the archive...";
                if (code == "count") return "Files in archive: " + arg;
                if (code == "cancelled") return "Cancelled.";
                if (code == "done") return "Done. Files restored: " + arg;
                if (code == "download") return "Downloading " + arg;
                if (code == "fetch") return arg.Length == 0 ? "Downloading the client..." : "Downloading the client: " + arg;
                if (code == "unpack") return "Unpacking: " + arg;
                if (code == "haveclient") return "The client is already installed. Press Update to check files.";
                if (code == "nospace")
                    return SpacePhrase("Not enough disk space. ", "Free ", ", required ", arg);
                return arg;
            }
            if (code == "ready") return "Готово";
            if (code == "nofolder") return "Папка не выбрана";
            if (code == "check") return "Проверка файлов: " + arg;
            if (code == "missing") return "Не найден: " + arg;
            if (code == "noclient") return "Папка клиента не найдена.";
            if (code == "site") return "Сайт, " + arg + " байт";
            if (code == "noarchive") return "На сайте нет архива клиента. Положите zenrezo-client.zip рядом с лаунчером.";
            if (code == "local") return "Локальный архив: " + arg;
            if (code == "reading") return "Читаю архив...";
            if (code == "count") return "Файлов в архиве: " + arg;
            if (code == "cancelled") return "Отменено.";
            if (code == "done") return "Готово. Восстановлено файлов: " + arg;
            if (code == "download") return "Загрузка " + arg;
            if (code == "fetch") return arg.Length == 0 ? "Скачивание клиента..." : "Скачивание клиента: " + arg;
            if (code == "unpack") return "Распаковка: " + arg;
            if (code == "haveclient") return "Клиент уже установлен. Для проверки файлов нажмите «Обновить».";
            if (code == "nospace")
                return SpacePhrase("Недостаточно места. ", "Свободно ", ", нужно ", arg);
            return arg;
        }

        /// <summary>
        /// Splits "free|need" at the first '|'. For "A|B" the English form is "Not enough disk
        /// space. Free A, required B". Without a pipe, the whole argument counts as the free amount
        /// and the needed part is empty.
        /// </summary>
        static string SpacePhrase(string prefix, string freeLabel, string needLabel, string arg)
        {
            string free = arg;
            string need = "";
            int pipe = arg.IndexOf('|');
            if (pipe >= 0)
            {
                free = arg.Substring(0, pipe);
                need = arg.Substring(pipe + 1);
            }
            return prefix + freeLabel + free + needLabel + need;
        }

        /// <summary>
        /// The language file sits beside the executable. Only the trimmed text "en" selects
        /// English; a missing file, any other content or a read error gives the other language.
        /// </summary>
        static bool LoadEnglish(string exeDir)
        {
            try
            {
                string path = Path.Combine(exeDir, "launcher-lang.txt");
                if (!File.Exists(path))
                {
                    return false;
                }
                string code = File.ReadAllText(path).Trim();
                return code == "en";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes "en" or "ru" next to the executable; a failed write is ignored, so the choice
        /// only lasts for this session.
        /// </summary>
        void SaveEnglish()
        {
            try
            {
                string exeDir = Path.GetDirectoryName(Application.ExecutablePath);
                File.WriteAllText(Path.Combine(exeDir, "launcher-lang.txt"), english ? "en" : "ru");
            }
            catch (Exception)
            {
            }
        }
    }
}
