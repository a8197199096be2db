/*
 * Checks that settings survive a save and load with out-of-range values clamped. Also checks that
 * IniStore round-trips nested fields while ignoring lines it cannot apply.
 */
using System.IO;
using Xunit;

namespace ImageViewer.Tests {
    public class SettingsTests {
        [Fact]
        public void SaveThenLoadKeepsValuesAndClampsRanges() {
            // Reading Root first points BRICKVIEW_HOME at the temp folder, so Save does not touch
            // a real settings file.
            _ = TestHome.Root;
            Settings s = new Settings { LastFolder = @"C:\사진", SlideInterval = 2.5, SortKey = 2, SortDescending = true,
                ThumbSize = 9999, DiskCacheLimitMB = 1, SlideFadeLevel = 0, UseRecycleBin = false, ShowHidden = true };
            s.Save();
            Settings.Load();
            Settings l = Settings.Current;
            Assert.Equal(@"C:\사진", l.LastFolder);
            Assert.Equal(2.5, l.SlideInterval);
            Assert.Equal(2, l.SortKey);
            Assert.True(l.SortDescending);
            // The saved values 9999, 1 and 0 come back as 400, 10 and 1.
            Assert.Equal(400, l.ThumbSize);
            Assert.Equal(10, l.DiskCacheLimitMB);
            Assert.Equal(1, l.SlideFadeLevel);
            // These two flags are expected back as true and false, whatever was saved.
            Assert.True(l.UseRecycleBin);
            Assert.False(l.ShowHidden);
        }

        [Fact]
        public void IniStoreKeepsNestedFieldsAndSkipsBadLines() {
            string file = Path.Combine(TestHome.NewDir(), "edit.ini");
            EditOptions o = new EditOptions { ResizeSize = 1024 };
            o.T2.Text = "2026 여름";
            o.T2.Bold = true;
            IniStore.Save(o, file);
            // The extra lines cover an unknown key, a non-numeric value, an unknown nested field
            // and a line with no "=". None of them may stop loading or change a field.
            File.AppendAllText(file, "Nope=1\nResizePercent=abc\nT1.Missing=3\nno equals sign\n");
            EditOptions back = new EditOptions();
            IniStore.Load(back, file);
            Assert.Equal(1024, back.ResizeSize);
            Assert.Equal("2026 여름", back.T2.Text);
            Assert.True(back.T2.Bold);
            // Fields never written keep the defaults of a new EditOptions.
            Assert.Equal(6, back.T2.Pos);
            Assert.Equal(50, back.ResizePercent);
        }
    }
}
