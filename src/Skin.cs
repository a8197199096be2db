/*
 * Loads picture-frame skins from ini files and turns each one into drawings placed around a photo
 * of a given size. Skins.Reload scans the program's skin folder and the user's skin folder and
 * parses each ini through Skin.FromIni, reusing cached results while a file's last-write time is
 * unchanged. It then publishes a new list with the built-in polaroid first. Skin.Build takes a
 * photo's width and height and returns a Layout: margins for each side, an Under drawing painted
 * beneath the photo and, for transparent-type skins, an Over drawing painted on top. Frame bitmaps
 * are cut into four corners and four edges and scaled by the photo's long side relative to 1000.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
    // 사진틀(Skin) 한 개. 사진 둘레에 여백을 두고 그 자리에 틀을 그린다.
    internal sealed class Skin
    {
        public string Id;
        public string Title;
        public bool BuiltIn;
        public string IniPath;
        /// <summary>
        /// Last-write UTC time of the ini when it was parsed; Reload compares it with the file's
        /// current time to decide whether to re-parse.
        /// </summary>
        public DateTime Stamp;

        /// <summary>
        /// For skins made by FromIni, horz is the part in use; vert is set only for direction=1
        /// skins and is used for portrait photos.
        /// </summary>
        private Part horz;
        private Part vert;
        /// <summary>
        /// True when Info's type starts with "transparent"; Build then stretches the whole bitmap
        /// over the photo instead of slicing it.
        /// </summary>
        private bool fit;
        private ImageSource preview;
        /// <summary>
        /// Separates "not built yet" from "build failed", so a failing skin is not retried on every
        /// Preview call.
        /// </summary>
        private bool previewTried;

        private static string ReadText(string file)
        {
            // UTF-8로 먼저 읽고, 잘못된 바이트가 있으면 한국어 코드페이지(949)로 읽는다.
            byte[] b = File.ReadAllBytes(file);
            // The strict decoder throws on invalid bytes, which is what triggers the fallback.
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch { return Encoding.GetEncoding(949).GetString(b); }
        }

        /// <summary>
        /// Reads the first two integers of a value split on spaces, tabs or commas; a missing
        /// dictionary, key, field or unparsable number leaves 0, so "12, 30" gives [12,30] and "7"
        /// gives [7,0].
        /// </summary>
        private static int[] Pair(Dictionary<string, string> d, string key)
        {
            string v;
            int[] r = new int[2];
            if (d == null || !d.TryGetValue(key, out v)) return r;
            string[] a = v.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < 2 && i < a.Length; i++) int.TryParse(a[i], out r[i]);
            return r;
        }

        /// <summary>
        /// Builds a Part from the [Skin+suffix] section and the optional [Make+suffix] section,
        /// returning null when the Skin section, its file key or the image file is missing.
        /// </summary>
        private static Part ReadPart(Dictionary<string, Dictionary<string, string>> sec, string suffix, string dir)
        {
            Dictionary<string, string> skin;
            if (!sec.TryGetValue("Skin" + suffix, out skin)) return null;
            Dictionary<string, string> make;
            sec.TryGetValue("Make" + suffix, out make);
            string file;
            if (!skin.TryGetValue("file", out file) || file.Length == 0) return null;

            // The image file name is resolved against the ini's folder.
            Part p = new Part { File = Path.Combine(dir, file) };
            if (!File.Exists(p.File)) return null;

            string[] keys = { "upleft", "upmid", "upright", "ctleft", "ctright", "btleft", "btmid", "btright" };
            // Each key gives the pixel width and height of one piece of the frame bitmap, stored
            // in P in the same order.
            for (int i = 0; i < 8; i++) p.P[i] = Pair(skin, keys[i]);
            string stretch;
            // Edges tile only when stretch_mode is exactly "1" after trimming; any other value
            // stretches each edge once.
            p.Tile = make != null && make.TryGetValue("stretch_mode", out stretch) && stretch.Trim() == "1";

            // pic_drawpt is where the photo's top-left sits inside the frame, and extraspace is
            // the total width and height the frame adds; Build takes right and bottom margins as
            // extraspace minus pic_drawpt.
            int[] pic = Pair(make, "pic_drawpt");
            int[] extra = Pair(make, "extraspace");
            p.PicX = pic[0]; p.PicY = pic[1];
            p.ExtraW = extra[0]; p.ExtraH = extra[1];
            return p;
        }

        /// <summary>
        /// Parses a minimal ini: section and key names are case-insensitive, ';' lines are skipped,
        /// keys before any section are ignored, a repeated section merges into the first, and a
        /// repeated key keeps the last value. Returns null when no usable frame part loads.
        /// </summary>
        public static Skin FromIni(string ini, string id)
        {
            Dictionary<string, Dictionary<string, string>> sec = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> cur = null;
            // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, which the Trim below
            // removes.
            foreach (string raw in ReadText(ini).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';') continue;
                if (line[0] == '[')
                {
                    string name = line.Trim('[', ']', ' ', '\t');
                    if (!sec.TryGetValue(name, out cur)) sec[name] = cur = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                // Rejects lines without '=' and lines whose key would be empty.
                if (eq <= 0 || cur == null) continue;
                cur[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            Dictionary<string, string> info;
            sec.TryGetValue("Info", out info);
            string title = null, type = null, direction = null;
            if (info != null) { info.TryGetValue("title", out title); info.TryGetValue("type", out type); info.TryGetValue("direction", out direction); }
            string dir = Path.GetDirectoryName(ini);
            // Title falls back to the ini file name without extension when missing or blank.
            Skin s = new Skin { Id = id, Title = string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(ini) : title.Trim(), IniPath = ini };
            s.fit = type != null && type.Trim().StartsWith("transparent", StringComparison.OrdinalIgnoreCase);

            // direction=1은 가로형·세로형을 따로 붙여서 창의 긴 변에 맞춘다.
            bool two = direction == "1" && sec.ContainsKey("Skin-Horz");
            s.horz = ReadPart(sec, two ? "-Horz" : "", dir);
            if (two) s.vert = ReadPart(sec, "-Vert", dir);
            // If the horizontal part failed but the vertical one loaded, the vertical one is
            // promoted, so a returned skin always has horz set.
            if (s.horz == null) { s.horz = s.vert; s.vert = null; }
            return s.horz == null ? null : s;
        }

        /// <summary>
        /// Records the drawing commands into a frozen DrawingGroup; aliased edge mode keeps the
        /// borders of adjacent pieces from being anti-aliased.
        /// </summary>
        private static Drawing Frozen(Action<DrawingContext> paint)
        {
            DrawingGroup g = new DrawingGroup();
            RenderOptions.SetEdgeMode(g, EdgeMode.Aliased);
            using (DrawingContext dc = g.Open()) paint(dc);
            g.Freeze();
            return g;
        }

        private static void Piece(DrawingContext dc, BitmapSource bmp, int sx, int sy, int sw, int sh, Rect dest)
        {
            // Empty rectangles and source regions outside the bitmap are skipped, so a bad ini
            // coordinate draws nothing instead of reaching CroppedBitmap.
            if (sw <= 0 || sh <= 0 || dest.Width <= 0 || dest.Height <= 0) return;
            if (sx < 0 || sy < 0 || sx + sw > bmp.PixelWidth || sy + sh > bmp.PixelHeight) return;
            CroppedBitmap c = new CroppedBitmap(bmp, new Int32Rect(sx, sy, sw, sh));
            c.Freeze();
            dc.DrawImage(c, dest);
        }

        // stretch_mode=1이면 가장자리 띠를 배율 k로 맞춰 반복한다(타일). 아니면 한 번 늘인다.
        private static void Edge(DrawingContext dc, BitmapSource bmp, int sx, int sy, int sw, int sh, Rect dest, bool tile, bool horizontal, double k)
        {
            if (sw <= 0 || sh <= 0 || dest.Width <= 0 || dest.Height <= 0) return;
            if (!tile) { Piece(dc, bmp, sx, sy, sw, sh, dest); return; }
            // On-screen length of one tile is the source length times k, rounded and at least 1;
            // for example, sw=40 and k=1.5 give tiles every 60 units.
            double rep = Math.Max(1, Math.Round((horizontal ? sw : sh) * k));
            // The clip trims the last tile where it overshoots the destination.
            dc.PushClip(new RectangleGeometry(dest));
            if (horizontal) for (double x = dest.X; x < dest.Right; x += rep) Piece(dc, bmp, sx, sy, sw, sh, new Rect(x, dest.Y, rep, dest.Height));
            else for (double y = dest.Y; y < dest.Bottom; y += rep) Piece(dc, bmp, sx, sy, sw, sh, new Rect(dest.X, y, dest.Width, rep));
            dc.Pop();
        }

        /// <summary>
        /// W and H are the photo's pixel size; the returned margins and drawings use the same
        /// units.
        /// </summary>
        public Layout Build(int W, int H)
        {
            Layout l = new Layout();
            if (BuiltIn)
            {
                // 폴라로이드: 위·왼·오른쪽은 긴 변의 4.5%, 아래는 12% 둔다.
                double s = Math.Round(Math.Max(W, H) * 0.045);
                double cap = Math.Round(Math.Max(W, H) * 0.12);
                l.Left = l.Top = l.Right = s; l.Bottom = cap;
                Rect paper = new Rect(0, 0, W + s * 2, H + s + cap);
                l.Under = Frozen(delegate(DrawingContext dc)
                {
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(252, 252, 250)), null, paper);
                });
                return l;
            }

            // Portrait photos (H greater than W) use vert when it exists; square and landscape
            // photos use horz.
            Part p = W >= H || vert == null ? horz : vert;
            BitmapSource bmp = p.Bitmap;
            // 사진틀 좌표는 긴 변 1000 기준이며, 그보다 크면 비율로 키운다.
            double k = Math.Max(1, Math.Max(W, H) / 1000.0);
            Func<double, double> R = delegate(double v) { return Math.Round(v * k); };
            l.Left = Math.Max(0, R(p.PicX));
            l.Top = Math.Max(0, R(p.PicY));
            // Margins are clamped to 0 when extraspace is smaller than pic_drawpt.
            l.Right = Math.Max(0, R(p.ExtraW - p.PicX));
            l.Bottom = Math.Max(0, R(p.ExtraH - p.PicY));
            double PW = W + l.Left + l.Right, PH = H + l.Top + l.Bottom;
            Rect all = new Rect(0, 0, PW, PH);

            if (fit)
            {
                // White fills the whole page under the photo, and Over stretches the entire bitmap
                // across it, so the bitmap's transparent areas show the photo.
                l.Under = Frozen(delegate(DrawingContext dc) { dc.DrawRectangle(Brushes.White, null, all); });
                l.Over = Frozen(delegate(DrawingContext dc)
                {
                    dc.DrawRectangle(Brushes.Transparent, null, all);
                    dc.DrawImage(bmp, all);
                });
                return l;
            }

            l.Under = Frozen(delegate(DrawingContext dc)
            {
                dc.DrawRectangle(Brushes.White, null, all);
                // The bitmap is read as a 3×3 grid whose columns start at 0, cl and cc and whose
                // rows start at 0, ut and cr; for example, UL 30×20, UM 50×20 and CL 30×40 put the
                // middle column at x=30, the right column at x=80 and the middle row at y=20.
                int[] UL = p.P[0], UM = p.P[1], UR = p.P[2], CL = p.P[3], CRv = p.P[4], BL = p.P[5], BM = p.P[6], BR = p.P[7];
                int cl = Math.Max(UL[0], Math.Max(CL[0], BL[0])); // 왼쪽 열 너비
                int vc = Math.Max(UM[0], BM[0]);                  // 가운데 열 너비
                int ut = Math.Max(UL[1], Math.Max(UM[1], UR[1])); // 위쪽 가로 띠 높이
                int rt = Math.Max(CL[1], CRv[1]);                 // 가운데 행 높이
                int cc = cl + vc, cr = ut + rt;
                // Edges are drawn before the corners so the corners cover the ends of the edge
                // strips.
                Edge(dc, bmp, cl, 0, UM[0], UM[1], new Rect(R(UL[0]), 0, PW - R(UL[0]) - R(UR[0]), R(UM[1])), p.Tile, true, k);
                Edge(dc, bmp, cl, cr, BM[0], BM[1], new Rect(R(BL[0]), PH - R(BM[1]), PW - R(BL[0]) - R(BR[0]), R(BM[1])), p.Tile, true, k);
                Edge(dc, bmp, 0, ut, CL[0], CL[1], new Rect(0, R(UL[1]), R(CL[0]), PH - R(UL[1]) - R(BL[1])), p.Tile, false, k);
                Edge(dc, bmp, cc, ut, CRv[0], CRv[1], new Rect(PW - R(CRv[0]), R(UR[1]), R(CRv[0]), PH - R(UR[1]) - R(BR[1])), p.Tile, false, k);
                Piece(dc, bmp, 0, 0, UL[0], UL[1], new Rect(0, 0, R(UL[0]), R(UL[1])));
                Piece(dc, bmp, cc, 0, UR[0], UR[1], new Rect(PW - R(UR[0]), 0, R(UR[0]), R(UR[1])));
                Piece(dc, bmp, 0, cr, BL[0], BL[1], new Rect(0, PH - R(BL[1]), R(BL[0]), R(BL[1])));
                Piece(dc, bmp, cc, cr, BR[0], BR[1], new Rect(PW - R(BR[0]), PH - R(BR[1]), R(BR[0]), R(BR[1])));
            });
            return l;
        }

        /// <summary>
        /// One frame image with its slicing parameters; the bitmap is loaded on first access and
        /// kept.
        /// </summary>
        private sealed class Part
        {
            public string File;
            public bool Tile;
            public int PicX, PicY, ExtraW, ExtraH;
            public int[][] P = new int[8][]; // 순서: UL UM UR CL CR BL BM BR
            private BitmapSource bmp;
            public BitmapSource Bitmap
            {
                get
                {
                    if (bmp == null)
                    {
                        // OnLoad reads the whole image during EndInit, so the stream can close at
                        // the end of the using block.
                        using (FileStream fs = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            BitmapImage bi = new BitmapImage();
                            bi.BeginInit();
                            bi.CacheOption = BitmapCacheOption.OnLoad;
                            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                            bi.StreamSource = fs;
                            bi.EndInit();
                            bi.Freeze();
                            bmp = bi;
                        }
                    }
                    return bmp;
                }
            }
        }

        /// <summary>
        /// The photo sits at (Left, Top); the drawings cover a page of W+Left+Right by H+Top+Bottom
        /// starting at (0,0).
        /// </summary>
        public sealed class Layout
        {
            public double Left, Top, Right, Bottom; // 사진 둘레 여백
            public Drawing Under; // 사진 아래
            public Drawing Over;  // 사진 위
        }

        // 1000×750 사진 자리를 두고 미리보기를 한 번만 만든다.
        public ImageSource Preview()
        {
            // Returns the cached result, which is null when an earlier attempt failed.
            if (previewTried) return preview;
            previewTried = true;
            try
            {
                Layout lay = Build(1000, 750);
                DrawingImage img = new DrawingImage(Frozen(delegate(DrawingContext dc)
                {
                    if (lay.Under != null) dc.DrawDrawing(lay.Under);
                    // A flat gray rectangle stands in for the photo at its margin offset.
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(185, 196, 204)), null, new Rect(lay.Left, lay.Top, 1000, 750));
                    if (lay.Over != null) dc.DrawDrawing(lay.Over);
                }));
                img.Freeze();
                preview = img;
            }
            catch (Exception e) { UI.Log(e); }
            return preview;
        }
    }

    internal static class Skins
    {
        /// <summary>
        /// BuiltIn makes Build use the fixed paper layout, with no ini or bitmap.
        /// </summary>
        public static readonly Skin Polaroid = new Skin { Id = "polaroid", Title = L.T("폴라로이드"), BuiltIn = true };

        /// <summary>
        /// Reload replaces the list instead of changing it, so a reader holding the old list keeps
        /// a consistent set.
        /// </summary>
        public static List<Skin> All = new List<Skin> { Polaroid };

        /// <summary>
        /// Keyed by full ini path; it outlives reloads so unchanged files are not parsed again.
        /// </summary>
        private static readonly Dictionary<string, Skin> cache = new Dictionary<string, Skin>(StringComparer.OrdinalIgnoreCase);

        public static string Folder { get { return Path.Combine(AppPaths.BaseDir, "skin"); } }
        public static string UserFolder { get { return AppPaths.Data("skin"); } }

        // 실행 폴더의 skin과 사용자 폴더의 skin을 함께 읽는다(같은 Id면 실행 폴더가 우선).
        public static void Reload()
        {
            List<Skin> list = new List<Skin> { Polaroid };
            // 사용자 폴더가 없으면 만들어 둔다.
            try { Directory.CreateDirectory(UserFolder); } catch { }
            List<string> folders = new List<string> { Folder };
            // The user folder is scanned only when it resolves to a different directory.
            if (!string.Equals(Path.GetFullPath(Folder).TrimEnd('\\'), Path.GetFullPath(UserFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                folders.Add(UserFolder);
            foreach (string root in folders)
            try
            {
                if (!Directory.Exists(root)) continue;
                string rootDir = root.TrimEnd('\\') + "\\";
                // Case-insensitive path order fixes which ini wins when two yield the same Id.
                foreach (string ini in Directory.GetFiles(root, "*.ini", SearchOption.AllDirectories).OrderBy(delegate(string x) { return x; }, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        DateTime stamp = File.GetLastWriteTimeUtc(ini);
                        Skin s;
                        if (!cache.TryGetValue(ini, out s) || s.Stamp != stamp)
                        {
                            // The Id is the path under the root without ".ini"; root\wood\a.ini
                            // gives "wood\a".
                            string id = ini.Substring(rootDir.Length);
                            id = id.Substring(0, id.Length - 4);
                            s = Skin.FromIni(ini, id);
                            // Unusable files are not cached, so they are parsed again on every
                            // reload.
                            if (s == null) continue;
                            s.Stamp = stamp;
                            cache[ini] = s;
                        }
                        // The first skin with a given Id wins: program folder before user folder,
                        // and nothing can replace the built-in "polaroid".
                        if (list.Any(delegate(Skin x) { return string.Equals(x.Id, s.Id, StringComparison.OrdinalIgnoreCase); })) continue;
                        list.Add(s);
                    }
                    catch (Exception e) { UI.Log(e); }
                }
            }
            catch (Exception e) { UI.Log(e); }
            All = list;
        }

        /// <summary>
        /// Returns null when no skin has the Id.
        /// </summary>
        public static Skin Find(string id)
        {
            return All.FirstOrDefault(delegate(Skin s) { return string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase); });
        }
    }
}
