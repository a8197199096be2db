using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ImageViewer.Tests {
    public class ImageCoreTests {
        // IFD0 (DateTime 0x0132 and/or pointer 0x8769) at 8, EXIF IFD (DateTimeOriginal 0x9003) at 38, texts at 56 and 76.
        static byte[] Tiff(bool le, string dateTime, string original) {
            byte[] t = new byte[96];
            // Writes 16 bits in the byte order chosen by `le`.
            void P16(int at, int v) { t[le ? at : at + 1] = (byte)v; t[le ? at + 1 : at] = (byte)(v >> 8); }
            void P32(int at, int v) { P16(le ? at : at + 2, v & 0xFFFF); P16(le ? at + 2 : at, v >> 16); }
            // Type 2 is ASCII with a fixed count of 20; for other types the count is 1. `value` is
            // the data offset or the pointer.
            void Entry(int at, int tag, int type, int value) { P16(at, tag); P16(at + 2, type); P32(at + 4, type == 2 ? 20 : 1); P32(at + 8, value); }
            // "II" or "MM" sets byte order, 42 is the TIFF magic, and IFD0 starts at 8.
            t[0] = t[1] = (byte)(le ? 'I' : 'M');
            P16(2, 42); P32(4, 8);
            int n = 0;
            if (dateTime != null) { Entry(10 + 12 * n++, 0x0132, 2, 56); Encoding.ASCII.GetBytes(dateTime).CopyTo(t, 56); }
            if (original != null) {
                Entry(10 + 12 * n++, 0x8769, 4, 38);
                P16(38, 1); Entry(40, 0x9003, 2, 76); Encoding.ASCII.GetBytes(original).CopyTo(t, 76);
            }
            // The entry count is written last, once known.
            P16(8, n);
            return t;
        }

        static byte[] Jpeg(byte[] tiff) {
            var ms = new MemoryStream();
            // SOI, then an APP0 segment whose length of 4 covers only its two length bytes and two
            // zero bytes.
            ms.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 4, 0, 0 });
            if (tiff != null) {
                // The APP1 length counts its own 2 bytes plus the 6-byte "Exif\0\0" header plus
                // the TIFF.
                int len = tiff.Length + 8;
                ms.Write(new byte[] { 0xFF, 0xE1, (byte)(len >> 8), (byte)len, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 });
                ms.Write(tiff);
            }
            ms.Write(new byte[] { 0xFF, 0xD9 });
            return ms.ToArray();
        }

        static string Put(string dir, string name, byte[] bytes) {
            string p = Path.Combine(dir, name);
            File.WriteAllBytes(p, bytes);
            return p;
        }

        [Fact]
        public void ExifOnlyReadsJpegAndTiffDates() {
            string dir = TestHome.NewDir();
            var shot = new DateTime(2021, 5, 6, 7, 8, 9);
            Assert.Null(PhotoDate.ExifOnly(Put(dir, "none.jpg", Jpeg(null))));
            Assert.Equal(shot, PhotoDate.ExifOnly(Put(dir, "ifd0.jpg", Jpeg(Tiff(true, "2021:05:06 07:08:09", null)))));
            // DateTimeOriginal wins over the IFD0 DateTime.
            Assert.Equal(shot, PhotoDate.ExifOnly(Put(dir, "both.jpg", Jpeg(Tiff(false, "1999:01:01 00:00:00", "2021:05:06 07:08:09")))));
            // A name ending in .bvtmp is still read as JPEG.
            Assert.Equal(shot, PhotoDate.ExifOnly(Put(dir, "x.jpg.bvtmp", Jpeg(Tiff(true, null, "2021:05:06 07:08:09")))));
            Assert.Equal(shot, PhotoDate.ExifOnly(Put(dir, "scan.tif", Tiff(false, null, "2021:05:06 07:08:09"))));
            // A date of all zeros counts as no date.
            Assert.Null(PhotoDate.ExifOnly(Put(dir, "zero.jpg", Jpeg(Tiff(true, "0000:00:00 00:00:00", null)))));
            // A truncated file gives null instead of throwing.
            Assert.Null(PhotoDate.ExifOnly(Put(dir, "cut.jpg", Jpeg(Tiff(true, "2021:05:06 07:08:09", null)).Take(20).ToArray())));
            Assert.Null(PhotoDate.ExifOnly(Path.Combine(dir, "missing.jpg")));
        }

        [Fact]
        public void CachedDateFollowsTheFileAndTakenFallsBackToFileTime() {
            string dir = TestHome.NewDir();
            string p = Put(dir, "a.jpg", Jpeg(null));
            var mtime = new DateTime(2010, 2, 3, 4, 5, 6);
            File.SetLastWriteTime(p, mtime);
            Assert.Equal(mtime, PhotoDate.Taken(p));
            // Rewriting the file must make ExifCached see the new date rather than a stale one.
            File.WriteAllBytes(p, Jpeg(Tiff(true, "2021:05:06 07:08:09", null)));
            Assert.Equal(new DateTime(2021, 5, 6, 7, 8, 9), PhotoDate.ExifCached(p));
            PhotoDate.Flush();
            Assert.Contains(p, File.ReadAllText(Path.Combine(AppPaths.CacheDir, "photodates.txt")));
        }

        [Fact]
        public void ImageLoaderKnowsImagesAndOpensPsd() {
            foreach (string e in new[] { ".jpg", ".JPEG", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".heif", ".cr2", ".dng", ".psd", ".psb" })
                Assert.True(ImageLoader.IsImage("a" + e), e);
            foreach (string e in new[] { ".mp4", ".mov", ".txt", "" })
                Assert.False(ImageLoader.IsImage("a" + e), e);

            // 3x2 RGB, 8 bits, raw planes
            var ms = new MemoryStream();
            void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
            // Signature, version 1, six reserved bytes.
            ms.Write(Encoding.ASCII.GetBytes("8BPS")); U16(1); ms.Write(new byte[6]);
            // 3 channels, 32-bit height 2 and width 3, 8 bits per channel, and color mode 3 (RGB).
            U16(3); U16(0); U16(2); U16(0); U16(3); U16(8); U16(3);
            // Four lengths of zero (color data, resources, layers) and compression 0, which is
            // raw.
            ms.Write(new byte[14]);
            // Three channel planes of 3x2 bytes each.
            ms.Write(new byte[18]);
            string psd = Put(TestHome.NewDir(), "p.psd", ms.ToArray());
            using (Stream s = ImageLoader.Open(psd)) {
                byte[] bmp = new byte[26];
                s.ReadExactly(bmp, 0, 26);
                Assert.Equal("BM", Encoding.ASCII.GetString(bmp, 0, 2));
                // BMP width and height sit at offsets 18 and 22 of the header.
                Assert.Equal(3, BitConverter.ToInt32(bmp, 18));
                Assert.Equal(2, BitConverter.ToInt32(bmp, 22));
            }
            Assert.True(ImageLoader.ReadInfo(psd, out int w, out int h, out int bpp));
            Assert.Equal((3, 2, 24), (w, h, bpp));
            // A bare signature must be rejected.
            File.WriteAllText(psd, "8BPS");
            Assert.False(ImageLoader.ReadInfo(psd, out w, out h, out bpp));
        }

        [Fact]
        public void FolderReaderListsFoldersThenImagesAndSorts() {
            string dir = TestHome.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            Directory.CreateDirectory(Path.Combine(dir, ".hidden"));
            var t0 = new DateTime(2020, 1, 1);
            string[] names = { "a.jpg", "b.png", "c.cr2" };
            int[] sizes = { 30, 10, 20 };
            int[] days = { 1, 3, 2 };
            for (int i = 0; i < 3; i++)
                File.SetLastWriteTime(Put(dir, names[i], new byte[sizes[i]]), t0.AddDays(days[i]));
            Put(dir, "notes.txt", new byte[1]);
            Put(dir, ".secret.jpg", new byte[1]);

            List<FileItem> items = FolderReader.Read(dir, false, true);
            Assert.True(items[0].IsFolder);
            Assert.Equal(Path.Combine(dir, "sub"), items[0].FullPath);
            Assert.Equal(names, items.Skip(1).Select(i => i.Name).OrderBy(n => n));
            Assert.Equal(30, items.First(i => i.Name == "a.jpg").Length);
            // The hidden folder and the hidden image are also listed when the first flag is true;
            // notes.txt never is.
            Assert.Equal(6, FolderReader.Read(dir, true, true).Count);
            Assert.DoesNotContain(FolderReader.Read(dir, false, false), i => i.IsFolder);

            string Order(int key, bool desc) { FolderReader.Sort(items, key, desc); return string.Join(",", items.Select(i => i.Name)); }
            // Key 1 orders by date and key 2 by size; the folder stays first in both directions.
            Assert.Equal("sub,a.jpg,c.cr2,b.png", Order(1, false));
            Assert.Equal("sub,b.png,c.cr2,a.jpg", Order(1, true));
            Assert.Equal("sub,b.png,c.cr2,a.jpg", Order(2, false));
            Assert.Equal("sub,a.jpg,c.cr2,b.png", Order(2, true));
            Assert.True(FolderReader.HasSubFolders(dir, false));
            Assert.False(FolderReader.HasSubFolders(Path.Combine(dir, "sub"), true));
        }
    }
}
