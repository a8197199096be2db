/*
 * Checks the L translation layer in two ways. One test writes a small English file and checks
 * plain lookups, context keys, plural markers, escaped newlines, misses and switching back to
 * Korean. The other scans every .cs file under src for L calls with string literals and requires a
 * shipped English translation with the same placeholders. Both tests end by calling L.Init("ko"),
 * so later tests see the default language.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ImageViewer.Tests {
    public class LanguageTests {
        [Fact]
        public void EnglishFileTranslatesTextContextAndPlurals() {
            // The file goes into the Roaming/lang folder under the shared test home. L.Init reads
            // it from there.
            string dir = Path.Combine(TestHome.Root, "Roaming", "lang");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "en.txt"),
                "# test\n닫기\tClose\n요일|월\tMon\n{0}장\t{0} photo[s]\n두 줄\tline one\\nline two\n");
            try {
                // Loading "en" reads the file written above. The assertions below check lookups
                // against each kind of line in it.
                L.Init("en");
                Assert.Equal("Close", L.T("닫기"));
                Assert.Equal("Mon", L.C("요일", "월"));
                // A context entry is keyed as "context|key", so a bare lookup of the same key must
                // not match it.
                Assert.NotEqual("Mon", L.T("월"));
                // N uses the count to pick between the two forms. With a count of 1 the bracketed
                // "[s]" is dropped, and with 3 it is kept.
                Assert.Equal("1 photo", L.N(1, "{0}장"));
                Assert.Equal("3 photos", L.N(3, "{0}장"));
                Assert.Equal("line one\nline two", L.T("두 줄"));
                // A missing key falls back to the source text itself.
                Assert.Equal("없는 말", L.T("없는 말"));
                L.Init("ko");
                Assert.Equal("닫기", L.T("닫기"));
                Assert.Equal("3장", L.N(3, "{0}장"));
            } finally {
                File.Delete(Path.Combine(dir, "en.txt"));
                L.Init("ko");
            }
        }

        // C# 문자열 조각("a" + "b" 포함)
        const string Lit = @"""(?:[^""\\]|\\.)*""(?:\s*\+\s*""(?:[^""\\]|\\.)*"")*";
        /// <summary>
        /// The k group is T, C or F, with the literal as the first argument. It can also be N or
        /// Date, where the literal comes after a first argument that holds no quote or semicolon.
        /// The b group holds an optional second literal.
        /// </summary>
        static readonly Regex Call = new Regex(@"\bL\.(?:(?<k>[TCF])\(|(?<k>N|Date)\([^"";]*?,\s*)(?<a>" + Lit + @")(?:\s*,\s*(?<b>" + Lit + "))?");
        static readonly Regex Piece = new Regex(@"""((?:[^""\\]|\\.)*)""");
        /// <summary>
        /// Joins the inner text of every quoted piece, then unescapes sequences such as \n, giving
        /// the same string the compiler would build.
        /// </summary>
        static string Text(Group g) { return Regex.Unescape(string.Concat(Piece.Matches(g.Value).Select(m => m.Groups[1].Value))); }
        /// <summary>
        /// Reduces a text to its sorted, distinct placeholders. For example, "{1} of {0}{0}"
        /// becomes "{0},{1}".
        /// </summary>
        static string Holes(string s) { return string.Join(",", Regex.Matches(s, @"\{\d+\}").Select(m => m.Value).Distinct().OrderBy(h => h)); }

        [Fact]
        public void ShippedEnglishFileCoversEveryTextInSource() {
            string root = AppPaths.BaseDir;
            while (!File.Exists(Path.Combine(root, "src", "BrickView.csproj"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            var bad = new List<string>();
            int seen = 0;
            L.Init("en");
            try {
                foreach (string f in Directory.GetFiles(Path.Combine(root, "src"), "*.cs", SearchOption.AllDirectories))
                    foreach (Match m in Call.Matches(File.ReadAllText(f))) {
                        bool context = m.Groups["k"].Value == "C";
                        // For C the second literal is the text and the first is the context. If
                        // the text is not a literal, the call cannot be checked and is skipped.
                        if (context && !m.Groups["b"].Success) continue;
                        string ko = Text(m.Groups[context ? "b" : "a"]);
                        string en = context ? L.C(Text(m.Groups["a"]), ko) : L.T(ko);
                        seen++;
                        // A result equal to the source means no English entry was found.
                        if (en == ko || Holes(en) != Holes(ko)) bad.Add(Path.GetFileName(f) + ": " + ko);
                    }
            } finally { L.Init("ko"); }
            // Requires a large number of matches, so a regex that silently stops matching fails
            // the test instead of passing with nothing checked.
            Assert.True(seen > 300, "found " + seen);
            Assert.Empty(bad);
        }
    }
}
