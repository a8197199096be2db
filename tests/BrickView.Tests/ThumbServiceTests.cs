/*
 * Checks the thumbnail disk cache against AppPaths.CacheDir. DiskUsage must count files in
 * subfolders, TrimDisk must delete the oldest files until the total fits the limit, and ClearDisk
 * must empty the cache. It starts by deleting the cache folder, so DiskUsage must return 0 when
 * the folder is missing.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ImageViewer.Tests {
    public class ThumbServiceTests {
        [Fact]
        public void DiskCacheCountsTrimsOldestFirstAndClears() {
            _ = TestHome.Root;
            string dir = AppPaths.CacheDir;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Assert.Equal(0, ThumbService.DiskUsage);

            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            string[] names = { "new", "old", Path.Combine("sub", "mid") };
            int[] ageDays = { 0, 3, 1 };
            for (int i = 0; i < names.Length; i++) {
                string f = Path.Combine(dir, names[i]);
                // Each file is 400 KiB (409,600 bytes).
                File.WriteAllBytes(f, new byte[400 << 10]);
                // Ages are set through the write time: "old" is 3 days old, "sub/mid" 1 day and
                // "new" 0 days.
                File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddDays(-ageDays[i]));
            }
            // The file in sub is counted too, giving 1,228,800 bytes.
            Assert.Equal(3L * (400 << 10), ThumbService.DiskUsage);

            Settings keep = Settings.Current;
            // A 1 MB limit is 1,048,576 bytes. Deleting only "old" leaves 819,200 bytes, which
            // fits, so "mid" and "new" must survive.
            Settings.Current = new Settings { DiskCacheLimitMB = 1 };
            // The shared Settings.Current is restored in finally, so later tests see the original.
            try { ThumbService.TrimDisk(); } finally { Settings.Current = keep; }
            Assert.Equal(new[] { "mid", "new" },
                Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(2L * (400 << 10), ThumbService.DiskUsage);

            ThumbService.ClearDisk();
            Assert.Equal(0, ThumbService.DiskUsage);
        }
    }
}
