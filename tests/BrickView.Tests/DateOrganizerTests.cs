using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ImageViewer.Tests {
    public class DateOrganizerTests {
        /// <summary>
        /// The contents do not matter; these files carry no EXIF, so the date comes from the
        /// last-write time.
        /// </summary>
        static string Put(string dir, string name, DateTime time) {
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, name);
            File.WriteAllBytes(f, new byte[] { 1, 2, 3 });
            File.SetLastWriteTime(f, time);
            return f;
        }

        static void Nop(int i, int n) { }

        [Fact]
        public void OrganizeByDayThenUndoPutsEverythingBack() {
            string dir = TestHome.NewDir();
            DateTime may = new DateTime(2024, 5, 1, 10, 0, 0), june = new DateTime(2024, 6, 2, 9, 0, 0);
            string a = Put(dir, "a.jpg", may), b = Put(dir, "b.png", may), c = Put(dir, "c.jpg", june);
            // A non-image and an image in a subfolder must stay put; only top-level images are
            // planned.
            string note = Put(dir, "note.txt", may), nested = Put(Path.Combine(dir, "sub"), "d.jpg", may);
            // A file already in the target day folder forces the incoming a.jpg to be renamed "a
            // (2).jpg".
            string old = Put(Path.Combine(dir, "240501"), "a.jpg", may);

            var plan = DateOrganizer.MakePlan(dir, Nop);
            Assert.Equal(3, plan.Moves.Count);
            Assert.Equal(new[] { "240501", "240602" }, plan.Groups.Keys.ToArray());
            // Group counts follow the key order shown above.
            Assert.Equal(new[] { 2, 1 }, plan.Groups.Values.ToArray());

            var res = DateOrganizer.Run(plan, Nop);
            Assert.Equal(3, res.Moved);
            Assert.Equal(0, res.Failed);
            Assert.True(File.Exists(Path.Combine(dir, "240501", "a (2).jpg")));
            Assert.True(File.Exists(Path.Combine(dir, "240501", "b.png")));
            Assert.True(File.Exists(Path.Combine(dir, "240602", "c.jpg")));
            Assert.True(File.Exists(old) && File.Exists(note) && File.Exists(nested));
            Assert.False(File.Exists(a) || File.Exists(b) || File.Exists(c));

            var last = DateOrganizer.LastRun();
            Assert.Equal(dir, last.Folder);
            Assert.Equal(3, last.Count);

            Assert.Equal(3, DateOrganizer.Undo(Nop).Moved);
            Assert.True(File.Exists(a) && File.Exists(b) && File.Exists(c) && File.Exists(old));
            // Undo removes the day folder it emptied but keeps 240501, which still holds the file
            // that was there before.
            Assert.False(Directory.Exists(Path.Combine(dir, "240602")));
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "240501")));
            Assert.Null(DateOrganizer.LastRun());
        }

        [Fact]
        public void GatherPullsPhotosUpAndKeepsFoldersWithOtherFiles() {
            string dir = TestHome.NewDir();
            DateTime t = new DateTime(2023, 1, 2);
            Put(Path.Combine(dir, "x", "y"), "p.jpg", t);
            Put(Path.Combine(dir, "x"), "q.jpg", t);
            Put(Path.Combine(dir, "z"), "p.jpg", t);
            string keep = Put(Path.Combine(dir, "z"), "keep.txt", t);

            // Images from every subfolder move up to the top; the two p.jpg collide, so one of
            // them becomes "p (2).jpg".
            var plan = DateOrganizer.MakeGatherPlan(dir);
            Assert.Equal(3, plan.Moves.Count);
            Assert.Equal(3, plan.Groups.Count);
            Assert.Equal(3, DateOrganizer.Run(plan, Nop).Moved);
            Assert.Equal(new[] { "p (2).jpg", "p.jpg", "q.jpg" },
                         Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
            Assert.False(Directory.Exists(Path.Combine(dir, "x")));
            // z survives because keep.txt is still in it.
            Assert.Equal(new[] { keep }, Directory.GetFileSystemEntries(Path.Combine(dir, "z")));
        }

        [Fact]
        public void FailedMoveIsCountedAndTheRestStillMove() {
            string dir = TestHome.NewDir();
            DateTime t = new DateTime(2022, 3, 4);
            string gone = Put(dir, "gone.jpg", t);
            Put(dir, "ok.jpg", t);
            var plan = DateOrganizer.MakePlan(dir, Nop);
            // Deleting after planning makes exactly one planned move fail.
            File.Delete(gone);

            var res = DateOrganizer.Run(plan, Nop);
            Assert.Equal(1, res.Moved);
            Assert.Equal(1, res.Failed);
            Assert.StartsWith("gone.jpg: ", res.FirstError);
            Assert.True(File.Exists(Path.Combine(dir, "220304", "ok.jpg")));
            // The recorded run counts only moves that succeeded.
            Assert.Equal(1, DateOrganizer.LastRun().Count);
        }
    }
}
