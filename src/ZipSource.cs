/*
 * Reads a ZIP archive's central directory, either from a local file or from a web server through
 * HTTP byte-range requests, and writes its entries under a client folder. ReadIndex must run
 * first. It finds the end record in the archive's tail, follows a ZIP64 locator when one is
 * present, and fills Entries, which Install and Repair then walk. Every read goes through Open,
 * which either repositions the one shared FileStream or sends a new ranged request. Extract checks
 * each file's CRC-32 while it copies. Install can fall back to a second, remote source for entries
 * that fail to extract, and Repair rewrites only files whose length or CRC-32 differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace ObbeDor
{
    // One entry of the client archive, as its central directory gives it.
    sealed class ZipEntry
    {
        /// <summary>
        /// Decoded from the central directory as UTF-8; it is also the key in Entries.
        /// </summary>
        internal string Name;
        /// <summary>
        /// Uncompressed length; Packed is the compressed length, and ReadZip64 may replace either
        /// with a 64-bit value.
        /// </summary>
        internal long Size;
        internal long Packed;
        /// <summary>
        /// 8 is inflated on extraction; any other value is copied byte for byte.
        /// </summary>
        internal int Method;
        internal uint Crc;
        /// <summary>
        /// Position of the entry's local header, where Extract starts reading.
        /// </summary>
        internal long Offset;

        /// <summary>
        /// A directory is recognised only by a trailing slash in its name.
        /// </summary>
        internal bool IsDirectory
        {
            get { return Name.EndsWith("/", StringComparison.Ordinal); }
        }
    }

    // The client archive, read from disk or from the site in byte ranges.
    sealed class ZipSource : IDisposable
    {
        /// <summary>
        /// Serves both as the CRC-32 start value and as the 32-bit placeholder that marks a field
        /// whose real value lies in the ZIP64 extra field.
        /// </summary>
        const uint Mask = 0xFFFFFFFF;
        /// <summary>
        /// Built once, when the type is first used.
        /// </summary>
        static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>
        /// Keyed by entry name, so a later record with the same name replaces an earlier one.
        /// </summary>
        internal readonly Dictionary<string, ZipEntry> Entries = new Dictionary<string, ZipEntry>();
        /// <summary>
        /// For a remote source url is set and file is null; for a local file it is the other way
        /// round.
        /// </summary>
        readonly string url;
        readonly FileStream file;
        /// <summary>
        /// Archive size, used to place the tail read in ReadIndex.
        /// </summary>
        readonly long length;

        ZipSource(string url, FileStream file, long length)
        {
            this.url = url;
            this.file = file;
            this.length = length;
        }

        internal static ZipSource OpenFile(string path)
        {
            // The share flags let other handles write to or delete the file while it is open; the
            // length is taken only once, here.
            FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new ZipSource(null, file, file.Length);
        }

        internal static ZipSource OpenRemote(string url, long size)
        {
            // Nothing is fetched yet; size must be the server's full length, since ReadIndex reads
            // the tail from size backwards.
            return new ZipSource(url, null, size);
        }

        // The site archive's length, or -1 with the reason in log.
        internal static long ProbeRemote(string url, StringBuilder log)
        {
            try
            {
                string token;
                // The token is discarded; a non-positive size and an exception both end as -1 and
                // differ only in the logged line.
                long size = ClientFetch.Probe(url, out token);
                if (size <= 0)
                {
                    log.AppendLine(url + ": no archive");
                    return -1;
                }
                return size;
            }
            catch (Exception e)
            {
                log.AppendLine(url + ": " + e.Message);
                return -1;
            }
        }

        internal static string FindLocalZip(string dir)
        {
            // Looks only for this fixed name directly in dir.
            string path = Path.Combine(dir, "zenrezo-client.zip");
            return File.Exists(path) ? path : null;
        }

        // The end record, the ZIP64 end record where a locator stands before it, then the central directory.
        internal void ReadIndex()
        {
            // The tail covers the 22-byte end record, up to 65535 bytes of archive comment after
            // it, and a 20-byte ZIP64 locator before it; a 1,000-byte archive is read whole.
            int tailLength = (int)Math.Min(length, 65535 + 22 + 20);
            byte[] tail = Read(length - tailLength, tailLength);
            // The scan runs backwards from the last spot where a 22-byte record fits, so an
            // archive without a comment matches on the first test.
            int end = tail.Length - 22;
            while (end >= 0 && BitConverter.ToUInt32(tail, end) != 0x06054b50)
            {
                end--;
            }
            if (end < 0)
            {
                throw new InvalidDataException("Not a zip archive");
            }
            // These 16- and 32-bit fields may be placeholders in a ZIP64 archive and are replaced
            // below.
            long count = BitConverter.ToUInt16(tail, end + 10);
            long dirSize = BitConverter.ToUInt32(tail, end + 12);
            long dirStart = BitConverter.ToUInt32(tail, end + 16);
            // The locator sits right before the end record, and its 8-byte field at locator offset
            // 8, which is end - 12, gives the position of the ZIP64 end record.
            if (end >= 20 && BitConverter.ToUInt32(tail, end - 20) == 0x07064b50)
            {
                byte[] record = Read(BitConverter.ToInt64(tail, end - 12), 56);
                if (BitConverter.ToUInt32(record, 0) != 0x06064b50)
                {
                    throw new InvalidDataException("Damaged ZIP64 end record");
                }
                // In the 56-byte ZIP64 record the total entry count is at 32, the directory size
                // at 40 and the directory start at 48.
                count = BitConverter.ToInt64(record, 32);
                dirSize = BitConverter.ToInt64(record, 40);
                dirStart = BitConverter.ToInt64(record, 48);
            }
            // The whole directory is fetched in one read, so a remote archive costs a single range
            // request here.
            byte[] dir = Read(dirStart, (int)dirSize);
            int at = 0;
            for (long i = 0; i < count; i++)
            {
                // Each record needs 46 fixed bytes and its signature; running short means the
                // count and the directory disagree.
                if (at + 46 > dir.Length || BitConverter.ToUInt32(dir, at) != 0x02014b50)
                {
                    throw new InvalidDataException("Damaged central directory");
                }
                ZipEntry entry = new ZipEntry();
                entry.Method = BitConverter.ToUInt16(dir, at + 10);
                entry.Crc = BitConverter.ToUInt32(dir, at + 16);
                // These are read as unsigned, so a placeholder stays equal to Mask and ReadZip64
                // can recognise it.
                entry.Packed = BitConverter.ToUInt32(dir, at + 20);
                entry.Size = BitConverter.ToUInt32(dir, at + 24);
                int nameLength = BitConverter.ToUInt16(dir, at + 28);
                int extraLength = BitConverter.ToUInt16(dir, at + 30);
                int commentLength = BitConverter.ToUInt16(dir, at + 32);
                entry.Offset = BitConverter.ToUInt32(dir, at + 42);
                entry.Name = Encoding.UTF8.GetString(dir, at + 46, nameLength);
                // Must come after the 32-bit fields are set, because it overwrites only those
                // still equal to Mask.
                ReadZip64(entry, dir, at + 46 + nameLength, extraLength);
                Entries[entry.Name] = entry;
                // The next record follows the name, extra field and comment; a 15-byte name with
                // no extra field and no comment advances 61 bytes.
                at += 46 + nameLength + extraLength + commentLength;
            }
        }

        // The ZIP64 field holds, in this order, the size, packed size and offset that are 0xFFFFFFFF above.
        static void ReadZip64(ZipEntry entry, byte[] dir, int at, int extraLength)
        {
            int end = at + extraLength;
            // Walks blocks of a 2-byte id, a 2-byte size and then the data, and stops when fewer
            // than 4 bytes remain.
            while (at + 4 <= end)
            {
                int id = BitConverter.ToUInt16(dir, at);
                int size = BitConverter.ToUInt16(dir, at + 2);
                int value = at + 4;
                // Only the first block with id 1 is used; each value is present only if its field
                // was Mask, so when only Offset is Mask it is read at at + 4.
                if (id == 1)
                {
                    if (entry.Size == Mask)
                    {
                        entry.Size = BitConverter.ToInt64(dir, value);
                        value += 8;
                    }
                    if (entry.Packed == Mask)
                    {
                        entry.Packed = BitConverter.ToInt64(dir, value);
                        value += 8;
                    }
                    if (entry.Offset == Mask)
                    {
                        entry.Offset = BitConverter.ToInt64(dir, value);
                    }
                    return;
                }
                // Any other block is skipped whole.
                at += 4 + size;
            }
        }

        // Writes every entry under root; a damaged one is taken from the site's archive where one is given.
        internal int Install(string root, string zipPath, string remoteUrl, Action<string> unpacking,
            Action<int, int, string> progress, Func<bool> stop)
        {
            // done counts every entry, including directories, for progress; written counts only
            // files and is the result.
            int done = 0;
            int written = 0;
            ZipSource site = null;
            try
            {
                foreach (ZipEntry entry in Entries.Values)
                {
                    // Stopping returns the count so far without an error and leaves the files
                    // already written in place.
                    if (stop())
                    {
                        break;
                    }
                    // Inside runs before the callback and before any write, so an escaping name
                    // throws before anything under root is created.
                    string target = Inside(root, entry.Name);
                    unpacking(entry.Name);
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                    }
                    else
                    {
                        // The parent folder is created here, since a file's directory entry may
                        // come later or be absent.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        try
                        {
                            Extract(entry, target);
                        }
                        catch (Exception e)
                        {
                            // Without a remote URL the failure is rethrown, naming the entry and
                            // the local archive, with the original as inner exception.
                            if (string.IsNullOrEmpty(remoteUrl))
                            {
                                throw new InvalidDataException(entry.Name + " is damaged in " + zipPath, e);
                            }
                            // The remote archive is probed and indexed only on the first failure,
                            // then reused for later ones.
                            if (site == null)
                            {
                                string token;
                                site = OpenRemote(remoteUrl, ClientFetch.Probe(remoteUrl, out token));
                                site.ReadIndex();
                            }
                            // FileMode.Create in Extract truncates the bad output; a name missing
                            // from the site's index throws from the dictionary, and any failure
                            // here propagates.
                            site.Extract(site.Entries[entry.Name], target);
                        }
                        written++;
                    }
                    done++;
                    progress(done, Entries.Count, entry.Name);
                }
            }
            finally
            {
                // Runs even when an exception leaves the loop.
                if (site != null)
                {
                    site.Dispose();
                }
            }
            return written;
        }

        // Writes again each file under root that is missing or differs in length or CRC-32.
        internal int Repair(string root, Action<string> downloading, Action<int, int, string> progress, Func<bool> stop)
        {
            int done = 0;
            int restored = 0;
            foreach (ZipEntry entry in Entries.Values)
            {
                if (stop())
                {
                    break;
                }
                // Inside runs for directories too, so an escaping directory name also throws.
                string target = Inside(root, entry.Name);
                // Directories are never counted as restored; folders are created only as parents
                // of files.
                if (!entry.IsDirectory && !Intact(entry, target))
                {
                    downloading(entry.Name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    Extract(entry, target);
                    restored++;
                }
                done++;
                progress(done, Entries.Count, entry.Name);
            }
            return restored;
        }

        // The entry's path under root; a name that leads out of root throws.
        static string Inside(string root, string name)
        {
            // Gives the root exactly one trailing separator, so the prefix test cannot match a
            // sibling: for root C:\x\client the prefix is C:\x\client\, and "../escape.txt"
            // resolves to C:\x\escape.txt and throws.
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string target = Path.GetFullPath(Path.Combine(full, name));
            if (!target.StartsWith(full, StringComparison.Ordinal))
            {
                throw new InvalidDataException(name + " lies outside " + root);
            }
            return target;
        }

        static bool Intact(ZipEntry entry, string target)
        {
            FileInfo info = new FileInfo(target);
            // Length is compared first, so a file of the wrong size is never read.
            if (!info.Exists || info.Length != entry.Size)
            {
                return false;
            }
            using (FileStream stream = info.OpenRead())
            {
                // Copying into Stream.Null computes the CRC-32 of exactly Size bytes without
                // writing anything.
                return Copy(stream, Stream.Null, entry) == entry.Crc;
            }
        }

        // Writes the entry to target; data that does not match its CRC-32 throws.
        void Extract(ZipEntry entry, string target)
        {
            // 2 KB past the fixed header leaves room for the local name and extra field.
            Stream stream = Open(entry.Offset, 30 + 2048 + entry.Packed);
            // stream is either the shared FileStream or a response stream, and only the response
            // stream is disposed in finally.
            try
            {
                byte[] head = new byte[30];
                Fill(stream, head, 30);
                // Signature of a local file header.
                if (BitConverter.ToUInt32(head, 0) != 0x04034b50)
                {
                    throw new InvalidDataException(entry.Name + ": no local header");
                }
                // The local header's own name and extra lengths, at 26 and 28, may differ from the
                // central directory's, so they are read here; a 15-byte name with no extra field
                // skips 15 bytes.
                int skip = BitConverter.ToUInt16(head, 26) + BitConverter.ToUInt16(head, 28);
                Fill(stream, new byte[skip], skip);
                uint crc;
                using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write))
                {
                    if (entry.Method == 8)
                    {
                        // leaveOpen keeps the inner stream open, so disposing the inflater does
                        // not close the shared FileStream.
                        using (DeflateStream inflate = new DeflateStream(stream, CompressionMode.Decompress, true))
                        {
                            crc = Copy(inflate, output, entry);
                        }
                    }
                    else
                    {
                        crc = Copy(stream, output, entry);
                    }
                }
                // The check runs after output is closed, so on a mismatch the written file stays
                // on disk until Install overwrites it from the site.
                if (crc != entry.Crc)
                {
                    throw new InvalidDataException(entry.Name + ": CRC-32 does not match");
                }
            }
            finally
            {
                // The shared file stream stays open for later reads and is closed only in Dispose.
                if (stream != file)
                {
                    stream.Dispose();
                }
            }
        }

        // Copies the entry's Size bytes and returns their CRC-32.
        static uint Copy(Stream source, Stream output, ZipEntry entry)
        {
            byte[] buffer = new byte[81920];
            // The CRC starts at all ones and is inverted at the end; for Size 0 the loop never
            // runs and the result is ~0xFFFFFFFF = 0, the CRC-32 of empty data.
            uint crc = Mask;
            long left = entry.Size;
            while (left > 0)
            {
                // A read never asks past Size, so any trailing bytes of a range response are left
                // unread.
                int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read <= 0)
                {
                    throw new InvalidDataException(entry.Name + ": the data ends too soon");
                }
                for (int i = 0; i < read; i++)
                {
                    // One table step per byte, in the reflected bit order the table is built for.
                    crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                }
                output.Write(buffer, 0, read);
                left -= read;
            }
            return ~crc;
        }

        /// <summary>
        /// Reflected CRC-32 table for polynomial 0xEDB88320; each entry is a byte value after eight
        /// shift steps, so table[0] is 0.
        /// </summary>
        static uint[] MakeCrcTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }

        byte[] Read(long offset, int count)
        {
            // Returns exactly count bytes or throws from Fill.
            byte[] data = new byte[count];
            Stream stream = Open(offset, count);
            try
            {
                Fill(stream, data, count);
            }
            finally
            {
                if (stream != file)
                {
                    stream.Dispose();
                }
            }
            return data;
        }

        // The archive from offset on: the file itself, or the site's answer to a byte range.
        Stream Open(long offset, long count)
        {
            if (file != null)
            {
                // All reads share this position, so one read must finish before the next Open.
                file.Position = offset;
                return file;
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // The range end is inclusive: offset 100 with count 22 asks for bytes 100 through 121.
            // Each call sends a new request.
            request.AddRange(offset, offset + count - 1);
            return request.GetResponse().GetResponseStream();
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; a 0 means the data ended early,
        /// and it throws.
        /// </summary>
        static void Fill(Stream stream, byte[] data, int count)
        {
            int got = 0;
            while (got < count)
            {
                int read = stream.Read(data, got, count - got);
                if (read <= 0)
                {
                    throw new InvalidDataException("The archive ends too soon");
                }
                got += read;
            }
        }

        public void Dispose()
        {
            // A remote source holds no handle between calls, so only the file is closed.
            if (file != null)
            {
                file.Dispose();
            }
        }
    }
}
