using System.IO;
using Xunit;

namespace ImageViewer.Tests {
    public class LanguageTests {
        [Fact]
        public void EnglishFileTranslatesTextContextAndPlurals() {
            string dir = Path.Combine(TestHome.Root, "Roaming", "lang");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "en.txt"),
                "# test\n닫기\tClose\n요일|월\tMon\n{0}장\t{0} photo[s]\n두 줄\tline one\\nline two\n");
            try {
                L.Init("en");
                Assert.Equal("Close", L.T("닫기"));
                Assert.Equal("Mon", L.C("요일", "월"));
                Assert.Equal("월", L.T("월"));
                Assert.Equal("1 photo", L.N(1, "{0}장"));
                Assert.Equal("3 photos", L.N(3, "{0}장"));
                Assert.Equal("line one\nline two", L.T("두 줄"));
                Assert.Equal("없는 말", L.T("없는 말"));
                L.Init("ko");
                Assert.Equal("닫기", L.T("닫기"));
                Assert.Equal("3장", L.N(3, "{0}장"));
            } finally {
                File.Delete(Path.Combine(dir, "en.txt"));
                L.Init("ko");
            }
        }
    }
}
