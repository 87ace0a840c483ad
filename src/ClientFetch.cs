/*
 * Downloads a large archive with resume support and decides whether a finished copy is still
 * current. Probe sends a HEAD request for the length and a validator token. Fresh compares that
 * pair with the finished zip and the token saved beside it. Save streams the body into the .part
 * file, writes a checkpoint to the map file, and renames .part to the zip only once the byte count
 * matches. A later Save picks up from that checkpoint. Volume formats byte counts for display.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;

namespace ObbeDor
{
    // Downloads the client archive from the site into zip + ".part", resumable through zip + ".part.map".
    static class ClientFetch
    {
        /// <summary>
        /// Both the map checkpoint and the progress callback fire at most once per 1,048,576 new
        /// bytes, so a 5 MiB download reports about five times before the final call.
        /// </summary>
        const int ReportEvery = 1024 * 1024;

        // The archive's length; token is its ETag, or its Last-Modified where it has none.
        internal static long Probe(string url, out string token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // HEAD returns the headers without the body, so the length and token cost no transfer.
            request.Method = "HEAD";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                token = response.Headers["ETag"];
                if (string.IsNullOrEmpty(token))
                {
                    token = response.Headers["Last-Modified"] ?? "";
                }
                return response.ContentLength;
            }
        }

        // The map holds the token on its first line and the bytes of .part that are on disk on its second.
        internal static void Save(string url, long size, string zip, string token,
            Action<long, long> progress, Func<bool> stop)
        {
            string part = zip + ".part";
            string map = part + ".map";
            long got = 0;
            // Resuming needs both files; if either is missing, got stays 0 and the download starts
            // at byte zero.
            if (File.Exists(part) && File.Exists(map))
            {
                string[] lines = File.ReadAllLines(map);
                // Example: the map holds the same token and 500000, .part is 600000 bytes and size
                // is 2000000, so got stays 500000. A count at or past size also resets to 0,
                // because there is nothing left to request.
                if (lines.Length != 2 || lines[0] != token || !long.TryParse(lines[1], out got)
                    || got > new FileInfo(part).Length || got >= size)
                {
                    got = 0;    // another archive on the site, or a map that does not fit the part
                }
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (got > 0)
            {
                // This asks the site for bytes from offset got to the end.
                request.AddRange(got);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream body = response.GetResponseStream())
            using (FileStream file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write))
            {
                // A site that ignores the range answers 200 with the whole body, so writing has to
                // restart at offset zero.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    got = 0;    // the site sent the whole file
                }
                // Trimming to got drops any bytes past the last checkpoint, so the file and the
                // map agree before appending; when got is 0 this empties an old part.
                file.SetLength(got);
                file.Position = got;
                byte[] buffer = new byte[81920];
                long reported = got;
                int read;
                while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    file.Write(buffer, 0, read);
                    got += read;
                    if (got - reported >= ReportEvery)
                    {
                        reported = got;
                        Mark(file, map, token, got);
                        progress(got, size);
                    }
                    // Stop is checked after every buffer; returning here skips the rename and the
                    // length check, leaving .part and the map for the next Save to resume.
                    if (stop())
                    {
                        Mark(file, map, token, got);
                        return;
                    }
                }
                Mark(file, map, token, got);
            }
            // A body that ends early throws, but .part and its map stay on disk for a later
            // resume.
            if (got != size)
            {
                throw new IOException("The download ended at " + got + " of " + size + " bytes");
            }
            // File.Move fails when the destination exists, so an older zip is removed first.
            if (File.Exists(zip))
            {
                File.Delete(zip);
            }
            File.Move(part, zip);
            // Fresh compares this saved token with the token from the next Probe.
            File.WriteAllText(zip + ".token", token);
            File.Delete(map);
            progress(got, size);
        }

        /// <summary>
        /// Flushing to disk before rewriting the map means the map never records more bytes than
        /// .part really holds if the process dies in between.
        /// </summary>
        static void Mark(FileStream file, string map, string token, long got)
        {
            file.Flush(true);
            File.WriteAllText(map, token + "\n" + got);
        }

        /// <summary>
        /// True only when the zip exists, its length equals size, and the saved token matches
        /// exactly; any difference returns false.
        /// </summary>
        internal static bool Fresh(string zip, long size, string token)
        {
            string saved = zip + ".token";
            return File.Exists(zip) && new FileInfo(zip).Length == size
                && File.Exists(saved) && File.ReadAllText(saved) == token;
        }

        /// <summary>
        /// Uses 1024-based units: 1572864 gives "1.5 MB" and 3221225472 gives "3.00 GB". Below 1
        /// MiB, integer division truncates, so 1500 gives "1 KB" and 500 gives "0 KB".
        /// </summary>
        internal static string Volume(long bytes)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            if (bytes >= 1024L * 1024 * 1024)
            {
                return (bytes / 1073741824.0).ToString("0.00", invariant) + " GB";
            }
            if (bytes >= 1024 * 1024)
            {
                return (bytes / 1048576.0).ToString("0.0", invariant) + " MB";
            }
            return (bytes / 1024).ToString(invariant) + " KB";
        }
    }
}
