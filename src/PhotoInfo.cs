using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
    // Writes a date into a picture — EXIF DateTime, DateTimeOriginal and DateTimeDigitized
    // together — or, where that can't be done, into the file's last-write time.
    internal static class DateStamp
    {
        // Returns 1 when EXIF was written, 2 when only the file's last-write time was set
        // (PNG, BMP… or a JPEG whose structure couldn't be handled). Throws when the file is
        // read-only, access is denied, or overwriting it failed midway (the new file stays beside it as .bvtmp).
        public static int Write(string path, DateTime date)
        {
            // Sub-second parts are dropped because EXIF stores whole seconds; the read-back check
            // still allows 1 s.
            date = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);

            FileAttributes attr = File.GetAttributes(path);
            if ((attr & FileAttributes.ReadOnly) != 0)
                throw new IOException(L.T("읽기 전용 파일이라 날짜를 써 넣을 수 없습니다."));

            try
            {
                if (WriteJpeg(path, date)) return 1;
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception ex) { UI.Log(ex); if (File.Exists(path + ".bvtmp")) throw; }

            File.SetLastWriteTime(path, date);
            return 2;
        }

        // Adds or replaces the EXIF block in the JPEG's own APP1 segment and rewrites nothing
        // else. Returns false when this file's structure can't be parsed, so the caller can
        // fall back instead of guessing.
        // The new data is built on the side and swapped in by File.Replace.
        private static bool WriteJpeg(string path, DateTime date)
        {
            byte[] src = File.ReadAllBytes(path);
            byte[] outBytes = Stamp(src, date);
            if (outBytes == null) return false;

            // Build the new file on the side and only then swap it in, so a failed write
            // never leaves the picture cut off. The write is verified before replacing —
            // a corrupt file must never take the original with it.
            string tmp = path + ".bvtmp";
            File.WriteAllBytes(tmp, outBytes);
            // Set just before File.Copy, so the catch below knows the original may already be
            // partly overwritten.
            bool overwriting = false;
            try
            {
                // The written date is read back and the picture's dimensions compared
                // before the original is allowed to go.
                DateTime? check = PhotoDate.ExifOnly(tmp);
                // A read-back within 1 s counts as written.
                bool exifOk = check.HasValue && Math.Abs((check.Value - date).TotalSeconds) <= 1;
                if (!exifOk || !SameImage(path, tmp))
                {
                    File.Delete(tmp);
                    return false;
                }

                // When the replace fails for any reason other than access, fall back to a
                // plain overwrite; the new contents were already verified.
                try { File.Replace(tmp, path, null); }
                catch (UnauthorizedAccessException) { throw; }   // Locked — real reason, keep it.
                catch { overwriting = true; File.Copy(tmp, path, true); File.Delete(tmp); }
            }
            catch
            {
                // Once the overwrite has begun, the original may be cut off: keep the verified copy.
                try { if (!overwriting && File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;   // Report exactly what actually stopped the write.
            }
            return true;
        }

        // Compares the pixel dimensions of both pictures.
        private static bool SameImage(string a, string b)
        {
            int aw, ah, bw, bh;
            return Dim(a, out aw, out ah) && Dim(b, out bw, out bh) && aw == bw && ah == bh;
        }

        private static bool Dim(string path, out int w, out int h)
        {
            w = h = 0;
            try
            {
                // Opened with shared read, write and delete so a file another process holds open
                // can still be measured.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    // DelayCreation with no caching reads only what is needed for the size of the
                    // first frame.
                    var f = BitmapDecoder.Create(fs,
                        BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.DelayCreation,
                        BitmapCacheOption.None).Frames[0];
                    w = f.PixelWidth; h = f.PixelHeight;
                    return w > 0 && h > 0;
                }
            }
            catch { return false; }
        }

        private static byte[] Stamp(byte[] b, DateTime date)
        {
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
            // 19 characters plus NUL make the 20 bytes that every date entry here is written with.
            byte[] text = System.Text.Encoding.ASCII.GetBytes(
                date.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture) + "\0");

            int headerEnd, seg, segLen;
            if (!FindExif(b, out headerEnd, out seg, out segLen)) return null;

            byte[] tiff;
            int replaceStart, replaceEnd;
            if (seg < 0)
            {
                tiff = NewTiff(text);
                // With no EXIF, the new APP1 is inserted right after SOI and any leading APP0
                // segments, and nothing is removed.
                replaceStart = replaceEnd = headerEnd;
            }
            else
            {
                // segLen counts the 2-byte length and the 6-byte "Exif\0\0", so the TIFF data is
                // segLen - 8 bytes starting at seg + 10 (marker 2, length 2, header 6).
                byte[] old = new byte[segLen - 8];
                Buffer.BlockCopy(b, seg + 10, old, 0, old.Length);
                tiff = Patch(old, text);
                if (tiff == null) return null;
                replaceStart = seg;
                // The old segment spans its 2-byte marker plus segLen, and all of it is replaced.
                replaceEnd = seg + 2 + segLen;
            }

            // Example: the 128-byte TIFF from NewTiff gives a payload of 136 (0x0088), written
            // high byte first as 0x00 0x88. The whole segment is 138 bytes with the marker.
            int payload = tiff.Length + 8;       // Length field, "Exif\0\0" and the TIFF data.
            // A JPEG segment length is 16 bits, so a bigger block can't be written and the caller
            // falls back.
            if (payload > 0xFFFF) return null;
            var ms = new System.IO.MemoryStream(b.Length + tiff.Length + 16);
            ms.Write(b, 0, replaceStart);
            ms.WriteByte(0xFF); ms.WriteByte(0xE1);
            ms.WriteByte((byte)(payload >> 8)); ms.WriteByte((byte)payload);
            ms.Write(new byte[] { 0x45, 0x78, 0x69, 0x66, 0, 0 }, 0, 6);
            ms.Write(tiff, 0, tiff.Length);
            ms.Write(b, replaceEnd, b.Length - replaceEnd);
            return ms.ToArray();
        }

        // JPEG 구획을 그림 자료 앞까지 훑음: seg는 "Exif" APP1 자리(없으면 -1). 구조가 깨졌으면 false.
        internal static bool FindExif(byte[] b, out int headerEnd, out int seg, out int segLen)
        {
            headerEnd = 2;               // End of the JPEG's own header run, if there is one.
            seg = -1; segLen = 0;
            int pos = 2;
            while (pos + 4 <= b.Length)
            {
                if (b[pos] != 0xFF) return false;
                int m = b[pos + 1];
                if (m == 0xFF) { pos++; continue; }   // Padding.
                // SOS starts the compressed data and EOI ends the file, so the scan stops before
                // either.
                if (m == 0xDA || m == 0xD9) break;    // No metadata after this point.
                // Restart markers and TEM have no length field; they are two bytes only.
                if ((m >= 0xD0 && m <= 0xD7) || m == 0x01) { pos += 2; continue; }
                int len = (b[pos + 2] << 8) | b[pos + 3];
                if (len < 2 || pos + 2 + len > b.Length) return false;
                // headerEnd only moves past APP0 segments that follow SOI back to back. Example:
                // an APP0 at 2 with length 16 gives 20, and a second APP0 at 20 pushes it further.
                if (m == 0xE0 && pos == headerEnd) headerEnd = pos + 2 + len;
                if (m == 0xE1 && len >= 8 && b[pos + 4] == 'E' && b[pos + 5] == 'x' &&
                    b[pos + 6] == 'i' && b[pos + 7] == 'f' && b[pos + 8] == 0 && b[pos + 9] == 0)
                { seg = pos; segLen = len; break; }
                pos += 2 + len;
            }
            return true;
        }

        // ── TIFF construction ───────────────────────────────────────────────
        private static byte[] NewTiff(byte[] text)
        {
            // Fixed little-endian layout, with offsets counted from the TIFF start. The header is
            // 0-7 and IFD0 starts at 8 (count, entries at 10 and 22, next at 34). DateTime text is
            // at 38-57. The EXIF IFD starts at 58 (count, entries at 60 and 72, next at 84), with
            // the two texts at 88 and 108, ending at 128.
            var t = new byte[128];
            t[0] = 0x49; t[1] = 0x49; Put16(t, true, 2, 42); Put32(t, true, 4, 8);
            Put16(t, true, 8, 2);                          // IFD0: DateTime + Exif pointer.
            Entry(t, true, 10, 0x0132, 2, 20, 38);
            Entry(t, true, 22, 0x8769, 4, 1, 58);
            Put32(t, true, 34, 0);
            Buffer.BlockCopy(text, 0, t, 38, 20);
            Put16(t, true, 58, 2);                         // EXIF IFD: the two date tags.
            Entry(t, true, 60, 0x9003, 2, 20, 88);
            Entry(t, true, 72, 0x9004, 2, 20, 108);
            Put32(t, true, 84, 0);
            Buffer.BlockCopy(text, 0, t, 88, 20);
            Buffer.BlockCopy(text, 0, t, 108, 20);
            return t;
        }

        // Existing entries win where they are already strings of the right length —
        // they are overwritten in place — and everything else is left alone, which
        // is what "minimal patch" has to mean inside a kept APP1.
        private static byte[] Patch(byte[] t, byte[] text)
        {
            if (t.Length < 14) return null;
            bool le;
            if (t[0] == 0x49 && t[1] == 0x49) le = true;
            else if (t[0] == 0x4D && t[1] == 0x4D) le = false;
            else return null;                              // BigTIFF and the rest are not built here.
            if (Get16(t, le, 2) != 42) return null;
            int ifd0 = (int)Get32(t, le, 4);
            long next;
            List<byte[]> main = ReadIfd(t, le, ifd0, out next);
            if (main == null) return null;

            int exifIdx = main.FindIndex(e => Get16(e, le, 0) == 0x8769);
            if (exifIdx >= 0)
            {
                int exifOff = (int)Get32(main[exifIdx], le, 8);
                long en;
                List<byte[]> ex = ReadIfd(t, le, exifOff, out en);
                if (ex == null) return null;
                if (Overwrite(t, le, ex, 0x9003, text))
                {
                    Overwrite(t, le, ex, 0x9004, text);
                    Overwrite(t, le, main, 0x0132, text);
                    return t;                  // Fully in place: nothing else moves.
                }

                // DateTimeOriginal is missing: rebuild the EXIF IFD at the end with that
                // entry added, and point the pointer at it.
                var kept = ex.Where(e => Get16(e, le, 0) != 0x9003).ToList();
                // Appended data starts on an even offset because TIFF values sit on word
                // boundaries: a length of 7 starts at 8, a length of 8 stays at 8.
                int start = Even(t.Length);
                // Count, entries plus the new one, and next offset. Five kept entries give 2 + 72
                // + 4 = 78 bytes, with the 20-byte text right after.
                int size = 2 + (kept.Count + 1) * 12 + 4;
                var np = new byte[start + size + 20];
                Buffer.BlockCopy(t, 0, np, 0, t.Length);
                var e3 = new byte[12];
                Entry(e3, le, 0, 0x9003, 2, 20, start + size);
                kept.Add(e3);
                WriteIfd(np, le, start, kept, en);
                Buffer.BlockCopy(text, 0, np, start + size, 20);
                // Rewrites the value field of the pointer entry inside IFD0 in place; exifIdx is
                // the entry's position in file order, as read.
                Put32(np, le, ifd0 + 2 + exifIdx * 12 + 8, start);
                // np holds t at the same offsets, so the old entries' value offsets are still
                // valid here.
                Overwrite(np, le, ex, 0x9004, text);
                Overwrite(np, le, main, 0x0132, text);
                return np;
            }

            // No EXIF IFD at all: append a copy of IFD0 with a pointer entry, followed by
            // an EXIF IFD holding DateTimeOriginal.
            int p = Even(t.Length);
            int size2 = 2 + (main.Count + 1) * 12 + 4;     // + the pointer entry.
            int exifStart = p + size2;
            // One-entry IFD: 2 (count) + 12 + 4 (next).
            int exifSize = 18;                             // Size of the one-entry EXIF IFD.
            var np2 = new byte[exifStart + exifSize + 20];
            Buffer.BlockCopy(t, 0, np2, 0, t.Length);
            // Copied entries keep their value offsets, which still point into the original bytes
            // left in place ahead of p.
            var withPtr = main.ToList();
            var ptr = new byte[12];
            Entry(ptr, le, 0, 0x8769, 4, 1, exifStart);
            withPtr.Add(ptr);
            WriteIfd(np2, le, p, withPtr, next);
            var e4 = new byte[12];
            Entry(e4, le, 0, 0x9003, 2, 20, exifStart + exifSize);
            WriteIfd(np2, le, exifStart, new List<byte[]> { e4 }, 0);
            Buffer.BlockCopy(text, 0, np2, exifStart + exifSize, 20);
            // The old IFD0 stays as unreferenced bytes; the header now points at the copy.
            Put32(np2, le, 4, p);                          // Old IFD0 offset is now replaced.
            // The copy's DateTime entry has the same value offset, so writing through the old list
            // updates the new IFD too.
            Overwrite(np2, le, main, 0x0132, text);
            return np2;
        }

        private static int Even(int n) { return (n + 1) & ~1; }

        internal static List<byte[]> ReadIfd(byte[] t, bool le, int off, out long next)
        {
            next = 0;
            // Offsets below 8 would point into the TIFF header itself.
            if (off < 8 || off + 2 > t.Length) return null;
            int n = Get16(t, le, off);
            // The cap of 500 entries and the bounds check reject a corrupt count before anything
            // is copied.
            if (n > 500 || off + 2 + n * 12 + 4 > t.Length) return null;
            var list = new List<byte[]>();
            for (int i = 0; i < n; i++)
            {
                var e = new byte[12]; Buffer.BlockCopy(t, off + 2 + i * 12, e, 0, 12);
                list.Add(e);
            }
            next = Get32(t, le, off + 2 + n * 12);
            return list;
        }

        private static void WriteIfd(byte[] t, bool le, int off, List<byte[]> entries, long next)
        {
            // Entries added at the end are moved into ascending tag order here.
            var sorted = entries.OrderBy(e => Get16(e, le, 0)).ToList();   // TIFF mandates tag order.
            Put16(t, le, off, sorted.Count);
            for (int i = 0; i < sorted.Count; i++)
                Buffer.BlockCopy(sorted[i], 0, t, off + 2 + i * 12, 12);
            Put32(t, le, off + 2 + sorted.Count * 12, next);
        }

        // Overwrites the existing 20-byte string this tag already holds, in place. Returns
        // false when there is no such entry or it has a different shape — the caller then
        // has to rebuild that IFD rather than guess.
        private static bool Overwrite(byte[] t, bool le, List<byte[]> entries, int tag, byte[] text)
        {
            var e = entries.FirstOrDefault(x => Get16(x, le, 0) == tag);
            if (e == null || Get16(e, le, 2) != 2 || Get32(e, le, 4) != 20) return false;
            long voff = Get32(e, le, 8);
            if (voff < 8 || voff + 20 > t.Length) return false;
            Buffer.BlockCopy(text, 0, t, (int)voff, 20);
            return true;
        }

        // Writes one 12-byte IFD entry: tag, type, count and value/offset.
        private static void Entry(byte[] t, bool le, int at, int tag, int type, long count, long value)
        {
            Put16(t, le, at, tag); Put16(t, le, at + 2, type);
            Put32(t, le, at + 4, count); Put32(t, le, at + 8, value);
        }

        internal static int Get16(byte[] t, bool le, int at)
        { return le ? t[at] | (t[at + 1] << 8) : (t[at] << 8) | t[at + 1]; }
        internal static long Get32(byte[] t, bool le, int at)
        {
            // The uint cast keeps the value non-negative in the long: 0xFFFFFFFF becomes
            // 4294967295, not -1.
            return le ? (uint)(t[at] | (t[at + 1] << 8) | (t[at + 2] << 16) | (t[at + 3] << 24))
                      : (uint)((t[at] << 24) | (t[at + 1] << 16) | (t[at + 2] << 8) | t[at + 3]);
        }
        private static void Put16(byte[] t, bool le, int at, int v)
        { if (le) { t[at] = (byte)v; t[at + 1] = (byte)(v >> 8); } else { t[at] = (byte)(v >> 8); t[at + 1] = (byte)v; } }
        private static void Put32(byte[] t, bool le, int at, long v)
        {
            if (le) { t[at] = (byte)v; t[at + 1] = (byte)(v >> 8); t[at + 2] = (byte)(v >> 16); t[at + 3] = (byte)(v >> 24); }
            else { t[at] = (byte)(v >> 24); t[at + 1] = (byte)(v >> 16); t[at + 2] = (byte)(v >> 8); t[at + 3] = (byte)v; }
        }
    }

    // 사진을 찍은 날짜 (EXIF). 파일 바이트에서 바로 읽거나, 경로·수정 시각·크기로 기억해 둔 값을 씀.
    internal static class PhotoDate
    {
        private static readonly object gate = new object();
        private static Dictionary<string, string> cache;
        private static bool dirty;

        private static string CacheFile { get { return Path.Combine(AppPaths.CacheDir, "photodates.txt"); } }

        public static DateTime? ExifOnly(string path)
        {
            try
            {
                byte[] b;
                long length;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    length = fs.Length;
                    // Only the first 1 MiB (1,048,576 bytes) is read; for JPEG the EXIF APP1 comes
                    // before the image data, within that range.
                    b = new byte[Math.Min(length, 1 << 20)];
                    fs.ReadExactly(b, 0, b.Length);
                }
                if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
                {
                    int headerEnd, seg, segLen;
                    if (!DateStamp.FindExif(b, out headerEnd, out seg, out segLen) || seg < 0) return null;
                    byte[] tiff = new byte[segLen - 8];
                    Buffer.BlockCopy(b, seg + 10, tiff, 0, tiff.Length);
                    return FromTiff(tiff);
                }
                // TIFF 바탕 파일은 IFD가 앞쪽에 없으면 파일 전체를 읽음
                DateTime? d = FromTiff(b);
                // Only retried for TIFF-based files whose first read was cut short.
                if (d == null && b.Length < length && (b[0] == 0x49 || b[0] == 0x4D)) d = FromTiff(File.ReadAllBytes(path));
                return d;
            }
            catch { return null; }
        }

        private static DateTime? FromTiff(byte[] t)
        {
            if (t.Length < 8 || (t[0] != 0x49 && t[0] != 0x4D) || t[1] != t[0]) return null;
            bool le = t[0] == 0x49;
            long next;
            List<byte[]> main = DateStamp.ReadIfd(t, le, (int)DateStamp.Get32(t, le, 4), out next);
            if (main == null) return null;
            DateTime? d = null;
            byte[] ptr = main.FirstOrDefault(e => DateStamp.Get16(e, le, 0) == 0x8769);
            if (ptr != null)
            {
                List<byte[]> ex = DateStamp.ReadIfd(t, le, (int)DateStamp.Get32(ptr, le, 8), out next);
                if (ex != null) d = Value(t, le, ex, 0x9003);
            }
            // DateTimeOriginal from the EXIF IFD wins; IFD0's DateTime is used only when that is
            // missing.
            return d ?? Value(t, le, main, 0x0132);
        }

        private static DateTime? Value(byte[] t, bool le, List<byte[]> entries, int tag)
        {
            byte[] e = entries.FirstOrDefault(x => DateStamp.Get16(x, le, 0) == tag);
            // Only 19 characters are parsed, so a NUL terminator or padding after them is ignored.
            if (e == null || DateStamp.Get16(e, le, 2) != 2 || DateStamp.Get32(e, le, 4) < 19) return null;
            long off = DateStamp.Get32(e, le, 8);
            if (off + 19 > t.Length) return null;
            DateTime d;
            if (!DateTime.TryParseExact(System.Text.Encoding.ASCII.GetString(t, (int)off, 19), "yyyy:MM:dd HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return null;
            return d;
        }

        public static DateTime? ExifCached(string path)
        {
            string stamp;
            // Example stamp "638...|2048|". The trailing '|' stops a length of 12 from matching a
            // cached length of 123.
            try { var fi = new FileInfo(path); stamp = fi.LastWriteTimeUtc.Ticks + "|" + fi.Length + "|"; }
            catch { return null; }
            lock (gate)
            {
                if (cache == null)
                {
                    // Case-insensitive because Windows paths are.
                    cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        if (File.Exists(CacheFile))
                            foreach (string line in File.ReadAllLines(CacheFile))
                            {
                                int tab = line.IndexOf('\t');
                                // A line without a tab, or with an empty key, is skipped.
                                if (tab > 0) cache[line.Substring(0, tab)] = line.Substring(tab + 1);
                            }
                    }
                    catch (Exception ex) { UI.Log(ex); }
                }
                string v;
                if (cache.TryGetValue(path, out v) && v.StartsWith(stamp, StringComparison.Ordinal))
                    return v.Length == stamp.Length ? (DateTime?)null : new DateTime(long.Parse(v.Substring(stamp.Length)));
            }
            // The file is read outside the lock so a slow read doesn't hold up other callers; if
            // two threads race, both store the same result.
            DateTime? d = ExifOnly(path);
            lock (gate)
            {
                cache[path] = stamp + (d.HasValue ? d.Value.Ticks.ToString() : "");
                dirty = true;
            }
            return d;
        }

        public static DateTime Taken(string path)
        {
            DateTime? d = ExifCached(path);
            if (d.HasValue) return d.Value;
            // Falls back to the modification time, or to DateTime.MinValue when even that can't be
            // read.
            try { return File.GetLastWriteTime(path); }
            catch { return DateTime.MinValue; }
        }

        public static void Flush()
        {
            lock (gate)
            {
                // dirty stays set when writing fails, so the next Flush tries again.
                if (!dirty) return;
                try
                {
                    Directory.CreateDirectory(AppPaths.CacheDir);
                    File.WriteAllLines(CacheFile, cache.Select(k => k.Key + "\t" + k.Value));
                    dirty = false;
                }
                catch (Exception ex) { UI.Log(ex); }
            }
        }
    }
}
