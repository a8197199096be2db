using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;

namespace ImageViewer {
    // UI 문자열 현지화. 컴파일된 문장은 전부 원본이 한국어이며, 런타임에 data\lang\<언어>.txt
    // (UTF-8, TSV: 원본<TAB>번역, \n \t \\ \uXXXX 이스케이프)의 문장을 영어로 바꾼다.
    internal static class L {
        public static string Lang { get; private set; } = "ko";   // "ko" | "en"
        /// <summary>
        /// A null map means Korean is shown, and T and C return their input unchanged.
        /// </summary>
        static Dictionary<string, string> map;             // 로딩되면 항상 영어 표시, 빈 값은 없다
        public static bool Korean { get { return Lang == "ko"; } }

        // 개수는 "{0}개"처럼 둔다. 영어 표시에서 [..]는
        // 개수가 1일 때는 제거되고, 그 외에는 대괄호만 사라진다.
        static readonly Regex plural = new Regex(@"\[([^\[\]]*)\]");
        public static string N(long n, string ko, params object[] more) {
            var a = new object[1 + more.Length];
            a[0] = n;
            Array.Copy(more, 0, a, 1, more.Length);
            string t = T(ko);
            // In English mode, "{0} file[s]" gives "1 file" for n = 1 and "3 files" for n = 3. In
            // Korean the brackets would stay in place.
            if (map != null) t = plural.Replace(t, delegate(Match x) { return n == 1 ? "" : x.Groups[1].Value; });
            return string.Format(t, a);
        }

        // CurrentUICulture가 ko면 한국어, 그 외에는 영어를 기본값으로 둔다(설정 auto).
        public static void Init(string setting) {
            string s = (setting ?? "auto").Trim().ToLowerInvariant();
            // Any setting other than ko or en falls back to the UI culture.
            if (s != "ko" && s != "en") s = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? "ko" : "en";
            Lang = s;
            map = null;
            if (Lang == "ko") return;
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            // 기본 -> 사용자 데이터 폴더 순서로 덮어쓴다
            foreach (string dir in new[] { AppPaths.BaseDir, AppPaths.DataDir }) {
                string f = Path.Combine(dir, "lang", Lang + ".txt");
                if (!File.Exists(f)) continue;
                try {
                    foreach (string line in File.ReadAllLines(f, new UTF8Encoding(false))) {
                        if (line.Length == 0 || line[0] == '#') continue;
                        // Lines with no tab or with an empty key are skipped.
                        int tab = line.IndexOf('\t'); if (tab <= 0) continue;
                        string ko = Unescape(line.Substring(0, tab)), tr = Unescape(line.Substring(tab + 1));
                        // An empty translation is skipped, so that string stays Korean.
                        if (tr.Length > 0) m[ko] = tr;
                    }
                } catch (Exception ex) { UI.Log(ex); }
            }
            map = m;
        }
        static string Unescape(string s) {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length) {
                    char d = s[++i]; int code;
                    if (d == 'u' && i + 4 < s.Length && int.TryParse(s.Substring(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) { sb.Append((char)code); i += 4; }
                    else sb.Append(d == 'n' ? '\n' : d == 't' ? '\t' : d == 'r' ? '\r' : d);
                } else sb.Append(c);
            }
            return sb.ToString();
        }
        // 번역. C는 "컨텍스트|ko" 키를 찾고 없으면 ko를 그대로 돌려준다.
        public static string T(string ko) {
            if (map == null || ko == null) return ko;
            string t; return map.TryGetValue(ko, out t) ? t : ko;
        }
        public static string C(string context, string ko) {
            if (map == null) return ko;
            // The key takes the form "context|ko", so the same Korean text can have different
            // translations.
            string t; return map.TryGetValue(context + "|" + ko, out t) ? t : ko;
        }
        public static string F(string ko, params object[] args) { return string.Format(T(ko), args); }
        // 날짜 서식도 한국어 원본에 적고 번역 값으로 서식 코드를 갈아 끼운다(ser-Latn-RS 등 현지화 형식 대신 고정)
        public static string Date(DateTime d, string koFormat) { return d.ToString(T(koFormat), Culture); }
        /// <summary>
        /// Korean formats with ko-KR. Every other language formats with en-US, whatever the system
        /// culture.
        /// </summary>
        public static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(Korean ? "ko-KR" : "en-US"); } }

        // UI 언어 메뉴용 (내부 값, 라벨)
        public static readonly string[][] Choices = {
            new[] { "auto", null }, new[] { "ko", "한국어" }, new[] { "en", "English" },
        };
    }
}
