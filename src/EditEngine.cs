/*
 * Decodes an image into a premultiplied BGRA byte buffer along with its orientation, date and
 * camera text. Render then runs that buffer through a fixed pipeline: orientation/flip/turn
 * transforms, straightening, crop, Lanczos resize with optional sharpening, colour and filter
 * effects, and finally a frame, image stamp and up to two text stamps drawn on a canvas. Save
 * encodes the result into a temporary file beside the target and then moves it into place, copying
 * JPEG metadata when allowed. OutputPath builds the destination name, and ExifSummary and
 * ExifPairs read capture details for display. The pixel helpers all use 4 bytes per pixel with
 * stride width×4, and the colour passes leave alpha untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
    /// <summary>
    /// 저장 파이프라인. 회전/자르기/리사이즈/프레임/텍스트·도장/보정 효과를 적용해
    /// 소스는 건드리지 않고 별도 이름 또는 하위 폴더에 저장한다.
    /// </summary>
    internal static class EditEngine
    {
        /// <summary>
        /// One decoded image. Frame keeps the source metadata, Px holds W×H pixels with stride W*4,
        /// Orientation 1 means no Exif rotation is needed, and Date and Camera are the strings that
        /// text stamps use.
        /// </summary>
        public sealed class Decoded
        {
            public string Path;
            public BitmapFrame Frame;
            public byte[] Px;         // Pbgra32
            public int W, H;
            public int Orientation = 1;
            public string Date = "", Camera = "";
        }

        public static Decoded Decode(string path)
        {
            BitmapFrame frame;
            // The OnLoad cache option reads the whole frame before the using block disposes the
            // stream, so the frame stays usable afterwards.
            using (var s = ImageLoader.Open(path))
                frame = BitmapDecoder.Create(s,
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];

            var d = new Decoded
            {
                Path = path,
                Frame = frame,
                W = frame.PixelWidth,
                H = frame.PixelHeight
            };
            // Date falls back to the file time and Camera to an empty string, so text stamps never
            // receive null from a decoded image.
            d.Orientation = ImageLoader.ReadOrientation(frame);
            d.Date = DateTaken(path, frame);
            d.Camera = Meta(frame, m => m.CameraModel) ?? "";
            // Whatever the source format, pixels are converted to Pbgra32, so every later pass can
            // assume B, G, R, A bytes in that order.
            d.Px = new byte[d.W * 4 * d.H];
            new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0)
                .CopyPixels(d.Px, d.W * 4, 0);
            return d;
        }

        /// <summary>원본 크기의 결과 비트맵을 돌려준다.</summary>
        public static BitmapSource Render(string path, EditOptions o, out BitmapFrame sourceFrame)
        {
            // This overload renders at full size with no per-photo edits and skips the crop stage,
            // so the result is the saved output.
            var d = Decode(path);
            sourceFrame = d.Frame;
            return Render(d, o, null, false);
        }

        /// <summary>
        /// 필름 효과 미리보기. 작은 이미지 한 장에 필름 보정만 걸어
        /// 필름 종류별 비트맵 배열로 돌려준다.
        /// </summary>
        public static BitmapSource[] FilmVariants(BitmapSource small)
        {
            // Each film index gets its own clone of the base pixels because ColorPass works in
            // place. Only Film is set, and every other option keeps its EditOptions default.
            int w = small.PixelWidth, h = small.PixelHeight;
            byte[] basePx = new byte[w * 4 * h];
            new FormatConvertedBitmap(small, PixelFormats.Pbgra32, null, 0).CopyPixels(basePx, w * 4, 0);
            var outv = new BitmapSource[EditOptions.FilmNames.Length];
            for (int f = 0; f < outv.Length; f++)
            {
                byte[] px = (byte[])basePx.Clone();
                var o = new EditOptions { Film = f };
                ColorPass(px, w, h, o);
                outv[f] = Make(px, w, h);
            }
            return outv;
        }

        static BitmapSource Make(byte[] px, int w, int h)
        {
            // The bitmap is wrapped at 96 dpi so its size in device-independent units equals its
            // pixel size. Freezing makes it immutable and usable from other threads.
            var b = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, px, w * 4);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Runs the pipeline in fixed order: geometry, crop, resize, effects, then canvas. With
        /// cropStage true it stops after rotation and straightening, so the caller sees the
        /// uncropped geometry the crop fractions refer to. A non-null info supplies PreviewMax for
        /// a scaled-down preview and receives the full-resolution output size.
        /// </summary>
        public static BitmapSource Render(Decoded d, EditOptions o, PhotoEdit pe, bool cropStage,
            RenderInfo info = null)
        {
            // 1) 회전/뒤집기
            bool reset = false;
            var tg = new TransformGroup();
            // The Exif orientation is honoured unless NoAutoRotate is set. Values 1 and below add
            // no transform.
            int ro = o.NoAutoRotate ? 1 : d.Orientation;
            if (ro > 1) tg.Children.Add(ImageLoader.OrientationTransform(ro));
            if (pe != null)
            {
                if (pe.Flip) tg.Children.Add(new ScaleTransform(-1, 1));
                // Masking with 3 keeps the quarter-turn count in 0..3 even when it is negative.
                // For example, Turns = -1 gives 3, which is a 270° turn.
                if ((pe.Turns & 3) != 0) tg.Children.Add(new RotateTransform(90 * (pe.Turns & 3)));
            }
            // RotateMode 0 rotates 90°, 1 rotates 270°, and any other value rotates 180°. This is
            // applied after the orientation, flip and per-photo turns.
            if (o.Rotate) tg.Children.Add(new RotateTransform(o.RotateMode == 0 ? 90 : (o.RotateMode == 1 ? 270 : 180)));

            byte[] px = d.Px;
            int w = d.W, h = d.H;
            // TransformedBitmap applies the group to the pixels, and a 90° or 270° turn swaps
            // width and height, which are read back from the result.
            if (tg.Children.Count > 0)
            {
                var tb = new TransformedBitmap(BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, px, w * 4), tg);
                w = tb.PixelWidth;
                h = tb.PixelHeight;
                px = new byte[w * 4 * h];
                tb.CopyPixels(px, w * 4, 0);
                // reset records that px is a fresh buffer no longer shared with d.Px. That lets
                // the clone near the end be skipped.
                reset = true;
            }
            // 수평 맞춤
            if (pe != null && Math.Abs(pe.Angle) >= 0.01)
            {
                px = Straighten(px, w, h, pe.Angle, out w, out h);
                reset = true;
            }

            // A PreviewMax of 0, or no info at all, means no preview scaling.
            int previewMax = info == null ? 0 : info.PreviewMax;

            if (cropStage)
            {
                // The crop stage reports the unscaled rotated size before any preview shrink. For
                // example, 6000×4000 with previewMax 1500 gives s = 0.25, so the preview is
                // 1500×1000.
                if (info != null) { info.OutW = w; info.OutH = h; }
                if (previewMax > 0 && Math.Max(w, h) > previewMax)
                {
                    double s = previewMax / (double)Math.Max(w, h);
                    int pw = Math.Max(1, (int)Math.Round(w * s)), ph = Math.Max(1, (int)Math.Round(h * s));
                    return Make(Resample(px, w, h, pw, ph), pw, ph);
                }
                return Make(px, w, h);
            }

            // 2) 자르기
            int cx0 = 0, cy0 = 0, cw = w, ch = h;
            if (pe != null && pe.HasCrop)
            {
                // Per-photo crop fractions are relative to the rotated, straightened image and are
                // clamped so the rectangle stays inside it and is at least 1 pixel. For example, w
                // = 4000, CropX = 0.25 and CropW = 0.9 give x = 1000, and a width of 3600 is
                // reduced to 3000.
                cx0 = Math.Max(0, Math.Min(w - 1, (int)Math.Round(pe.CropX * w)));
                cy0 = Math.Max(0, Math.Min(h - 1, (int)Math.Round(pe.CropY * h)));
                cw = Math.Max(1, Math.Min(w - cx0, (int)Math.Round(pe.CropW * w)));
                ch = Math.Max(1, Math.Min(h - cy0, (int)Math.Round(pe.CropH * h)));
            }
            else if (o.Crop)
            {
                // The ratio is long side over short side, inverted for portrait images. For
                // example, 4000×3000 with r = 1.5: 4000/3000 ≈ 1.33 is not above 1.5, so ch =
                // 2667. A centre anchor gives cy0 = 166. Anchor 1 keeps the top-left and any other
                // value keeps the bottom-right.
                double r = o.CropLongOverShort;
                double ar = w >= h ? r : 1.0 / r;
                if (w / (double)h > ar) cw = Math.Max(1, (int)Math.Round(h * ar));
                else ch = Math.Max(1, (int)Math.Round(w / ar));
                cx0 = o.CropAnchor == 0 ? (w - cw) / 2 : (o.CropAnchor == 1 ? 0 : w - cw);
                cy0 = o.CropAnchor == 0 ? (h - ch) / 2 : (o.CropAnchor == 1 ? 0 : h - ch);
            }
            // Cropped rows are not contiguous in the source, so each row is copied on its own.
            if (cw != w || ch != h)
            {
                var crop = new byte[cw * 4 * ch];
                for (int r = 0; r < ch; r++)
                    Buffer.BlockCopy(px, ((cy0 + r) * w + cx0) * 4, crop, r * cw * 4, cw * 4);
                px = crop;
                w = cw;
                h = ch;
                reset = true;
            }

            // 3) 리사이즈
            int fk = o.FrameKind == 0 ? 0 : Math.Max(0, o.FrameSize);
            int nw = w, nh = h;
            if (o.Resize)
            {
                double f;
                if (o.ResizeMode == 1)
                    f = Math.Max(1, Math.Min(100, o.ResizePercent)) / 100.0;
                else
                {
                    bool portrait = h > w;
                    // Axis 0 measures the long side, 1 the short side, 2 the width, and any other
                    // value the height. Portrait settings apply only when PortraitSeparate is set
                    // and h > w.
                    int axis = h > w && o.PortraitSeparate ? o.PortraitAxis : o.ResizeAxis;
                    int sz = portrait && o.PortraitSeparate ? o.PortraitSize : o.ResizeSize;
                    // With FrameKeepSize, both borders are taken from the target so the framed
                    // output reaches the requested size. The result never goes below 16.
                    if (o.FrameKeepSize && fk > 0) sz -= fk * 2;
                    sz = Math.Max(16, sz);
                    double basis = axis == 2 ? w : (axis == 1 ? Math.Min(w, h) : (axis == 0 ? Math.Max(w, h) : h));
                    f = sz / basis;
                }
                // Resizing only ever shrinks. For example, 6000×4000 with axis 0 and size 2000
                // gives f = 1/3 and 2000×1333, while a factor of 1 or more leaves the size
                // unchanged.
                if (f < 1)
                {
                    nw = Math.Max(1, (int)Math.Round(w * f));
                    nh = Math.Max(1, (int)Math.Round(h * f));
                }
            }
            if (info != null)
            {
                int ow = nw + fk * 2;
                // The output size is computed before preview scaling, so info reports the real
                // saved size. FrameKind 3 has a bottom border of three times fk, and FrameSquare
                // makes both sides the larger one.
                int oht = nh + fk + (o.FrameKind == 3 ? fk * 3 : fk);
                if (o.FrameSquare) ow = oht = Math.Max(ow, oht);
                info.OutW = ow;
                info.OutH = oht;
            }
            // shrink is captured before preview scaling so that resize sharpening follows the real
            // resize, not the preview shrink.
            bool shrink = nw != w || nh != h;
            double k = 1.0; // 미리보기 축소 배율
            if (previewMax > 0 && Math.Max(nw, nh) > previewMax)
            {
                // k scales the image, the border and, later, stamp sizes and offsets, so the
                // preview is a uniformly scaled copy. For example, nw = 2000 with previewMax 1000
                // gives k = 0.5, and fk goes from 40 to 20.
                k = previewMax / (double)Math.Max(nw, nh);
                nw = Math.Max(1, (int)Math.Round(nw * k));
                nh = Math.Max(1, (int)Math.Round(nh * k));
                fk = (int)Math.Round(fk * k);
            }
            if (nw != w || nh != h)
            {
                px = Resample(px, w, h, nw, nh);
                reset = true;
                if (shrink && o.ResizeSharpen) Unsharp(px, nw, nh, 0.45);
            }
            // When no step produced a new buffer, px is cloned so the in-place effects cannot
            // change d.Px, which the caller may render again.
            if (!reset) px = (byte[])px.Clone();

            int stride = nw * 4;
            // Effects run at the final pixel size. Their kernels are fixed in pixels, so in a
            // scaled-down preview the same radius covers more of the picture.
            ApplyEffects(px, nw, nh, o);

            var img = BitmapSource.Create(nw, nh, 96, 96, PixelFormats.Pbgra32, null, px, stride);
            img.Freeze();

            // Without a border, square padding, stamp image or text, the effected bitmap is
            // returned directly with no canvas.
            if (fk <= 0 && !o.FrameSquare && !(o.ImgUse && File.Exists(o.ImgFile)) &&
                !o.T1.Use && !o.T2.Use)
                return img;

            // 4) 프레임·도장·텍스트
            int x = fk, y = fk, right = fk;
            int bottom = o.FrameKind == 3 ? fk * 3 : fk;
            int canvasW = nw + x + right;
            int canvasH = nh + y + bottom;
            // Square mode pads the shorter canvas side and centres the picture by shifting x or y
            // by half the difference.
            if (o.FrameSquare)
            {
                int side = Math.Max(canvasW, canvasH);
                x += (side - canvasW) / 2;
                y += (side - canvasH) / 2;
                canvasW = canvasH = side;
            }
            var area = new Rect(x, y, nw, nh);
            var dv = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.HighQuality);
            using (var dc = dv.RenderOpen())
            {
                // The background is filled only when the canvas is larger than the picture. An
                // unparsable colour falls back to white.
                if (canvasW != nw || canvasH != nh)
                    dc.DrawRectangle(SafeBrush(o.FrameColor, Colors.White), null, new Rect(0, 0, canvasW, canvasH));
                dc.DrawImage(img, area);
                // FrameKind 2 adds a 1-pixel grey outline. The half-pixel offset places the pen on
                // pixel boundaries.
                if (o.FrameKind == 2 && fk > 0)
                    dc.DrawRectangle(null, new Pen(
                        new SolidColorBrush(Color.FromArgb(150, 90, 90, 90)), 1),
                        new Rect(area.X - 0.5, area.Y - 0.5, area.Width + 1, area.Height + 1));
                // The stamp image is sized from its pixel dimensions × ImgScaleX/ImgScaleY percent
                // × k. Opacity is clamped to 0..100 percent and pushed only around the stamp draw.
                if (o.ImgUse && File.Exists(o.ImgFile))
                {
                    var mark = new BitmapImage();
                    mark.BeginInit();
                    mark.CacheOption = BitmapCacheOption.OnLoad;
                    mark.UriSource = new Uri(o.ImgFile);
                    mark.EndInit();
                    double mw = mark.PixelWidth * o.ImgScaleX / 100.0 * k;
                    double mht = mark.PixelHeight * o.ImgScaleY / 100.0 * k;
                    var mp = Anchor(o.ImgPos, area, mw, mht, o.ImgX * k, o.ImgY * k);
                    dc.PushOpacity(Math.Max(0, Math.Min(100, o.ImgOpacity)) / 100.0);
                    dc.DrawImage(mark, new Rect(mp.X, mp.Y, mw, mht));
                    dc.Pop();
                }
                // T1 is drawn before T2, so where they overlap T2 appears on top.
                DrawText(dc, o.T1, area, d, k);
                DrawText(dc, o.T2, area, d, k);
            }
            // At 96 dpi the canvas units drawn above map one-to-one onto output pixels.
            var rt = new RenderTargetBitmap(canvasW, canvasH, 96, 96, PixelFormats.Pbgra32);
            rt.Render(dv);
            rt.Freeze();
            return rt;
        }

        /// <summary>
        /// If the colour string cannot be converted, the fallback colour is used instead of
        /// throwing.
        /// </summary>
        static Brush SafeBrush(string hex, Color fallback)
        {
            try
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch
            {
                return new SolidColorBrush(fallback);
            }
        }

        /// <summary>3×3 위치(0..8)와 여백으로 놓을 자리를 구한다.</summary>
        static Point Anchor(int pos, Rect area, double w, double h, double ox, double oy)
        {
            // pos % 3 picks the column (left, centre, right) and pos / 3 picks the row. Offsets
            // push inward from the right and bottom edges and shift the centre positions. For
            // example, area 0..1000, w = 200, pos 8 and ox = 20 give x = 780.
            double x = (pos % 3) == 0 ? area.Left + ox : (pos % 3) == 1 ? area.Left + (area.Width - w) / 2 + ox : area.Right - w - ox;
            double y = (pos / 3) == 0 ? area.Top + oy : (pos / 3) == 1 ? area.Top + (area.Height - h) / 2 + oy : area.Bottom - h - oy;
            return new Point(Math.Round(x), Math.Round(y));
        }

        /// <summary>텍스트 도장. 직접 입력, 파일 이름, 촬영 일시, 카메라 중 하나를 그린다.</summary>
        static void DrawText(DrawingContext dc, TextSig s, Rect area, Decoded d, double k)
        {
            // Kind 1 uses the file name without extension, 2 the decoded date, 3 the camera, and
            // any other Kind uses the typed text. Empty text draws nothing.
            if (!s.Use) return;
            string text = s.Text;
            if (s.Kind == 1) text = Path.GetFileNameWithoutExtension(d.Path);
            else if (s.Kind == 2) text = d.Date;
            else if (s.Kind == 3) text = d.Camera;
            if (string.IsNullOrEmpty(text)) return;

            var tf = new Typeface(
                new FontFamily(string.IsNullOrWhiteSpace(s.Font) ? "Malgun Gothic" : s.Font),
                FontStyles.Normal, s.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            // The font size is at least 4 before preview scaling. A missing font name falls back
            // to the family named above.
            double size = Math.Max(4, s.Size) * k;
            var ft = new FormattedText(text, CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, tf, size, SafeBrush(s.Color, Colors.White), 1.0);
            var p = Anchor(s.Pos, area, ft.Width, ft.Height, s.X * k, s.Y * k);
            dc.PushOpacity(Math.Max(0, Math.Min(100, s.Opacity)) / 100.0);
            // The shadow offset is size/14 rounded, with a minimum of 1, so size 28 gives 2. The
            // shadow is drawn first inside the same opacity push so both layers fade together.
            if (s.Shadow) // 그림자
            {
                double off = Math.Max(1, Math.Round(size / 14));
                var shadow = new FormattedText(text, CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, tf, size, SafeBrush(s.ShadowColor, Colors.Black), 1.0);
                dc.DrawText(shadow, new Point(p.X + off, p.Y + off));
            }
            dc.DrawText(ft, p);
            dc.Pop();
        }

        /// <summary>
        /// Returns null when the frame has no BitmapMetadata or when the accessor throws.
        /// </summary>
        static string Meta(BitmapFrame frame, Func<BitmapMetadata, string> get)
        {
            try
            {
                return frame.Metadata is BitmapMetadata md ? get(md) : null;
            }
            catch { return null; }
        }

        /// <summary>촬영 일시. 없으면 파일 수정 시각.</summary>
        static string DateTaken(string path, BitmapFrame frame)
        {
            var s = Meta(frame, m => m.DateTaken);
            // A missing or unparsable date falls back to the file's last write time, and both are
            // formatted as "yyyy-MM-dd HH:mm".
            if (s == null || !DateTime.TryParse(s, out var dt)) dt = File.GetLastWriteTime(path);
            return dt.ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>결과 저장. JPEG 이면 원본 Exif 를 복사한다.</summary>
        public static void Save(BitmapSource image, BitmapFrame sourceFrame, EditOptions o, string file)
        {
            BitmapMetadata md = null;
            // Metadata is carried over only for JPEG output (Format 0) when StripExif is off, and
            // only from a source whose metadata format is "jpg".
            if (o.Format == 0 && !o.StripExif)
            {
                try
                {
                    if (sourceFrame.Metadata is BitmapMetadata src && src.Format == "jpg")
                    {
                        md = src.Clone();
                        // The orientation tag is reset to 1 because the pixels are already rotated
                        // upright. The embedded thumbnail is removed, and a failed removal is
                        // ignored.
                        if (md.ContainsQuery("/app1/ifd/{ushort=274}"))
                            md.SetQuery("/app1/ifd/{ushort=274}", (ushort)1); // 방향은 이미 적용됨
                        try { if (md.ContainsQuery("/app1/thumb")) md.RemoveQuery("/app1/thumb"); } catch { }
                    }
                }
                catch
                {
                    // If the metadata cannot be cloned, the file is saved without it.
                    md = null;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The encoder writes to a temporary file first, and the target is replaced only after
            // encoding succeeds. If encoding with metadata fails, it is retried without metadata.
            // Without metadata, the exception propagates. The finally block removes any leftover
            // temporary file.
            string tmp = file + ".saving.tmp";
            try
            {
                try
                {
                    Encode(BitmapFrame.Create(image, null, md, null), o, tmp);
                }
                catch
                {
                    if (md == null) throw;
                    Encode(BitmapFrame.Create(image), o, tmp);
                }
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        static void Encode(BitmapFrame frame, EditOptions o, string file)
        {
            BitmapEncoder enc;
            // Format 1 is PNG, 2 is BMP, 3 is TIFF, and any other value is JPEG with quality
            // clamped to 1..100. FileMode.Create overwrites an existing temporary file.
            switch (o.Format)
            {
                case 1: enc = new PngBitmapEncoder(); break;
                case 2: enc = new BmpBitmapEncoder(); break;
                case 3: enc = new TiffBitmapEncoder(); break;
                default: enc = new JpegBitmapEncoder { QualityLevel = Math.Max(1, Math.Min(100, o.Quality)) }; break;
            }
            enc.Frames.Add(frame);
            using (var s = new FileStream(file, FileMode.Create, FileAccess.Write))
                enc.Save(s);
        }

        /// <summary>원본 경로에서 저장 경로를 만든다.</summary>
        public static string OutputPath(string source, EditOptions o, int index)
        {
            // A custom folder is used only with FolderMode 1 and a non-blank path. Otherwise the
            // output goes to a subfolder of the source folder, which defaults to "brick".
            string folder = o.FolderMode == 1 && !string.IsNullOrWhiteSpace(o.CustomFolder)
                ? o.CustomFolder
                : Path.Combine(Path.GetDirectoryName(source),
                    string.IsNullOrWhiteSpace(o.SubFolder) ? "brick" : o.SubFolder.Trim());
            string name = Path.GetFileNameWithoutExtension(source);
            if (o.Rename)
            {
                // NumberMode 0 keeps the original name, 1 pads the index to three digits and any
                // other value to four. For example, index 7 gives "007" or "0007". The extension
                // index is clamped to 0..3.
                string number = o.NumberMode == 0 ? name
                    : index.ToString(o.NumberMode == 1 ? "D3" : "D4");
                name = o.Prefix + number + o.Suffix;
            }
            return Path.Combine(folder, name + EditOptions.Extensions[Math.Max(0, Math.Min(3, o.Format))]);
        }

        // ---------------------------------------------------------
        // Lanczos3 separable 리샘플링. 가로 → 세로 두 단계.
        // ---------------------------------------------------------
        static byte[] Resample(byte[] src, int sw, int sh, int dw, int dh)
        {
            // Weights are computed once per axis and shared by every row or column. The horizontal
            // pass fills a dw×sh buffer and the vertical pass reduces it to dw×dh.
            Contributions(sw, dw, out int[] hStart, out float[][] hWeight);
            Contributions(sh, dh, out int[] vStart, out float[][] vWeight);

            // 가로
            var tmp = new byte[dw * 4 * sh];
            // Each parallel iteration writes only its own output row, so the threads never write
            // the same bytes.
            Parallel.For(0, sh, y =>
            {
                int srcRow = y * sw * 4;
                int dstRow = y * dw * 4;
                for (int x = 0; x < dw; x++)
                {
                    var wt = hWeight[x];
                    int sp = srcRow + hStart[x] * 4;
                    float b = 0, g = 0, r = 0, a = 0;
                    for (int k = 0; k < wt.Length; k++)
                    {
                        float wv = wt[k];
                        b += src[sp] * wv;
                        g += src[sp + 1] * wv;
                        r += src[sp + 2] * wv;
                        a += src[sp + 3] * wv;
                        sp += 4;
                    }
                    int o = dstRow + x * 4;
                    tmp[o] = ToByte(b);
                    tmp[o + 1] = ToByte(g);
                    tmp[o + 2] = ToByte(r);
                    tmp[o + 3] = ToByte(a);
                }
            });

            // 세로
            var dst = new byte[dw * 4 * dh];
            int stride = dw * 4;
            Parallel.For(0, dh, y =>
            {
                var wt = vWeight[y];
                int s = vStart[y];
                // Every row sums over all bytes of the selected tmp rows. Row indices stay within
                // 0..sh-1 because Contributions clamps them to the source length.
                var acc = new float[stride];
                for (int k = 0; k < wt.Length; k++)
                {
                    float wv = wt[k];
                    int row = (s + k) * stride;
                    for (int j = 0; j < stride; j++)
                        acc[j] += tmp[row + j] * wv;
                }
                int dstRow = y * stride;
                for (int j = 0; j < stride; j++)
                    dst[dstRow + j] = ToByte(acc[j]);
            });
            return dst;
        }

        /// <summary>
        /// Lanczos has negative lobes, so sums can fall outside 0..255. This clamps them and rounds
        /// half up.
        /// </summary>
        static byte ToByte(float v)
        {
            if (v <= 0) return 0;
            if (v >= 255) return 255;
            return (byte)(v + 0.5f);
        }

        /// <summary>출력 픽셀마다 원본 시작 위치와 정규화된 가중치를 구한다.</summary>
        static void Contributions(int srcLen, int dstLen, out int[] start, out float[][] weight)
        {
            // f is the source-to-destination ratio. When shrinking, the kernel is stretched by f
            // so each output averages about f source pixels, and the radius is 3w. For example,
            // 4000→1000 gives f = 4 and R = 12. Output 0 is centred at 2 and uses source pixels
            // 0..14, which is 15 weights.
            double f = srcLen / (double)dstLen;
            double w = Math.Max(1d, f); // 축소일 때 커널을 넓힌다
            double R = 3d * w;
            start = new int[dstLen];
            weight = new float[dstLen][];
            for (int x = 0; x < dstLen; x++)
            {
                double center = (x + 0.5) * f;
                int from = Math.Max(0, (int)Math.Floor(center - R));
                int to = Math.Min(srcLen - 1, (int)Math.Ceiling(center + R));
                var wt = new float[to - from + 1];
                double sum = 0;
                for (int k = from; k <= to; k++)
                {
                    // Each source pixel is sampled at its centre (k + 0.5) and measured in kernel
                    // units by dividing by w.
                    double wv = Lanczos((k + 0.5 - center) / w);
                    wt[k - from] = (float)wv;
                    sum += wv;
                }
                // Normalising to a sum of 1 keeps brightness steady even at edges, where the
                // clamped window loses part of the kernel.
                if (sum != 0)
                    for (int i = 0; i < wt.Length; i++) wt[i] = (float)(wt[i] / sum);
                start[x] = from;
                weight[x] = wt;
            }
        }

        /// <summary>
        /// This is the three-lobe Lanczos kernel sinc(x)·sinc(x/3). It equals 1 at 0 and 0 from 3
        /// outward.
        /// </summary>
        static double Lanczos(double x)
        {
            if (x < 0) x = -x;
            if (x < 1e-9) return 1;
            if (x >= 3) return 0;
            double px = Math.PI * x;
            return 3d * Math.Sin(px) * Math.Sin(px / 3d) / (px * px);
        }

        static void ApplyEffects(byte[] p, int w, int h, EditOptions o)
        {
            // Effects run in a fixed order: levels, contrast, colour, negative, blur, sharpen,
            // grain, then emboss, which replaces colours with relief.
            if (o.AutoLevel) AutoLevel(p);
            if (o.AutoContrast) AutoContrast(p);
            ColorPass(p, w, h, o);
            if (o.Negative) Lut(p, v => 255 - v);
            if (o.Blur)
            {
                // Two box passes with radius 1..3 together weight neighbours like a triangle,
                // which is smoother than a single box.
                int r = Math.Max(1, Math.Min(3, o.BlurLevel));
                BoxBlur(p, w, h, r);
                BoxBlur(p, w, h, r);
            }
            if (o.Sharpen)
            {
                // Levels 1..9 give unsharp amounts of 0.3..2.7.
                Unsharp(p, w, h, Math.Max(1, Math.Min(9, o.SharpenLevel)) * 0.30);
            }
            if (o.Grain > 0) Grain(p, w, h, o.Grain);
            if (o.Emboss) Emboss(p, w, h);
        }

        /// <summary>필름 톤 곡선. 감마, S 곡선, 바닥·천장 값으로 만든다.</summary>
        static float[] FilmCurve(double lift, double top, double sCurve, double gamma)
        {
            var curve = new float[256];
            for (int v = 0; v < 256; v++)
            {
                // Gamma is applied first. The smoothstep is then blended in by sCurve, where a
                // negative value flattens contrast, and the result is mapped into lift..top. For
                // example, v = 0 gives lift×255 and v = 255 gives top×255.
                double t = Math.Pow(v / 255d, 1d / gamma);
                double smooth = t * t * (3d - 2d * t);
                t += sCurve * (smooth - t);
                curve[v] = (float)((lift + t * (top - lift)) * 255d);
            }
            return curve;
        }

        /// <summary>밝기·대비·색온도·채도·그림자/밝은 영역·흑백·필름 보정을 한 번에 적용한다.</summary>
        static void ColorPass(byte[] p, int w, int h, EditOptions o)
        {
            double bright = o.Brightness ? o.BrightnessValue * 1.5 : 0;
            double scale = 1;
            if (o.Contrast && o.ContrastValue != 0)
            {
                // The contrast value is clamped to ±100 and scaled to about ±127 before the usual
                // 259-based factor. For example, 50 gives about 1.655, so a channel at 200 becomes
                // about 247.
                double v = Math.Max(-100, Math.Min(100, o.ContrastValue)) * 1.27;
                scale = 259 * (v + 255) / (255 * (259 - v));
            }
            // The tone table stays float and unclamped so later steps still see out-of-range
            // values. Clamping happens only when the bytes are written back.
            var tone = new float[256];
            for (int v = 0; v < 256; v++)
                tone[v] = (float)(scale * (v + bright - 128) + 128);

            float temp = Math.Max(-100, Math.Min(100, o.Temperature)) / 100f;
            // Temperature 100 multiplies red by 1.22 and blue by 0.78, and −100 does the reverse.
            float gainR = 1f + temp * 0.22f, gainB = 1f - temp * 0.22f;
            float sat = 1f + Math.Max(-100, Math.Min(100, o.Saturation)) / 100f;
            float shad = Math.Max(0, Math.Min(100, o.Shadows)) / 100f;
            float high = Math.Max(0, Math.Min(100, o.Highlights)) / 100f;

            int film = Math.Max(0, Math.Min(5, o.Film));
            // Films 4 and 5 also force grayscale. Film 4 then applies different per-channel curves
            // to the grey, which yields a tinted monochrome, while film 5 uses one curve for all
            // three channels.
            bool gray = o.Grayscale || film == 5 || film == 4;
            float[] fr = null, fg = null, fb = null;
            float fsat = 1f;
            switch (film)
            {
                case 1:
                    fr = FilmCurve(0.04, 1.00, 0.15, 1.08);
                    fg = FilmCurve(0.04, 1.00, 0.15, 1.00);
                    fb = FilmCurve(0.05, 0.97, 0.15, 0.90);
                    fsat = 0.92f;
                    break;
                case 2:
                    fr = FilmCurve(0.02, 0.98, 0.25, 0.93);
                    fg = FilmCurve(0.03, 1.00, 0.25, 1.00);
                    fb = FilmCurve(0.06, 1.00, 0.25, 1.08);
                    fsat = 0.88f;
                    break;
                case 3:
                    fr = FilmCurve(0.13, 0.94, -0.15, 1.04);
                    fg = FilmCurve(0.12, 0.93, -0.15, 1.02);
                    fb = FilmCurve(0.11, 0.90, -0.15, 0.95);
                    fsat = 0.62f;
                    break;
                case 4:
                    fr = FilmCurve(0.06, 1.00, 0.15, 1.12);
                    fg = FilmCurve(0.04, 0.94, 0.15, 1.00);
                    fb = FilmCurve(0.02, 0.78, 0.15, 0.82);
                    break;
                case 5:
                    fr = fg = fb = FilmCurve(0.03, 1.00, 0.35, 1.00);
                    break;
            }
            // When every setting is neutral the buffer is left untouched.
            if (bright == 0 && scale == 1 && temp == 0 && sat == 1 && shad == 0 && high == 0 && !gray && fr == null) return;

            Parallel.For(0, h, y =>
            {
                int row = y * w * 4;
                for (int end = row + w * 4; row < end; row += 4)
                {
                    float b = tone[p[row]], gg = tone[p[row + 1]], r = tone[p[row + 2]];
                    r *= gainR;
                    b *= gainB;
                    if (shad > 0 || high > 0)
                    {
                        float luma = (0.114f * b + 0.587f * gg + 0.299f * r) / 255f;
                        if (luma < 0) luma = 0; else if (luma > 1) luma = 1;
                        float s1 = 1f - luma;
                        // Shadows raise dark pixels, weighted by (1 − luma)², and add up to 16
                        // levels as a lift. Highlights lower bright pixels, weighted by luma². For
                        // example, shad = 1 at luma 0 gives gain 2.3 plus 16.
                        float gain = 1f + shad * 1.3f * s1 * s1 - high * 0.45f * luma * luma;
                        float toe = shad * 16f * s1 * s1;
                        r = r * gain + toe;
                        gg = gg * gain + toe;
                        b = b * gain + toe;
                    }
                    // Grayscale is saturation 0, so every channel becomes the luma.
                    if (gray || sat != 1f)
                    {
                        float luma = 0.114f * b + 0.587f * gg + 0.299f * r;
                        float s = gray ? 0f : sat;
                        r = luma + (r - luma) * s;
                        gg = luma + (gg - luma) * s;
                        b = luma + (b - luma) * s;
                    }
                    if (fr != null)
                    {
                        // Values are rounded and clamped to 0..255 to index the film curves. The
                        // film saturation then mixes toward the new luma.
                        r = fr[r <= 0 ? 0 : (r >= 255 ? 255 : (int)(r + 0.5f))];
                        gg = fg[gg <= 0 ? 0 : (gg >= 255 ? 255 : (int)(gg + 0.5f))];
                        b = fb[b <= 0 ? 0 : (b >= 255 ? 255 : (int)(b + 0.5f))];
                        if (fsat != 1f)
                        {
                            float luma = 0.114f * b + 0.587f * gg + 0.299f * r;
                            r = luma + (r - luma) * fsat;
                            gg = luma + (gg - luma) * fsat;
                            b = luma + (b - luma) * fsat;
                        }
                    }
                    p[row] = ToByte(b);
                    p[row + 1] = ToByte(gg);
                    p[row + 2] = ToByte(r);
                }
            });
        }

        /// <param name="amount">입자 세기(0..100).</param>
        static void Grain(byte[] p, int w, int h, int amount)
        {
            // Amount 100 gives noise of up to ±42 levels.
            float amp = Math.Max(0, Math.Min(100, amount)) * 0.42f;
            Parallel.For(0, h, y =>
            {
                // Each row derives its seed from its own index, so the result does not depend on
                // how threads are scheduled.
                uint seed = (uint)(y * 73856093 ^ unchecked((int)0x9E3779B9));
                int row = y * w * 4;
                for (int end = row + w * 4; row < end; row += 4)
                {
                    seed = seed * 1664525u + 1013904223u;
                    float n = ((seed >> 8) & 0xffff) / 65535f;
                    seed = seed * 1664525u + 1013904223u;
                    // Summing two uniform values and subtracting 1 gives triangular noise in
                    // −1..1.
                    float m = ((seed >> 8) & 0xffff) / 65535f;
                    // 중간 톤에 강하게, 어두운/밝은 곳은 약하게
                    float luma = (p[row] * 0.114f + p[row + 1] * 0.587f + p[row + 2] * 0.299f) / 255f;
                    // Weight is 1 at mid-grey and 0.4 at pure black or white. For example, amount
                    // 50 gives up to ±21 in midtones.
                    float weight = 1f - Math.Abs(luma - 0.5f) * 1.2f;
                    float d = (n + m - 1f) * amp * weight;
                    p[row] = ToByte(p[row] + d);
                    p[row + 1] = ToByte(p[row + 1] + d);
                    p[row + 2] = ToByte(p[row + 2] + d);
                }
            });
        }

        /// <summary>언샤프 마스크.</summary>
        static void Unsharp(byte[] p, int w, int h, double amount)
        {
            // A radius-1 blurred copy serves as the mask. Each colour byte gains amount ×
            // (original − blurred), and alpha bytes (i & 3 == 3) are skipped. For example, with
            // amount 0.45, 120 against a blurred 100 becomes 129.
            var src = (byte[])p.Clone();
            BoxBlur(src, w, h, 1);
            for (int i = 0; i < p.Length; i++)
                if ((i & 3) != 3)
                    p[i] = Clamp(p[i] + amount * (p[i] - src[i]));
        }

        /// <summary>각도만큼 회전하고 빈 모서리가 생기지 않도록 안쪽을 잘라 낸다.</summary>
        static byte[] Straighten(byte[] src, int w, int h, double degrees, out int nw, out int nh)
        {
            double rad = degrees * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            double ac = Math.Abs(cos), asn = Math.Abs(sin);
            // s is the largest scale at which a w×h rectangle fits inside the rotated image, so
            // the output keeps the source aspect with no empty corners. For example, 1000×1000 at
            // 45° gives s ≈ 0.707 and a 707×707 output.
            double s = Math.Min(w / (w * ac + h * asn), h / (w * asn + h * ac));
            int dw = nw = Math.Max(1, (int)Math.Floor(w * s));
            int dh = nh = Math.Max(1, (int)Math.Floor(h * s));
            var dst = new byte[dw * 4 * dh];
            double cx = w / 2.0, cy = h / 2.0;
            Parallel.For(0, dh, y =>
            {
                double dy = y + 0.5 - dh / 2.0;
                int row = y * dw * 4;
                for (int x = 0; x < dw; x++)
                {
                    double dx = x + 0.5 - dw / 2.0;
                    // 이중선형 보간
                    double fx = cx + dx * cos + dy * sin - 0.5;
                    double fy = cy - dx * sin + dy * cos - 0.5;
                    int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
                    double ax = fx - x0, ay = fy - y0;
                    int ax0 = x0 < 0 ? 0 : (x0 >= w ? w - 1 : x0);
                    int ax1 = x0 + 1 < 0 ? 0 : (x0 + 1 >= w ? w - 1 : x0 + 1);
                    int ay0 = y0 < 0 ? 0 : (y0 >= h ? h - 1 : y0);
                    int ay1 = y0 + 1 < 0 ? 0 : (y0 + 1 >= h ? h - 1 : y0 + 1);
                    int i00 = (ay0 * w + ax0) * 4, i10 = (ay0 * w + ax1) * 4;
                    int i01 = (ay1 * w + ax0) * 4, i11 = (ay1 * w + ax1) * 4;
                    double w00 = (1 - ax) * (1 - ay), w10 = ax * (1 - ay), w01 = (1 - ax) * ay, w11 = ax * ay;
                    int di = row + x * 4;
                    for (int i = 0; i < 4; i++)
                        dst[di + i] = (byte)(src[i00 + i] * w00 + src[i10 + i] * w10 + src[i01 + i] * w01 + src[i11 + i] * w11 + 0.5);
                }
            });
            return dst;
        }

        /// <summary>
        /// Clamps to 0..255 and rounds half up. This is the double counterpart of ToByte.
        /// </summary>
        static byte Clamp(double v)
        {
            if (v <= 0) return 0;
            if (v >= 255) return 255;
            return (byte)(v + 0.5);
        }

        static void Lut(byte[] p, Func<double, double> f)
        {
            var lut = new byte[256];
            // The table is built once and then applied to B, G and R only.
            for (int v = 0; v < 256; v++) lut[v] = Clamp(f(v));
            for (int i = 0; i < p.Length; i += 4)
            {
                p[i] = lut[p[i]];
                p[i + 1] = lut[p[i + 1]];
                p[i + 2] = lut[p[i + 2]];
            }
        }

        /// <summary>히스토그램 양 끝 0.5% 를 잘라 늘이는 변환표.</summary>
        static byte[] StretchLut(int[] hist, long total)
        {
            // thr is 0.5% of the pixel count. lo moves up while the cumulative count of the dark
            // bins stays within thr, and hi does the same from the top. For example, lo 10 and hi
            // 240 map 125 to 128, while hi ≤ lo gives an identity table.
            long thr = total / 200;
            int lo = 0, hi = 255;
            long acc = 0;
            while (lo < 255 && (acc += hist[lo]) <= thr) lo++;
            acc = 0;
            while (hi > 0 && (acc += hist[hi]) <= thr) hi--;
            var lut = new byte[256];
            for (int v = 0; v < 256; v++)
                lut[v] = hi <= lo ? (byte)v : Clamp((v - lo) * 255.0 / (hi - lo));
            return lut;
        }

        /// <summary>자동 레벨. 채널마다 따로 늘인다.</summary>
        static void AutoLevel(byte[] p)
        {
            // Each channel is stretched by its own histogram, so colour casts can shift.
            for (int ch = 0; ch < 3; ch++)
            {
                var hist = new int[256];
                for (int i = ch; i < p.Length; i += 4) hist[p[i]]++;
                var lut = StretchLut(hist, p.Length / 4);
                for (int i = ch; i < p.Length; i += 4) p[i] = lut[p[i]];
            }
        }

        /// <summary>자동 대비. 밝기 히스토그램 하나로 세 채널을 같이 늘인다.</summary>
        static void AutoContrast(byte[] p)
        {
            var hist = new int[256];
            for (int i = 0; i < p.Length; i += 4)
                hist[(p[i] * 114 + p[i + 1] * 587 + p[i + 2] * 299) / 1000]++;
            var lut = StretchLut(hist, p.Length / 4);
            for (int i = 0; i < p.Length; i += 4)
            {
                p[i] = lut[p[i]];
                p[i + 1] = lut[p[i + 1]];
                p[i + 2] = lut[p[i + 2]];
            }
        }

        /// <summary>박스 블러. 가로 → 세로.</summary>
        static void BoxBlur(byte[] p, int w, int h, int r)
        {
            var tmp = new byte[p.Length];
            // Each row keeps a running sum of a 2r+1 window with indices clamped at the edges.
            // After each write the sum adds the pixel entering on the right and drops the one
            // leaving on the left, and division truncates. Alpha is copied unchanged into the
            // horizontal result before the vertical pass writes back into p.
            int div = r * 2 + 1, x, j;
            for (int y = 0; y < h; y++)
            {
                int row = y * w * 4;
                for (int ch = 0; ch < 3; ch++)
                {
                    int sum = 0;
                    for (int i = -r; i <= r; i++)
                        sum += p[row + (Math.Max(0, Math.Min(w - 1, i)) * 4) + ch];
                    for (x = 0; x < w; x++)
                    {
                        tmp[row + x * 4 + ch] = (byte)(sum / div);
                        sum += p[row + (Math.Min(w - 1, x + r + 1) * 4) + ch]
                             - p[row + (Math.Max(0, x - r) * 4) + ch];
                    }
                }
                for (x = 0; x < w; x++) tmp[row + x * 4 + 3] = p[row + x * 4 + 3];
            }
            int stride = w * 4;
            for (x = 0; x < w; x++)
                for (int ch = 0; ch < 3; ch++)
                {
                    int ci = x * 4 + ch;
                    int sum = 0;
                    for (j = -r; j <= r; j++)
                        sum += tmp[Math.Max(0, Math.Min(h - 1, j)) * stride + ci];
                    for (int y = 0; y < h; y++)
                    {
                        p[y * stride + ci] = (byte)(sum / div);
                        sum += tmp[Math.Min(h - 1, y + r + 1) * stride + ci] - tmp[Math.Max(0, y - r) * stride + ci];
                    }
                }
        }

        /// <summary>엠보스.</summary>
        static void Emboss(byte[] p, int w, int h)
        {
            // Reads come from an unmodified copy so neighbours are never already embossed. The
            // top-left three neighbours subtract and the bottom-right three add, plus 128, so flat
            // areas become mid-grey.
            var src = (byte[])p.Clone();
            int stride = w * 4;
            for (int y = 0; y < h; y++)
            {
                int y0 = Math.Max(0, y - 1) * stride, y1 = y * stride, y2 = Math.Min(h - 1, y + 1) * stride;
                for (int x = 0; x < w; x++)
                {
                    int x0 = Math.Max(0, x - 1) * 4, x1 = x * 4, x2 = Math.Min(w - 1, x + 1) * 4;
                    for (int ch = 0; ch < 3; ch++)
                    {
                        int v = -src[y0 + x0 + ch] - src[y0 + x1 + ch] - src[y1 + x0 + ch]
                              + src[y1 + x2 + ch] + src[y2 + x1 + ch] + src[y2 + x2 + ch] + 128;
                        p[y1 + x1 + ch] = (byte)(v < 0 ? 0 : (v > 255 ? 255 : v));
                    }
                }
            }
        }

        /// <summary>촬영 정보 요약 텍스트.</summary>
        public static string ExifSummary(string path)
        {
            // The decoder defers creation and skips colour profiles, since only size and metadata
            // are read here. Each value is fetched inside Try, so a missing tag skips only its own
            // line. Any other failure appends the exception message.
            var sb = new System.Text.StringBuilder();
            try
            {
                using (var s = ImageLoader.Open(path))
                {
                    var frame = BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation
                        | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None).Frames[0];
                    var fi = new FileInfo(path);
                    sb.AppendLine(L.T("파일:") + " " + fi.Name);
                    sb.AppendLine(L.T("크기:") + " " + frame.PixelWidth + " x " + frame.PixelHeight + "  (" + UI.Size(fi.Length) + ")");
                    var m = frame.Metadata as BitmapMetadata;
                    if (m == null)
                    {
                        sb.AppendLine(L.T("촬영 정보가 없습니다."));
                        return sb.ToString();
                    }
                    // Blank values are dropped and the rest are trimmed.
                    Action<string, string> add = (label, value) =>
                    {
                        if (!string.IsNullOrWhiteSpace(value)) sb.AppendLine(label + ": " + value.Trim());
                    };
                    add(L.T("제조사"), Try(() => m.CameraManufacturer));
                    add(L.T("카메라"), Try(() => m.CameraModel));
                    add(L.T("렌즈"), Try(() => Convert.ToString(m.GetQuery("/app1/ifd/exif/{ushort=42036}"))));
                    add(L.T("촬영 일시"), Try(() => m.DateTaken));
                    add(L.T("셔터 속도"), Try(() => Shutter(m.GetQuery("/app1/ifd/exif/{ushort=33434}"))));
                    add(L.T("조리개"), Try(() => { double f = Rational(m.GetQuery("/app1/ifd/exif/{ushort=33437}")); return f > 0 ? "F" + f.ToString("0.#") : null; }));
                    add("ISO", Try(() => Convert.ToString(m.GetQuery("/app1/ifd/exif/{ushort=34855}"))));
                    add(L.T("초점 거리"), Try(() => { double f = Rational(m.GetQuery("/app1/ifd/exif/{ushort=37386}")); return f > 0 ? f.ToString("0.#") + "mm" : null; }));
                    add(L.T("방향 값"), Try(() => Convert.ToString(m.GetQuery("/app1/ifd/{ushort=274}"))));
                    add(L.T("프로그램"), Try(() => m.ApplicationName));
                }
            }
            catch (Exception ex) { sb.AppendLine(L.T("읽을 수 없습니다:") + " " + ex.Message); }
            return sb.ToString();
        }

        /// <summary>촬영 정보를 이름·값 쌍으로 돌려준다.</summary>
        public static List<KeyValuePair<string, string>> ExifPairs(string path)
        {
            // Unlike ExifSummary, any failure is swallowed, and whatever was collected so far is
            // returned.
            var list = new List<KeyValuePair<string, string>>();
            Action<string, string> add = (label, value) =>
            {
                if (!string.IsNullOrWhiteSpace(value)) list.Add(new KeyValuePair<string, string>(label, value.Trim()));
            };
            try
            {
                using (var s = ImageLoader.Open(path))
                {
                    var frame = BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation
                        | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None).Frames[0];
                    var fi = new FileInfo(path);
                    if (frame.Metadata is BitmapMetadata m)
                    {
                        string mk = Try(() => m.CameraManufacturer), mdl = Try(() => m.CameraModel);
                        mk = mk?.Trim(); mdl = mdl?.Trim();
                        // 모델명에 제조사가 없으면 앞에 붙인다
                        if (!string.IsNullOrEmpty(mdl) && !string.IsNullOrEmpty(mk)
                            && mdl.IndexOf(mk.Split(' ')[0], StringComparison.OrdinalIgnoreCase) < 0)
                            mdl = mk + " " + mdl;
                        add(L.T("카메라"), !string.IsNullOrEmpty(mdl) ? mdl : mk);
                        add(L.T("렌즈"), Try(() => Convert.ToString(m.GetQuery("/app1/ifd/exif/{ushort=42036}"))));
                        var parts = new List<string>();
                        Action<string> pp = v => { if (!string.IsNullOrWhiteSpace(v)) parts.Add(v.Trim()); };
                        pp(Try(() => Shutter(m.GetQuery("/app1/ifd/exif/{ushort=33434}"))));
                        pp(Try(() => { double f = Rational(m.GetQuery("/app1/ifd/exif/{ushort=33437}")); return f > 0 ? "F" + f.ToString("0.#") : null; }));
                        pp(Try(() => { var iso = Convert.ToString(m.GetQuery("/app1/ifd/exif/{ushort=34855}")); return !string.IsNullOrWhiteSpace(iso) ? "ISO " + iso : null; }));
                        // Exposure joins shutter, aperture and ISO with three spaces. When all
                        // three are missing the string is empty and no entry is added.
                        add(L.T("노출"), string.Join("   ", parts));
                        add(L.T("초점 거리"), Try(() => { double f = Rational(m.GetQuery("/app1/ifd/exif/{ushort=37386}")); return f > 0 ? f.ToString("0.#") + "mm" : null; }));
                    }
                    // Pixel size and file size are added even when the image has no metadata.
                    add(L.T("사진 크기"), frame.PixelWidth + " x " + frame.PixelHeight);
                    add(L.T("파일 크기"), UI.Size(fi.Length));
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Turns any exception from a metadata read into null.
        /// </summary>
        static string Try(Func<string> f) { try { return f(); } catch { return null; } }

        /// <summary>Exif 유리수(분자 하위 32비트, 분모 상위 32비트)를 실수로 바꾼다.</summary>
        static double Rational(object o)
        {
            // Unsigned values take the numerator from the low 32 bits and the denominator from the
            // high 32 bits, and the long case does the same with signed halves. For example,
            // numerator 1 over 250 gives 0.004, and a zero denominator gives 0.
            if (o is ulong u) { uint num = (uint)(u & 0xffffffffUL), den = (uint)(u >> 32); return den != 0 ? (double)num / den : 0; }
            if (o is long l) { int num = (int)(l & 0xffffffffL), den = (int)(l >> 32); return den != 0 ? (double)num / den : 0; }
            return o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }

        /// <summary>셔터 속도 표기.</summary>
        static string Shutter(object o)
        {
            // One second or more is shown as a decimal. Shorter times are shown as 1/round(1/s),
            // so 0.004 becomes "1/250". Zero or missing gives null.
            double s = Rational(o);
            if (s <= 0) return null;
            return s >= 1 ? s.ToString("0.#") + L.C("셔터", "초")
                          : "1/" + Math.Round(1 / s) + L.C("셔터", "초");
        }

        /// <summary>미리보기 최대 크기와 실제 출력 크기.</summary>
        public sealed class RenderInfo
        {
            /// <summary>
            /// PreviewMax is an input, where 0 means full size. OutW and OutH are filled in by
            /// Render with the full-resolution output size.
            /// </summary>
            public int PreviewMax;
            public int OutW, OutH;
        }
    }
}
