/*
 * Builds the decoration catalogue from SVG and image files under the install folder and the user
 * folder, and draws each decoration at any size. Reload scans both roots, reuses parsed SVGs and
 * decoded bitmaps while a file's time-and-size signature is unchanged, and then swaps in new
 * lookup tables and a new All array. Until Reload runs, All holds the built-in list, and the svgs
 * and images tables are empty. Draw and the fill and colour queries check the loaded SVG first,
 * then a loaded bitmap, then the code-drawn shapes in DrawCode. ExportBuiltIns writes each
 * code-drawn shape once as an SVG, converting it through a DrawingGroup with marker colours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
    /// 브릭뷰 장식.

    internal static class Stickers
    {
        /// <summary>
        /// Folder names that Groups always lists first, in this order, and that Reload creates
        /// under the user folder.
        /// </summary>
        public static readonly string[] BaseGroups = { "스탬프", "도형", "말풍선", "스티커" };

        // 코드로만 그리는 붓 꽂이 (SVG가 없을 때).
        private static readonly StickerDef[] BuiltIn = {
            new StickerDef("arrow", "붓 화살표", "선", 260, 76),
            new StickerDef("arrow_curve", "굽은 화살표", "선", 170, 170),
            new StickerDef("arrow_loop", "둥근 화살표", "선", 170, 170),
            new StickerDef("arrow_thin", "가는 화살표", "선", 240, 46),
            new StickerDef("arrow_both", "양쪽 화살표", "선", 240, 46),
            new StickerDef("wave", "물결선", "선", 260, 34),
            new StickerDef("wave2", "겹물결선", "선", 260, 54),
            new StickerDef("dots", "점선", "선", 260, 22),
            new StickerDef("underline", "붓 밑줄", "선", 260, 30),
            new StickerDef("coil", "스프링선", "선", 260, 44),
            new StickerDef("circle", "동그라미", "도형", 230, 150),
            new StickerDef("tape", "테이프", "도형", 240, 58),
            new StickerDef("tape_stripe", "줄무늬 테이프", "도형", 240, 58),
            new StickerDef("tape_dot", "땡땡이 테이프", "도형", 240, 58),
            new StickerDef("bubble", "말풍선", "말풍선", 280, 180),
            new StickerDef("bubble_round", "둥근 말풍선", "말풍선", 270, 190),
            new StickerDef("bubble_think", "생각 풍선", "말풍선", 280, 200),
            new StickerDef("bubble_comic", "만화 말풍선", "말풍선", 280, 215),
            new StickerDef("check", "체크", "스티커", 120, 110),
            new StickerDef("heart", "하트", "스티커", 120, 108),
            new StickerDef("star", "별", "스티커", 120, 116),
        };

        // 실제 쓰는 붓은 stickers 폴더의 SVG에서 온다.
        public static string Folder { get { return Path.Combine(AppPaths.BaseDir, "stickers"); } }
        // 사용자가 더하는 곳. 설치 폴더는 덮어써질 수 있어서 직접 넣은 건 이리로만 받는다 — 그 아래 그룹 폴더도 직접 만든다.
        public static string UserFolder { get { return AppPaths.Data("stickers"); } }
        // 읽는 곳은 둘: 설치 폴더, 그리고 그와 다른 자리이면 사용자 폴더.
        private static IEnumerable<string> Roots()
        {
            // The install folder is yielded first, so when the same id is found in both roots, the
            // install copy wins.
            yield return Folder;
            // Both paths are made absolute and lose a trailing backslash before a case-insensitive
            // compare, so one folder given two ways is read only once.
            if (!string.Equals(Path.GetFullPath(Folder).TrimEnd('\\'), Path.GetFullPath(UserFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) yield return UserFolder;
        }

        // 기본 그룹 이름들의 번역.
        private static string[] GroupLabelKeys()
        {
            return new[] { L.C("장식 종류", "스탬프"), L.C("장식 종류", "도형"), L.C("장식 종류", "말풍선"), L.C("장식 종류", "스티커") };
        }
        public static string GroupLabel(string group) { return L.C("장식 종류", group); }

        /// <summary>
        /// Maps sticker id to parsed art from the last Reload, and is replaced whole rather than
        /// edited, so readers see either the old table or the new one.
        /// </summary>
        private static Dictionary<string, SvgArt> svgs = new Dictionary<string, SvgArt>();
        // 그림 파일로 오는 장식 (svg와 같은 폴더).
        private static readonly Dictionary<string, BitmapSource> images = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Holds the file signature each cached bitmap in images was decoded from, under the same
        /// id key.
        /// </summary>
        private static readonly Dictionary<string, long> imageSigs = new Dictionary<string, long>();
        // 길이에 맞춰 브릭뷰가 코드로 직접 그리는 장식 — svg 그림은 미리 보기용이다.
        private static readonly HashSet<string> smartKinds = new HashSet<string> { "arrow", "arrow_thin", "arrow_both", "wave", "wave2", "dots", "coil", "tape", "tape_stripe", "tape_dot" };
        // 파일 경로 → (수정 시각·크기로 만든 서명, 읽은 그림).
        private static readonly Dictionary<string, KeyValuePair<long, SvgArt>> svgCache = new Dictionary<string, KeyValuePair<long, SvgArt>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Public and reassigned by Reload, so callers that iterate it should read the field once.
        /// </summary>
        public static StickerDef[] All = BuiltIn;
        /// <summary>
        /// Builds a new list on each read: the base groups first, then any other group in the order
        /// it first appears in All, with no duplicates.
        /// </summary>
        public static List<string> Groups { get { var g = new List<string>(BaseGroups); foreach (var d in All) if (!g.Contains(d.Group)) g.Add(d.Group); return g; } }

        /// <summary>
        /// Does a linear scan by exact, case-sensitive id, and is used to accept an SVG's legacy id
        /// only when it names a code-drawn shape.
        /// </summary>
        private static bool IsBuiltIn(string id)
        {
            for (int i = 0; i < BuiltIn.Length; i++) if (BuiltIn[i].Id == id) return true;
            return false;
        }

        // 순서 숫자는 떼고 보여 준다. 원본 파일은 그대로 둔다.
        private static string DisplayName(string file)
        {
            // Only a leading number followed by at least one space, underscore, dot or dash is
            // removed, so "01 heart" becomes "heart" while "12" stays "12".
            string n = Path.GetFileNameWithoutExtension(file);
            string t = Regex.Replace(n, @"^\d+[\s_.\-]+", "");
            // When the whole name was a prefix, such as "01_", the untrimmed name is kept so the
            // label is never empty.
            return t.Length > 0 ? t : n;
        }

        // 수정 시각·크기로 만든 서명 — 파일이 바뀌면 다시 읽는다.
        private static long Signature(string file)
        {
            var fi = new FileInfo(file);
            // Write ticks XOR length shifted left by 20 bits, so a change to either time or size
            // almost always changes the value.
            return fi.LastWriteTimeUtc.Ticks ^ (fi.Length << 20);
        }

        /// <summary>
        /// Returns the cached art while the signature still matches; otherwise it parses again and
        /// stores the result, even a null one, so a file that failed to parse is only tried again
        /// after it changes.
        /// </summary>
        private static SvgArt LoadSvg(string file)
        {
            long sig = Signature(file);
            KeyValuePair<long, SvgArt> hit;
            if (svgCache.TryGetValue(file, out hit) && hit.Key == sig) return hit.Value;
            var art = SvgArt.Load(file);
            svgCache[file] = new KeyValuePair<long, SvgArt>(sig, art);
            return art;
        }

        /// <summary>
        /// Rescans every group folder of both roots and rebuilds All and svgs. Images sit in the
        /// images cache, keyed by the same ids.
        /// </summary>
        public static void Reload()
        {
            var list = new List<StickerDef>();
            var found = new Dictionary<string, SvgArt>();
            // ok records that the scan finished without an exception, and it decides the built-in
            // fallback at the end.
            bool ok = false;
            try
            {
                // Each base group folder is created under the user folder, and any failure is
                // ignored so that a read-only location cannot stop the scan.
                foreach (var g in BaseGroups) { try { Directory.CreateDirectory(Path.Combine(UserFolder, g)); } catch { } }
                // The export runs at most once per settings flag. If it throws, the flag stays
                // false and the next Reload tries again.
                if (!Settings.Current.StickersExported)
                {
                    try { ExportBuiltIns(); Settings.Current.StickersExported = true; Settings.Current.Save(); }
                    catch (Exception ex) { UI.Log(ex); }
                }
                // Only subfolders of a root are scanned, and the folder name becomes the group.
                // Loose files in a root are never listed.
                foreach (var root in Roots().Where(Directory.Exists))
                foreach (var dir in Directory.GetDirectories(root).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    string group = Path.GetFileName(dir);
                    // Files are sorted case-insensitively, so numbered names like "01 …" and "02
                    // …" keep their intended order within a group.
                    foreach (var file in Directory.GetFiles(dir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        string ext = Path.GetExtension(file).ToLowerInvariant();
                        // The id depends only on the group and the file name, not on the root, so
                        // a same-named file in the user folder maps to the install file's id and
                        // is skipped.
                        string id = "f:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(group + "\\" + Path.GetFileName(file)));
                        if (ext == ".svg")
                        {
                            var art = LoadSvg(file);
                            if (art == null) continue;
                            // An SVG that carries a known built-in id takes over that id, so saved
                            // decorations using the old code-drawn id now resolve to the file.
                            bool builtIn = art.LegacyId != null && IsBuiltIn(art.LegacyId);
                            if (builtIn) id = art.LegacyId;
                            // First file wins for an id, which also stops the legacy id from being
                            // claimed twice.
                            if (found.ContainsKey(id)) continue;
                            found[id] = art;
                            // Built-in SVGs keep their own size, while others are scaled so the
                            // longer side becomes 220. A 440×220 file gives sc 0.5 and lists as
                            // 220×110. Math.Max(1, …) guards against a zero size.
                            double sc = builtIn ? 1 : 220.0 / Math.Max(1, Math.Max(art.W, art.H));
                            list.Add(new StickerDef(id, DisplayName(file), group, art.W * sc, art.H * sc));
                        }
                        else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp")
                        {
                            // A bitmap whose id is already listed, from the earlier root, is
                            // skipped before any decoding.
                            if (list.Any(d => d.Id == id)) continue;
                            BitmapSource bmp;
                            long sig = Signature(file), seen;
                            // The bitmap is decoded again when either cache entry is missing or
                            // the stored signature differs from the file's current one.
                            if (!images.TryGetValue(id, out bmp) || !imageSigs.TryGetValue(id, out seen) || seen != sig)
                            {
                                try
                                {
                                    // FileShare.ReadWrite lets the file be read while another
                                    // program holds it open. OnLoad reads all pixels inside the
                                    // using block, so the stream can close, and Freeze lets the
                                    // bitmap be used from other threads.
                                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                    {
                                        var bi = new BitmapImage();
                                        bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = fs; bi.EndInit(); bi.Freeze();
                                        bmp = bi;
                                    }
                                }
                                catch { continue; }
                                images[id] = bmp; imageSigs[id] = sig;
                            }
                            // Same longest-side-220 rule as SVGs, using pixel size: an 800×400 PNG
                            // lists as 220×110.
                            double sc = 220.0 / Math.Max(1, Math.Max(bmp.PixelWidth, bmp.PixelHeight));
                            list.Add(new StickerDef(id, DisplayName(file), group, bmp.PixelWidth * sc, bmp.PixelHeight * sc));
                        }
                    }
                }
                ok = true;
            }
            catch (Exception ex) { UI.Log(ex); }

            // Built-ins are the fallback only when the scan threw and found nothing. A successful
            // scan of empty folders leaves All empty.
            if (!ok && list.Count == 0) list.AddRange(BuiltIn);
            svgs = found;
            All = list.ToArray();
        }

        // 붓 꽂이 한 벌을 svg로 내준다. 이미 있는 파일은 건드리지 않는다.
        public static void ExportBuiltIns()
        {
            // Counts per group number the files from 01 within each group, in BuiltIn order. The
            // first three "선" entries become "01 붓 화살표.svg", "02 굽은 화살표.svg" and "03 둥근 화살표.svg".
            var counts = new Dictionary<string, int>();
            foreach (var d in BuiltIn)
            {
                int n; counts.TryGetValue(d.Group, out n); counts[d.Group] = ++n;
                // Writes into the install folder, not the user folder, and creates each group
                // folder as needed.
                string dir = Path.Combine(Folder, d.Group);
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, n.ToString("00") + " " + d.Name + ".svg");
                if (File.Exists(file)) continue;
                // UTF-8 without a byte order mark, to match the encoding the XML declaration
                // states.
                File.WriteAllText(file, ToSvg(d), new UTF8Encoding(false));
            }
        }

        // 코드 도형을 svg로 옮긴다. 선은 lineMark, 안쪽 칠은 fillMark로 그린 뒤 currentColor와 class="inner"로 바꾼다.
        static readonly Color lineMark = Color.FromRgb(1, 2, 3);
        /// <summary>
        /// Marker colours that no real drawing is expected to use, so EmitSvg can tell an outline
        /// or an inner fill from a fixed colour by its RGB alone.
        /// </summary>
        static readonly Color fillMark = Color.FromRgb(4, 5, 6);

        /// <summary>
        /// The shape is drawn at its default size into a DrawingGroup with the marker colours and
        /// then serialised. The fill marker is passed only for shapes CodeHasFill accepts.
        /// </summary>
        static string ToSvg(StickerDef d)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            bool hasFill = CodeHasFill(d.Id);
            bool smart = smartKinds.Contains(d.Id);
            var g = new DrawingGroup();
            using (var dc = g.Open()) DrawCode(dc, d.Id, d.W, d.H, lineMark, hasFill ? fillMark : (Color?)null);

            // Inner fill written for the marker: white for bubbles (matching DrawCode's default),
            // none for the circle, and the outline colour for the rest.
            string innerFill = d.Id.StartsWith("bubble", StringComparison.Ordinal) ? "#ffffff" : d.Id == "circle" ? "none" : "currentColor";
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            sb.Append("<!-- 브릭뷰 장식: ").Append(d.Name).Append(". currentColor = 테두리 색");
            if (hasFill) sb.Append(", class=\"inner\" = 안쪽 색");
            if (smart) sb.Append(". 이 장식은 길이에 맞춰 브릭뷰가 직접 그립니다 (아래 그림은 미리 보기용)");
            sb.Append(" -->\n");
            // The SVG colour attribute sets the default value of currentColor, and numbers use the
            // invariant culture so decimals always use a dot.
            sb.AppendFormat(inv, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {0} {1}\" width=\"{0}\" height=\"{1}\" color=\"#444444\" data-bv-id=\"{2}\"{3}>\n", d.W, d.H, d.Id, smart ? " data-bv-smart=\"1\"" : "");
            // The clip counter is passed by ref through the recursion, so clip ids stay unique
            // across the whole document: clip1, clip2 and so on.
            int clips = 0;
            EmitSvg(sb, g, innerFill, ref clips, "  ");
            sb.Append("</svg>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Walks the drawing tree. Groups become g elements only when they carry a transform, clip
        /// or opacity, geometry drawings become path elements, and any other drawing type is
        /// skipped.
        /// </summary>
        static void EmitSvg(StringBuilder sb, Drawing drawing, string innerFill, ref int clips, string pad)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (drawing is DrawingGroup g)
            {
                var attr = new StringBuilder();
                if (g.Transform != null && !g.Transform.Value.IsIdentity)
                {
                    Matrix m = g.Transform.Value;
                    // Maps WPF matrix fields M11, M12, M21, M22, OffsetX and OffsetY to SVG
                    // matrix(a b c d e f) in that order.
                    attr.AppendFormat(inv, " transform=\"matrix({0:0.#####} {1:0.#####} {2:0.#####} {3:0.#####} {4:0.###} {5:0.###})\"", m.M11, m.M12, m.M21, m.M22, m.OffsetX, m.OffsetY);
                }
                if (g.ClipGeometry != null)
                {
                    bool eo;
                    string cd = PathData(g.ClipGeometry, out eo);
                    // The clipPath is written before the g that refers to it, at the same indent.
                    // A clip whose path text is empty is dropped.
                    if (cd.Length > 0) { clips++; sb.Append(pad).Append("<clipPath id=\"clip").Append(clips).Append("\"><path d=\"").Append(cd).Append("\"/></clipPath>\n"); attr.Append(" clip-path=\"url(#clip").Append(clips).Append(")\""); }
                }
                if (g.Opacity < 1) attr.AppendFormat(inv, " opacity=\"{0:0.##}\"", g.Opacity);
                // Children of an unwrapped group are written at the parent's indent, flattening
                // groups that carry no attributes.
                bool wrap = attr.Length > 0;
                if (wrap) sb.Append(pad).Append("<g").Append(attr).Append(">\n");
                foreach (var k in g.Children) EmitSvg(sb, k, innerFill, ref clips, wrap ? pad + "  " : pad);
                if (wrap) sb.Append(pad).Append("</g>\n");
            }
            else if (drawing is GeometryDrawing gd && gd.Geometry != null)
            {
                bool eo;
                string d = PathData(gd.Geometry, out eo);
                if (d.Length == 0) return;
                sb.Append(pad).Append("<path");
                var fill = gd.Brush as SolidColorBrush;
                // A missing or non-solid brush means no fill. The fill marker becomes
                // class="inner" with the chosen inner fill, and other colours are written as hex
                // or currentColor.
                if (fill == null) sb.Append(" fill=\"none\"");
                else if (Same(fill.Color, fillMark)) sb.Append(" class=\"inner\" fill=\"").Append(innerFill).Append('"');
                else { sb.Append(" fill=\"").Append(ColorText(fill.Color)).Append('"'); if (fill.Color.A < 255) sb.AppendFormat(inv, " fill-opacity=\"{0:0.##}\"", fill.Color.A / 255.0); }
                // The even-odd rule is written only for filled paths, because it has no effect on
                // an unfilled one.
                if (eo && fill != null) sb.Append(" fill-rule=\"evenodd\"");
                Pen pen = gd.Pen;
                var stroke = pen != null ? pen.Brush as SolidColorBrush : null;
                // Only solid brushes with positive thickness become strokes, and only the start
                // cap decides the linecap, since Round sets both caps alike.
                if (stroke != null && pen.Thickness > 0)
                {
                    sb.Append(" stroke=\"").Append(ColorText(stroke.Color)).Append('"');
                    sb.AppendFormat(inv, " stroke-width=\"{0:0.###}\"", pen.Thickness);
                    if (stroke.Color.A < 255) sb.AppendFormat(inv, " stroke-opacity=\"{0:0.##}\"", stroke.Color.A / 255.0);
                    if (pen.StartLineCap == PenLineCap.Round) sb.Append(" stroke-linecap=\"round\"");
                    if (pen.LineJoin == PenLineJoin.Round) sb.Append(" stroke-linejoin=\"round\"");
                }
                sb.Append(" d=\"").Append(d).Append("\"/>\n");
            }
        }

        /// <summary>
        /// Alpha is ignored, so a translucent marker colour still counts as the marker.
        /// </summary>
        static bool Same(Color a, Color b) { return a.R == b.R && a.G == b.G && a.B == b.B; }
        static string ColorText(Color c) { return Same(c, lineMark) ? "currentColor" : "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2"); }

        static string PathData(Geometry geo, out bool evenOdd)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            evenOdd = false;
            // Converts any geometry to path mini-language text in the invariant culture, which can
            // start with a fill-rule prefix that SVG does not accept.
            string d = PathGeometry.CreateFromGeometry(geo).ToString(inv).Trim();
            // "F1" marks nonzero, so evenOdd stays false. "F0" or no prefix means even-odd, which
            // is PathGeometry's default fill rule.
            if (d.StartsWith("F1", StringComparison.Ordinal)) d = d.Substring(2).TrimStart();
            else if (d.StartsWith("F0", StringComparison.Ordinal)) { d = d.Substring(2).TrimStart(); evenOdd = true; }
            else evenOdd = true;
            // 좌표를 소수 둘째 자리까지 다듬는다.
            return Regex.Replace(d, @"-?\d+(\.\d+)?(E[+-]?\d+)?", m => Math.Round(double.Parse(m.Value, System.Globalization.NumberStyles.Float, inv), 2).ToString("0.##", inv));
        }

        /// <summary>
        /// Searches All first, then falls back to BuiltIn, so a code-drawn id still resolves when
        /// the last Reload did not list it. An unknown id returns null.
        /// </summary>
        public static StickerDef Find(string id)
        {
            foreach (var d in All) if (d.Id == id) return d;
            foreach (var d in BuiltIn) if (d.Id == id) return d;
            return null;
        }

        /// <summary>
        /// A loaded SVG answers for itself unless it is a smart one drawn by code, which like
        /// unknown ids falls back to the code shapes' rule.
        /// </summary>
        public static bool HasFill(string kind)
        {
            SvgArt svg;
            if (svgs.TryGetValue(kind, out svg) && !UsesCode(svg)) return svg.HasInner;
            return CodeHasFill(kind);
        }

        /// <summary>
        /// Only a non-smart loaded SVG can report its own colour. Code-drawn and image kinds return
        /// null.
        /// </summary>
        public static Color? OwnColor(string kind)
        {
            SvgArt svg;
            return svgs.TryGetValue(kind, out svg) && !UsesCode(svg) ? svg.OwnColor : null;
        }

        /// <summary>
        /// True only for ids with a decoded bitmap in the cache.
        /// </summary>
        public static bool IsImage(string kind) { return images.ContainsKey(kind); }

        static bool CodeHasFill(string kind)
        {
            // Matches DrawCode: every "bubble…" kind, heart, star and circle take a second brush
            // for their inside.
            return kind.StartsWith("bubble", StringComparison.Ordinal) || kind == "heart" || kind == "star" || kind == "circle";
        }

        // 스마트로 저장한 그림은 길이에 맞춰 브릭뷰가 그리므로 코드 그림을 쓴다.
        static bool UsesCode(SvgArt svg) { return svg.Smart && svg.LegacyId != null && smartKinds.Contains(svg.LegacyId); }

        /// <summary>
        /// Code-drawn defaults follow DrawCode's own fallbacks: white inside bubbles, a transparent
        /// circle and the outline colour for the rest.
        /// </summary>
        public static Color DefaultFill(string kind, Color color)
        {
            SvgArt svg;
            if (svgs.TryGetValue(kind, out svg) && !UsesCode(svg)) return svg.InnerDefault(color);
            if (kind.StartsWith("bubble", StringComparison.Ordinal)) return Colors.White;
            if (kind == "circle") return Colors.Transparent;
            return color;
        }

        /// <summary>
        /// Dispatch order matters: a loaded SVG is checked first, and a smart one is redrawn by
        /// code under its legacy id at the asked size. A file id with no SVG draws its bitmap
        /// stretched to w×h, or nothing if it is not cached, and every other kind goes to DrawCode.
        /// </summary>
        public static void Draw(DrawingContext dc, string kind, double w, double h, Color color, Color? fill = null)
        {
            SvgArt svg;
            if (svgs.TryGetValue(kind, out svg))
            {
                if (!UsesCode(svg)) { svg.Draw(dc, w, h, color, fill); return; }
                kind = svg.LegacyId;
            }
            else if (kind.StartsWith("f:", StringComparison.Ordinal))
            {
                BitmapSource img;
                if (images.TryGetValue(kind, out img)) dc.DrawImage(img, new Rect(0, 0, w, h));
                return;
            }
            DrawCode(dc, kind, w, h, color, fill);
        }

        /// <summary>
        /// Draws a shape procedurally into a w×h box with outline colour color and optional inner
        /// fill. Kinds not listed in the switch draw nothing.
        /// </summary>
        static void DrawCode(DrawingContext dc, string kind, double w, double h, Color color, Color? fill)
        {
            var b = new SolidColorBrush(color);
            Brush fb = fill.HasValue ? new SolidColorBrush(fill.Value) : null;
            // m is the shorter side, so stroke widths and head sizes of square-ish shapes scale
            // with the smaller dimension.
            double m = Math.Min(w, h), cy = h / 2;
            switch (kind)
            {
                case "arrow":
                    {
                        // The shaft runs from 2% to 74% of the width with a gentle sine wobble,
                        // leaving the rest for the head.
                        Func<double, Point> f = u => new Point(w * (0.02 + 0.72 * u), cy + Math.Sin(u * 3.3) * h * 0.05);
                        var pts = Sample(f, 46);
                        dc.DrawGeometry(b, null, Ribbon(pts, u => h * (0.07 + 0.09 * Math.Pow(u, 0.7)), 11, 0.45));
                        // The head's tip y repeats the shaft's wobble at u = 1, and its length is
                        // the smaller of 0.3w and 1.05h: 78 for the 260×76 default.
                        Head(dc, b, new Point(w * 0.985, cy + Math.Sin(3.3) * h * 0.05), new Vector(1, 0.03), Math.Min(w * 0.3, h * 1.05), h * 0.44);
                        break;
                    }
                case "arrow_curve":
                    {
                        var p0 = new Point(w * 0.06, h * 0.16); var p1 = new Point(w * 1.02, h * 0.02); var p2 = new Point(w * 0.66, h * 0.76);
                        // Quadratic Bézier with p1 as control point. It passes outside the box
                        // near p1 but ends at p2 inside it.
                        Func<double, Point> f = u => new Point((1 - u) * (1 - u) * p0.X + 2 * u * (1 - u) * p1.X + u * u * p2.X, (1 - u) * (1 - u) * p0.Y + 2 * u * (1 - u) * p1.Y + u * u * p2.Y);
                        var pts = Sample(f, 46);
                        dc.DrawGeometry(b, null, Ribbon(pts, u => m * (0.018 + 0.045 * u), 23, 0.4));
                        // A quadratic's end tangent points from p1 to p2, so the head lines up
                        // with the shaft. The tip lies 0.2m past p2 and the head is 0.3m long, so
                        // its base overlaps the shaft by 0.1m.
                        var dir = Norm(p2 - p1);
                        Head(dc, b, p2 + dir * m * 0.2, dir, m * 0.3, m * 0.16);
                        break;
                    }
                case "arrow_loop":
                    {
                        // The arc starts at −205° and sweeps 285° to end at 80°. With y pointing
                        // down, this runs clockwise on screen.
                        double r = m * 0.34, a0 = -205, sweep = 285;
                        var c0 = new Point(w * 0.5, h * 0.47);
                        Func<double, Point> f = u =>
                        {
                            double ang = (a0 + sweep * u) * Math.PI / 180;
                            return new Point(c0.X + r * Math.Cos(ang), c0.Y + r * Math.Sin(ang));
                        };
                        var pts = Sample(f, 60);
                        dc.DrawGeometry(b, null, Ribbon(pts, u => m * (0.02 + 0.05 * u), 31, 0.4));
                        double aEnd = (a0 + sweep) * Math.PI / 180;
                        // (−sin, cos) is the tangent for increasing angle, so the head continues
                        // the arc's direction at its end.
                        var dir = new Vector(-Math.Sin(aEnd), Math.Cos(aEnd));
                        var tip = new Point(c0.X + r * Math.Cos(aEnd), c0.Y + r * Math.Sin(aEnd));
                        Head(dc, b, tip + dir * m * 0.2, dir, m * 0.3, m * 0.17);
                        break;
                    }
                case "arrow_thin":
                case "arrow_both":
                    {
                        // 가는 화살표 — arrow_both는 양쪽에 촉이 난다.
                        double lw = Math.Max(1, h * 0.085), hd = h * 0.62, ha = h * 0.36;
                        var pen = Round(b, lw);
                        // Ends are inset by the line width so the round caps and the head strokes
                        // stay inside the box. A 46-high arrow has lw 3.91.
                        var l = new Point(lw, cy); var rr = new Point(w - lw, cy);
                        dc.DrawLine(pen, l, rr);
                        dc.DrawGeometry(null, pen, Polyline(new[] { new Point(rr.X - hd, cy - ha), rr, new Point(rr.X - hd, cy + ha) }));
                        if (kind == "arrow_both") dc.DrawGeometry(null, pen, Polyline(new[] { new Point(l.X + hd, cy - ha), l, new Point(l.X + hd, cy + ha) }));
                        break;
                    }
                case "wave2":
                case "wave":
                    {
                        Func<double, Point> f = null;
                        int rows = kind == "wave" ? 1 : 2;
                        // Stroke width is 17% of the row height for one row and 15% for two. amp
                        // is half the row minus the stroke, so crests stay inside the row.
                        double rowH = h / rows, th = rowH * (rows == 1 ? 0.17 : 0.15);
                        double amp = rowH / 2 - th;
                        // Wave count keeps each period about 1.9 row heights long. For 260×34, th
                        // is 5.78 and (260 − 11.56)/64.6 ≈ 3.85, giving 4 waves, never fewer than
                        // 1.
                        int waves = Math.Max(1, (int)Math.Round((w - th * 2) / (rowH * 1.9)));
                        for (int row = 0; row < rows; row++)
                        {
                            double y0 = rowH * (row + 0.5);
                            f = u => new Point(th + (w - 2 * th) * u, y0 - Math.Sin(u * waves * Math.PI * 2) * amp);
                            var pts = Sample(f, waves * 24);
                            dc.DrawGeometry(null, Round(b, th), Polyline(pts));
                        }
                        break;
                    }
                case "dots":
                    {
                        // Dot radius is 0.3h, with centres 3.6 radii apart. For 260×22, rr is 6.6
                        // and step is 23.76, so n = floor(246.8/23.76) + 1 = 11 dots, and x0 =
                        // (260 − 237.6)/2 = 11.2 centres the row.
                        double rr = h * 0.3, step = rr * 3.6;
                        int n = Math.Max(1, (int)Math.Floor((w - 2 * rr) / step) + 1);
                        double x0 = (w - (n - 1) * step) / 2;
                        for (int i = 0; i < n; i++) dc.DrawEllipse(b, null, new Point(x0 + i * step, cy), rr, rr);
                        break;
                    }
                case "underline":
                    {
                        Func<double, Point> f = u => new Point(w * (0.01 + 0.98 * u), cy + Math.Sin(u * 5.2) * h * 0.07);
                        var pts = Sample(f, 60);
                        // The width follows a flattened sine, so the stroke tapers to thin ends
                        // and is widest in the middle. The 0.04–0.92 range keeps the ends from
                        // reaching zero.
                        dc.DrawGeometry(b, null, Ribbon(pts, u => h * 0.34 * Math.Pow(Math.Sin(Math.PI * (0.04 + 0.92 * u)), 0.45), 47, 0.55));
                        break;
                    }
                case "coil":
                    {
                        // For 260×44, th is 3.3, r is 18.7, x0 is 22 and len is 216, so turns =
                        // round(216/23.375) = 9. At least 2 turns are drawn.
                        double th = Math.Max(1, h * 0.075);
                        double r = h / 2 - th;
                        double x0 = r + th, len = w - 2 * (r + th);
                        int turns = Math.Max(2, (int)Math.Round(len / (r * 1.25)));
                        Func<double, Point> f = u =>
                        {
                            // Starting at π puts the first point at x0 − r, which is the left
                            // inset th, with each turn advancing len/turns along x.
                            double ang = u * turns * Math.PI * 2 + Math.PI;
                            return new Point(x0 + len * u + r * Math.Cos(ang), cy - r * Math.Sin(ang));
                        };
                        var pts = Sample(f, turns * 28);
                        dc.DrawGeometry(null, Round(b, th), Polyline(pts));
                        break;
                    }
                case "circle":
                    {
                        Func<double, Point> f = u =>
                        {
                            // The stroke runs 400° from −110°, overlapping itself by 40°, while k
                            // shrinks the radius by 9% so the end passes inside the start like a
                            // hand-drawn ring.
                            double ang = (-110 + 400 * u) * Math.PI / 180;
                            double k = 1 - 0.09 * u;
                            return new Point(w * 0.5 + w * 0.47 * k * Math.Cos(ang), h * 0.5 + h * 0.45 * k * Math.Sin(ang));
                        };
                        var pts = Sample(f, 90);
                        // The fill ellipse is slightly smaller than the stroke's radii, so it sits
                        // inside the drawn ring.
                        if (fb != null) dc.DrawEllipse(fb, null, new Point(w * 0.5, h * 0.5), w * 0.44, h * 0.42);
                        dc.DrawGeometry(b, null, Ribbon(pts, u => m * (0.016 + 0.022 * Math.Sin(Math.PI * u)), 59, 0.45));
                        break;
                    }
                case "check":
                    {
                        var a1 = new Point(w * 0.08, h * 0.52); var a2 = new Point(w * 0.37, h * 0.84); var a3 = new Point(w * 0.93, h * 0.1);
                        var pts = new List<Point>();
                        for (int i = 0; i <= 14; i++) pts.Add(a1 + (a2 - a1) * (i / 14.0));
                        // The second leg starts at i = 1 so the corner point a2 is not added
                        // twice. That makes 15 + 26 = 41 samples, with the ribbon thickening
                        // toward the long stroke's end.
                        for (int i = 1; i <= 26; i++) pts.Add(a2 + (a3 - a2) * (i / 26.0));
                        dc.DrawGeometry(b, null, Ribbon(pts, u => m * (0.045 + 0.04 * u), 67, 0.35));
                        break;
                    }
                case "heart":
                    {
                        Func<double, Point> f = u =>
                        {
                            double t = u * 2 * Math.PI;
                            double x = 16 * Math.Pow(Math.Sin(t), 3);
                            double y = 13 * Math.Cos(t) - 5 * Math.Cos(2 * t) - 2 * Math.Cos(3 * t) - Math.Cos(4 * t);
                            // Standard parametric heart curve: x spans ±16 and y about −17 to 12.
                            // Dividing by 34 and 30, and shifting y by 2.5, fits it into 94% of
                            // the box.
                            return new Point(w / 2 + x / 34 * w * 0.94, h * 0.5 - (y + 2.5) / 30 * h * 0.94);
                        };
                        var pts = Sample(f, 80);
                        if (fb == null) dc.DrawGeometry(b, null, Polygon(pts.ToArray()));
                        else
                        {
                            double inset = m * 0.07;
                            // Scaling about the centre by 1 − inset/w and 1 − inset/h shrinks each
                            // side by inset/2, which is the half of the pen that would otherwise
                            // spill past the box.
                            dc.PushTransform(new ScaleTransform(1 - inset / w, 1 - inset / h, w / 2, h / 2));
                            dc.DrawGeometry(fb, new Pen(b, inset) { LineJoin = PenLineJoin.Round }, Polygon(pts.ToArray()));
                            dc.Pop();
                        }
                        break;
                    }
                case "star":
                    {
                        var pts = new Point[10];
                        double outer = m * 0.46, inner = m * 0.2;
                        for (int i = 0; i < 10; i++)
                        {
                            // Ten vertices 36° apart from straight up, with even indices on the
                            // outer radius and odd on the inner, give a five-pointed star centred
                            // a little below middle.
                            double ang = (-90 + i * 36) * Math.PI / 180;
                            double r = i % 2 == 0 ? outer : inner;
                            pts[i] = new Point(w / 2 + r * Math.Cos(ang), h * 0.53 + r * Math.Sin(ang));
                        }
                        // Without a fill the star is filled with the outline brush, so it is solid
                        // in one colour.
                        dc.DrawGeometry(fb ?? b, new Pen(b, m * 0.07) { LineJoin = PenLineJoin.Round }, Polygon(pts));
                        break;
                    }
                case "bubble":
                    {
                        double th2 = Math.Max(1, m * 0.035);
                        // The body is a rounded rectangle over the top 74% of the height, inset by
                        // the pen width. The triangle tail is unioned with it so a single outline
                        // goes around both.
                        Geometry body = new RectangleGeometry(new Rect(th2, th2, w - 2 * th2, h * 0.74 - th2), h * 0.2, h * 0.2);
                        Geometry tail = Polygon(new Point(w * 0.2, h * 0.66), new Point(w * 0.4, h * 0.66), new Point(w * 0.17, h - th2));
                        var shape = Geometry.Combine(body, tail, GeometryCombineMode.Union, null);
                        dc.DrawGeometry(fb ?? Brushes.White, new Pen(b, th2) { LineJoin = PenLineJoin.Round }, shape);
                        break;
                    }
                case "bubble_round":
                    {
                        double th2 = Math.Max(1, m * 0.035);
                        Geometry body = new EllipseGeometry(new Point(w / 2, h * 0.41), w / 2 - th2, h * 0.41 - th2);
                        Geometry tail = Polygon(new Point(w * 0.24, h * 0.66), new Point(w * 0.42, h * 0.76), new Point(w * 0.16, h - th2));
                        var shape = Geometry.Combine(body, tail, GeometryCombineMode.Union, null);
                        dc.DrawGeometry(fb ?? Brushes.White, new Pen(b, th2) { LineJoin = PenLineJoin.Round }, shape);
                        break;
                    }
                case "bubble_comic":
                case "bubble_comic_thin":
                    {
                        double th2 = Math.Max(1, m * 0.03);
                        double bx = w / 2, by = h * 0.44, ra = w / 2 - th2, rb = h * 0.44 - th2, n = 2.7;
                        var body = Sample(u =>
                        {
                            double a = u * 2 * Math.PI;
                            double cos = Math.Cos(a), sin = Math.Sin(a);
                            // Superellipse with exponent 2/n (n = 2.7), which gives a squarer oval
                            // than an ellipse. Sign keeps each quadrant on its own side.
                            return new Point(bx + ra * Math.Sign(cos) * Math.Pow(Math.Abs(cos), 2 / n), by + rb * Math.Sign(sin) * Math.Pow(Math.Abs(sin), 2 / n));
                        }, 120);
                        // The sample at u = 1 repeats the one at u = 0, so it is removed before
                        // the polygon closes itself.
                        body.RemoveAt(body.Count - 1);
                        var fig = new StreamGeometry { FillRule = FillRule.Nonzero };
                        using (var c = fig.Open())
                        {
                            // The tail is a closed, filled figure of two quadratic curves meeting
                            // at the lower-right point, unioned with the body so no seam is
                            // outlined.
                            c.BeginFigure(new Point(w * 0.62, h * 0.8), true, true);
                            c.QuadraticBezierTo(new Point(w * 0.7, h * 0.9), new Point(w * 0.83, h - th2), true, true);
                            c.QuadraticBezierTo(new Point(w * 0.775, h * 0.9), new Point(w * 0.775, h * 0.76), true, true);
                        }
                        var shape = Geometry.Combine(Polygon(body.ToArray()), fig, GeometryCombineMode.Union, null);
                        dc.DrawGeometry(fb ?? Brushes.White, new Pen(b, th2) { LineJoin = PenLineJoin.Round }, shape);
                        break;
                    }
                case "bubble_think":
                    {
                        double th2 = Math.Max(1, m * 0.035);
                        // Each puff is centre x, centre y, radius x and radius y as fractions of w
                        // and h, and all are unioned into one cloud outline.
                        double[][] puffs = { new[] { 0.28, 0.30, 0.22, 0.22 }, new[] { 0.52, 0.24, 0.24, 0.20 }, new[] { 0.76, 0.34, 0.20, 0.22 }, new[] { 0.64, 0.52, 0.26, 0.20 }, new[] { 0.34, 0.52, 0.26, 0.20 } };
                        Geometry shape = null;
                        foreach (var p in puffs)
                        {
                            var g = new EllipseGeometry(new Point(w * p[0], h * p[1]), w * p[2], h * p[3]);
                            shape = shape == null ? g : Geometry.Combine(shape, g, GeometryCombineMode.Union, null);
                        }
                        var brush = fb ?? Brushes.White;
                        var pen = new Pen(b, th2) { LineJoin = PenLineJoin.Round };
                        dc.DrawGeometry(brush, pen, shape);
                        // Two trailing circles shrink toward the lower left, away from the cloud.
                        // The last is lifted by the pen width so it stays inside the box.
                        dc.DrawEllipse(brush, pen, new Point(w * 0.24, h * 0.83), m * 0.07, m * 0.07);
                        dc.DrawEllipse(brush, pen, new Point(w * 0.13, h * 0.95 - th2), m * 0.04, m * 0.04);
                        break;
                    }
                case "tape_stripe":
                case "tape":
                case "tape_dot":
                    {
                        int teeth = 6;
                        double tooth = h * 0.1;
                        var pts = new List<Point>();
                        // Six teeth per edge: 13 points run down the left edge alternating x 0 and
                        // tooth, then 13 run back up the right edge, giving zigzag torn ends.
                        for (int i = 0; i <= teeth * 2; i++) pts.Add(new Point(i % 2 == 0 ? 0 : tooth, h * i / (teeth * 2.0)));
                        for (int i = teeth * 2; i >= 0; i--) pts.Add(new Point(i % 2 == 0 ? w : w - tooth, h * i / (teeth * 2.0)));
                        var shape = Polygon(pts.ToArray());
                        // The body is the given colour at alpha 200 (≈78%), whatever the input
                        // alpha.
                        Color sm = Color.FromArgb(200, color.R, color.G, color.B);
                        dc.DrawGeometry(new SolidColorBrush(sm), null, shape);
                        var hi = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255));
                        // The stripes and dots below overshoot the tape on purpose and are clipped
                        // to its outline. The clip is removed again by the Pop after the branch.
                        dc.PushClip(shape);
                        if (kind == "tape_stripe")
                        {
                            var pen = new Pen(hi, h * 0.15);
                            // Diagonal bands start one height left of the tape and end one height
                            // past it, so the slanted lines cover both corners.
                            for (double x = -h; x < w + h; x += h * 0.46) dc.DrawLine(pen, new Point(x, h * 1.1), new Point(x + h * 0.9, -h * 0.1));
                        }
                        else if (kind == "tape_dot")
                        {
                            double rr = h * 0.1, pitch = h * 0.42;
                            int rowi = 0;
                            for (double yy = h * 0.27; yy < h; yy += h * 0.46, rowi++)
                                for (double xx = (rowi % 2 == 0 ? pitch / 2 : pitch); xx < w; xx += pitch) dc.DrawEllipse(hi, null, new Point(xx, yy), rr, rr);
                        }
                        dc.Pop();
                        break;
                    }
            }
        }

        /// <summary>
        /// A near-zero vector gives (1, 0) instead of dividing by zero, so repeated points never
        /// produce NaN coordinates.
        /// </summary>
        static Vector Norm(Vector v) { double l = v.Length; return l < 1e-9 ? new Vector(1, 0) : v / l; }

        // 곡선을 u 0~1 사이의 고른 간격으로 나눈 점들로 만든다.
        static List<Point> Sample(Func<double, Point> f, int n)
        {
            var pts = new List<Point>(n + 1);
            // n segments give n + 1 points, including both ends at u = 0 and u = 1.
            for (int i = 0; i <= n; i++) pts.Add(f(i / (double)n));
            return pts;
        }

        // 점들을 따라 두께가 다른 띠(기둥)를 만든다.
        static Geometry Ribbon(IList<Point> pts, Func<double, double> half, int seed, double rough)
        {
            // A fixed seed per shape makes the rough edge look the same every time it is drawn.
            var rnd = new Random(seed);
            int n = pts.Count;
            var L = new Point[n]; var R = new Point[n];
            double off1 = 0, off2 = 0;
            for (int i = 0; i < n; i++)
            {
                // Direction comes from the neighbours on both sides, falling back to one side at
                // the ends, and the normal is that direction turned 90°.
                var d = Norm(pts[Math.Min(i + 1, n - 1)] - pts[Math.Max(i - 1, 0)]);
                var nrm = new Vector(-d.Y, d.X);
                double hw = Math.Max(0, half(i / (n - 1.0)));
                // Each edge has its own offset, which is 55% of the previous one plus new noise
                // scaled by rough, giving a smooth wobble instead of jitter.
                off1 = off1 * 0.55 + (rnd.NextDouble() - 0.5) * rough;
                off2 = off2 * 0.55 + (rnd.NextDouble() - 0.5) * rough;
                L[i] = pts[i] + nrm * hw * (1 + off1);
                R[i] = pts[i] - nrm * hw * (1 + off2);
            }
            var g = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (var ctx = g.Open())
            {
                // The outline goes down the left edge and back up the right edge, giving one
                // closed, filled band.
                ctx.BeginFigure(L[0], true, true);
                for (int i = 1; i < n; i++) ctx.LineTo(L[i], true, true);
                for (int i = n - 1; i >= 0; i--) ctx.LineTo(R[i], true, true);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Closed and filled with the nonzero rule. At least one point is required, and the frozen
        /// result can be shared freely.
        /// </summary>
        static Geometry Polygon(params Point[] pts)
        {
            var g = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(pts[0], true, true);
                for (int i = 1; i < pts.Length; i++) ctx.LineTo(pts[i], true, true);
            }
            g.Freeze();
            return g;
        }

        static Geometry Polyline(IList<Point> pts)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                // Open and unfilled, so only the pen draws it.
                ctx.BeginFigure(pts[0], false, false);
                for (int i = 1; i < pts.Count; i++) ctx.LineTo(pts[i], true, true);
            }
            g.Freeze();
            return g;
        }

        // 화살촉 — 채운 뒤 둥근 이음매의 선을 둘러 끝을 무디게 한다.
        static void Head(DrawingContext dc, Brush b, Point tip, Vector dir, double len, double halfW)
        {
            dir = Norm(dir);
            var nrm = new Vector(-dir.Y, dir.X);
            var back = tip - dir * len;
            var pen = new Pen(b, len * 0.1) { LineJoin = PenLineJoin.Round };
            // Four points: the two base corners, the tip and a notch 30% of the length in from the
            // base, which gives a swept-back head.
            dc.DrawGeometry(b, pen, Polygon(back + nrm * halfW, tip, back - nrm * halfW, back + dir * len * 0.3));
        }

        static Pen Round(Brush b, double th)
        {
            // Round caps and joins on both ends, used for the thin arrows, waves and coil.
            return new Pen(b, th) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        }
    }
}
