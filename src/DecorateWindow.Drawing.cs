/*
 * Lays a photo inside an optional skin frame, maps the page to the viewport, and handles pen
 * strokes, erasing, colour picking and rotatable text boxes drawn on top. LayoutPage sizes every
 * layer to the photo plus the skin margins and offsets the photo by fx, fy. ApplyView maps page
 * points to the screen through scale and ox, oy, and refreshes selection chrome that is sized in
 * screen pixels. StageDown, StageMove and StageUp route mouse input by tool into text-box banding,
 * erasing or live stroke capture; a live stroke is curve-fitted on release and moved into strokes
 * and strokeLayer. Skin changes, strokes, erasures and text-box creation or deletion go through
 * Push with an undo and a redo action, and the Add/Remove helpers ignore repeats so those actions
 * can be replayed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ImageViewer
{
    /// <summary>
    /// 사진 위에 펜·글상자를 얹어 표시하는 장식 창.
    /// </summary>
    internal sealed partial class DecorateWindow : Window
    {
        /// <summary>
        /// Builds a flat button from a Border: hover swaps the background, and a left-button
        /// release runs click and marks the event handled so containers do not also react.
        /// </summary>
        Border FootButton(string text, string tip, Action click)
        {
            Border b = new Border
            {
                Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = UI.Ink },
                Padding = new Thickness(9, 2, 9, 3),
                Margin = new Thickness(4, 0, 0, 0),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.White, BorderBrush = UI.Brush("#CFCFCB"), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, ToolTip = tip, VerticalAlignment = VerticalAlignment.Center
            };
            b.MouseEnter += (o, e) => b.Background = UI.Hover;
            b.MouseLeave += (o, e) => b.Background = Brushes.White;
            b.MouseLeftButtonUp += (o, e) => { click(); e.Handled = true; };
            return b;
        }

        void ApplyView()
        {
            // Zoom is shown relative to ActualScale: for example scale 0.5 with ActualScale 0.25
            // displays "200%".
            zoomText.Text = Math.Round(scale / ActualScale * 100) + "%";
            // The matrix maps a page point (x, y) to (x*scale+ox, y*scale+oy) in the viewport;
            // OnWheel and StageMove invert this mapping.
            holder.RenderTransform = new MatrixTransform(scale, 0, 0, scale, ox, oy);
            // Chrome sizes are divided by scale, so they must be recomputed after every view
            // change.
            UpdateChrome(selectedText);
            UpdateStickerChrome(selectedSticker);
        }

        /// <summary>선택한 스킨을 판에 펼쳐 놓습니다.</summary>
        void LayoutPage()
        {
            // A skin whose Build throws is logged and dropped, so the page falls back to no
            // margins; ChooseSkin notices this because skin no longer equals the requested one.
            Skin.Layout lay = null;
            if (skin != null)
                try { lay = skin.Build(W, H); }
                catch (Exception ex) { UI.Log(ex); skin = null; }

            fx = lay != null ? lay.Left : 0;
            fy = lay != null ? lay.Top : 0;
            // Page size is photo size plus both margins, rounded: W 800 with left 40 and right 60
            // gives PW 900.
            PW = (int)Math.Round(W + fx + (lay != null ? lay.Right : 0));
            PH = (int)Math.Round(H + fy + (lay != null ? lay.Bottom : 0));

            // All layers share the page size, so one page coordinate means the same spot on each
            // of them.
            foreach (FrameworkElement layer in new FrameworkElement[] { page, skinUnder, skinOver, stickerLayer, strokeLayer, liveLayer, textLayer })
            { layer.Width = PW; layer.Height = PH; }
            Canvas.SetLeft(photo, fx);
            Canvas.SetTop(photo, fy);

            skinUnderDrawing = lay != null ? lay.Under : null;
            skinOverDrawing = lay != null ? lay.Over : null;
            // A skin without an under or over drawing leaves that image empty.
            skinUnder.Source = ToImage(skinUnderDrawing);
            skinOver.Source = ToImage(skinOverDrawing);
            skinName.Text = skin != null ? skin.Title : L.T("없음");

            // The palette is refilled only while it is showing skins, since margins or previews
            // may have changed.
            if (palette != null && paletteSkins) FillPalette();
            SetStatus(null);
            // With autoFit the view is refitted to the new page size; otherwise scale and offset
            // stay and only the view is reapplied.
            if (autoFit) Fit(); else ApplyView();
        }

        static ImageSource ToImage(Drawing d)
        {
            // Returns null for no drawing so the Image shows nothing; otherwise the image is
            // frozen, which makes it read-only.
            if (d == null) return null;
            DrawingImage img = new DrawingImage(d);
            img.Freeze();
            return img;
        }

        /// <summary>스킨을 바꿉니다. 사진은 제자리라, 바뀐 여백만큼 장식을 옮깁니다.</summary>
        void SetSkin(Skin s, bool shift)
        {
            // Reapplying the current skin does nothing, so no layout or shift happens twice.
            if (skin == s) return;
            double oldFx = fx, oldFy = fy;
            skin = s;
            LayoutPage();
            if (!shift) return;

            // The photo moves by the change in top-left margin, and decorations move the same
            // amount to stay put on the photo: old fx 20 and new fx 50 give dx 30, shifting
            // everything 30 units right.
            double dx = fx - oldFx, dy = fy - oldFy;
            if (dx == 0 && dy == 0) return;

            foreach (StrokeItem stroke in strokes)
            {
                for (int i = 0; i < stroke.Pts.Count; i++)
                    stroke.Pts[i] = new Point(stroke.Pts[i].X + dx, stroke.Pts[i].Y + dy);
                // Geometries are frozen, so a new one is built from the moved points; bezier is
                // true because stored points are already fitted control points.
                stroke.Geo = BuildGeometry(stroke.Pts, true);
                Paint(stroke);
            }
            foreach (TextItem t in texts)
            {
                Canvas.SetLeft(t.Box, Canvas.GetLeft(t.Box) + dx);
                Canvas.SetTop(t.Box, Canvas.GetTop(t.Box) + dy);
            }
            foreach (StickerItem st in stickers)
            { st.Cx += dx; st.Cy += dy; PlaceSticker(st); }
        }

        void ChooseSkin(Skin s)
        {
            // Selections are cleared first so no chrome stays on items that are about to move.
            DeselectText();
            DeselectSticker();
            Skin old = skin;
            if (old == s) return;

            SetSkin(s, true);
            // SetSkin leaves a different skin when Build fails; then no undo step is recorded.
            if (skin != s)
            {
                SetStatus(L.T("이 스킨은 읽을 수 없습니다."));
                return;
            }
            // Both undo and redo shift decorations, so undo moves them back by the reversed margin
            // change.
            Push(() => SetSkin(old, true), () => SetSkin(s, true));
        }

        void OnWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel events outside the viewport are ignored and left unhandled.
            if (!viewport.IsMouseOver) return;

            Point cur = e.GetPosition(viewport);
            // Page coordinates under the cursor before zooming, found by inverting the view
            // matrix.
            double dx = (cur.X - ox) / scale, dy = (cur.Y - oy) / scale;

            // Lowest zoom is half the fit scale (capped at 1) with 30 px of slack; the highest is
            // 16, and each notch multiplies or divides by 1.2.
            double minScale = Math.Min(Math.Min((viewport.ActualWidth - 30) / PW, (viewport.ActualHeight - 30) / PH), 1.0) * 0.5;
            scale = Math.Max(minScale, Math.Min(16.0, scale * (e.Delta > 0 ? 1.2 : 1 / 1.2)));

            // Keeps the same page point under the cursor: cursor x 300, ox 100 and scale 2 give
            // page x 100; zooming to 2.4 sets ox to 300 - 240 = 60.
            ox = cur.X - dx * scale;
            oy = cur.Y - dy * scale;
            // Manual zoom stops LayoutPage from refitting the view later.
            autoFit = false;
            ApplyView();
            e.Handled = true;
        }

        /// <summary>반복 무늬로 만든 낱알 브러시.</summary>
        static Brush GrainBrush(BitmapSource grain, double texel)
        {
            // Tiles the 256-pixel bitmap over an absolute 256*texel page square, so grain size
            // does not depend on each stroke's bounds.
            ImageBrush b = new ImageBrush(grain)
            {
                TileMode = TileMode.Tile,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, 256 * texel, 256 * texel),
                Stretch = Stretch.Fill
            };
            b.Freeze();
            return b;
        }

        /// <summary>
        /// 낱알 무늬. 이어 붙여도 끊기지 않도록 둘레를 감아 흐린 잡음에 날 잡음을 섞어
        /// 알파를 만듭니다.
        /// </summary>
        static BitmapSource MakeGrain(double bias, double gain)
        {
            // A fixed seed gives the same pattern on every call with the same bias and gain.
            Random rnd = new Random(20261114);
            float[] noise = new float[256 * 256];
            for (int i = 0; i < noise.Length; i++) noise[i] = (float)rnd.NextDouble();

            byte[] px = new byte[256 * 256 * 4];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float sum = 0;
                    for (int ky = -1; ky <= 1; ky++)
                        for (int kx = -1; kx <= 1; kx++)
                            sum += noise[((y + ky + 256) % 256) * 256 + (x + kx + 256) % 256];

                    // Mixes 70% of the centred 3x3 average with 30% of the centred raw sample,
                    // each divided by its own constant.
                    double tone = (sum / 9 - 0.5) / 0.0962 * 0.7 + (noise[y * 256 + x] - 0.5) / 0.2887 * 0.3;
                    // gain spreads the tone around bias, and the result is clamped to 0..1.
                    double a = Math.Max(0, Math.Min(1, bias + tone * gain));

                    int o = (y * 256 + x) * 4;
                    byte v = (byte)(a * 255);
                    // In premultiplied Pbgra32, colour channels equal to alpha mean white at that
                    // opacity, so only the alpha matters as a mask.
                    px[o] = px[o + 1] = px[o + 2] = v;
                    px[o + 3] = v;
                }
            }
            BitmapSource src = BitmapSource.Create(256, 256, 96, 96, PixelFormats.Pbgra32, null, px, 256 * 4);
            src.Freeze();
            return src;
        }

        /// <summary>잡은 순서대로 선을 이은 그림.</summary>
        static Geometry BuildGeometry(IList<Point> pts, bool bezier)
        {
            // Needs at least one point, since pts[0] is read unconditionally.
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                c.BeginFigure(pts[0], false, false);
                // A single point becomes a 0.01-long segment so the pen's caps still draw a
                // visible dot.
                if (pts.Count == 1) { c.LineTo(new Point(pts[0].X + 0.01, pts[0].Y), true, true); }
                else if (bezier) { for (int i = 1; i + 2 < pts.Count; i += 3) c.BezierTo(pts[i], pts[i + 1], pts[i + 2], true, true); }
                else { for (int i = 1; i < pts.Count; i++) c.LineTo(pts[i], true, true); }
            }
            g.Freeze();
            return g;
        }

        /// <summary>그림 하나 그리기.</summary>
        void DrawStroke(DrawingContext dc, StrokeItem s)
        {
            if (s.Geo == null) return;

            // Highlighter ink uses alpha 115 of 255 with square caps, so overlapping strokes show
            // through.
            if (s.Tool == Highlighter)                          // 형광펜
            {
                Pen pen = new Pen(new SolidColorBrush(Color.FromArgb(115, s.Color.R, s.Color.G, s.Color.B)), s.Width)
                { StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square, LineJoin = PenLineJoin.Round };
                dc.DrawGeometry(null, pen, s.Geo);
                return;
            }

            Pen p = new Pen(new SolidColorBrush(s.Color), s.Width)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };

            if (s.Tool == Marker || s.Tool == LineSolid)        // 펜, 직선
            {
                dc.DrawGeometry(null, p, s.Geo);
                return;
            }
            // Dash lengths are in pen widths: {0, 2.2} with round caps draws round dots 2.2 widths
            // apart, and {1.6, 2.6} draws short bars.
            if (s.Tool == LineDot || s.Tool == LineBar)         // 굵은 점선
            {
                p.DashCap = PenLineCap.Round;
                p.DashStyle = s.Tool == LineDot ? new DashStyle(new double[] { 0, 2.2 }, 0)
                                                : new DashStyle(new double[] { 1.6, 2.6 }, 0);
                dc.DrawGeometry(null, p, s.Geo);
                return;
            }

            // 붓 — 옅은 바탕 위에 낱알 무늬로 가린 두 겹을 얹는다.
            Func<double, Pen> bristle = m => new Pen(p.Brush, s.Width * m)
            {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
            };

            // The brush is drawn in three passes from the same geometry: a half-width layer at 10%
            // opacity, then 0.82 and 1.12 widths masked by grainMask and roughMask.
            dc.PushOpacity(0.1);
            dc.DrawGeometry(null, bristle(0.5), s.Geo);
            dc.Pop();
            dc.PushOpacityMask(grainMask);
            dc.DrawGeometry(null, bristle(0.82), s.Geo);
            dc.Pop();
            dc.PushOpacityMask(roughMask);
            dc.DrawGeometry(null, bristle(1.12), s.Geo);
            dc.Pop();
        }

        void Paint(StrokeItem s)
        {
            // RenderOpen replaces the visual's earlier content, so repainting after a geometry
            // change never stacks drawings.
            using (DrawingContext dc = s.Visual.RenderOpen()) DrawStroke(dc, s);
        }

        void BeginStroke(Point p)
        {
            // livePts is the same list as liveStroke.Pts, so points added later show up in the
            // live stroke.
            livePts = new List<Point> { p };
            // 직선은 두 점으로 잡고, 그 밖의 도구는 지나온 자리를 잇습니다.
            liveStraight = tool == LineTool && (lineKind == 0 || !lineFree);
            // Line kinds are stored as LineSolid plus lineKind, so DrawStroke's LineDot and
            // LineBar checks depend on that ordering.
            int shown = tool == LineTool ? LineSolid + lineKind : tool;
            // Width is scaled by unit; the live preview is a plain polyline until the stroke ends.
            liveStroke = new StrokeItem { Tool = shown, Color = colors[tool], Width = widths[tool] * unit, Pts = livePts };
            liveStroke.Geo = BuildGeometry(livePts, false);
            Paint(liveStroke);
            liveLayer.Add(liveStroke.Visual);
        }

        void ExtendStroke(Point p)
        {
            if (livePts == null) return;

            if (liveStraight)                   // 두 번째 점은 늘 다시 놓입니다
            {
                // With Shift held, the second point snaps to the nearest 45-degree direction from
                // the first.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) p = SnapAngle(livePts[0], p);
                // A straight line keeps exactly two points; the end point is replaced on each
                // move.
                if (livePts.Count > 1) livePts[1] = p; else livePts.Add(p);
                liveStroke.Geo = BuildGeometry(livePts, false);
                Paint(liveStroke);
                return;
            }

            // Points closer than 0.7 screen pixels to the previous one are skipped, measured in
            // page units by dividing by scale.
            if ((p - livePts[livePts.Count - 1]).Length < 0.7 / scale) return;
            livePts.Add(p);
            liveStroke.Geo = BuildGeometry(livePts, false);
            Paint(liveStroke);
        }

        void EndStroke()
        {
            if (livePts == null) return;

            // Live state is cleared before committing, so later mouse moves cannot extend a stroke
            // that has already ended.
            List<Point> raw = livePts;
            StrokeItem s = liveStroke;
            livePts = null;
            liveStroke = null;
            liveLayer.Remove(s.Visual);

            if (liveStraight)
            {
                // A straight line shorter than 2 screen pixels, or with no second point, is
                // dropped without an undo step.
                if (raw.Count < 2 || (raw[1] - raw[0]).Length < 2 / scale) return;
                Point a = raw[0], b = raw[1];
                // The line becomes a straight cubic with control points at thirds, matching the
                // fitted-curve format: (0,0) to (30,0) gives (10,0) and (20,0).
                s.Pts = new List<Point> { a, a + (b - a) / 3, a + (b - a) * 2 / 3, b };
            }
            else
            {
                // smooth indexes this table, so it must be 0 to 5; tolerances are in screen pixels
                // and become page units by dividing by scale.
                double[] tol = { 0.4, 1.2, 2.5, 4.5, 7.5, 12 };
                double tolS = tol[smooth] / scale;
                s.Pts = CurveFit.Fit(raw, tolS, 0.8 / scale, Math.Max(14.0, tol[smooth] * 3) / scale);
            }
            // If the fit returns no points, the stroke is discarded.
            if (s.Pts.Count == 0) return;

            s.Geo = BuildGeometry(s.Pts, true);
            // The committed stroke gets a new visual, since the live one was just removed from
            // liveLayer.
            s.Visual = new DrawingVisual();
            Paint(s);
            AddStroke(s, -1);
            // Undo removes the stroke; redo puts it back on top.
            Push(() => RemoveStroke(s), () => AddStroke(s, -1));
        }

        /// <summary>45도 단위로 맞춥니다.</summary>
        static Point SnapAngle(Point a, Point b)
        {
            Vector d = b - a;
            double len = d.Length;
            // A near-zero drag returns b unchanged, which avoids an undefined angle.
            if (len < 1e-6) return b;

            const double step = Math.PI / 4;
            // Rounds the direction to a multiple of 45 degrees and keeps the length: d = (10, 3)
            // at about 17 degrees snaps to 0, giving a.X + 10.44.
            double ang = Math.Round(Math.Atan2(d.Y, d.X) / step) * step;
            return new Point(a.X + Math.Cos(ang) * len, a.Y + Math.Sin(ang) * len);
        }

        /// <summary>선을 추가합니다. index가 -1 또는 범위를 벗어나면 맨 위에 둡니다. 실행 취소/다시 실행에 씁니다.</summary>
        void AddStroke(StrokeItem s, int index)
        {
            // Ignoring a stroke already present keeps strokes and strokeLayer the same length, so
            // their indices stay in step.
            if (strokes.Contains(s)) return;
            if (index < 0 || index > strokes.Count) index = strokes.Count;
            strokes.Insert(index, s);
            strokeLayer.Insert(index, s.Visual);
        }

        /// <summary>선을 빼고 빠진 자리를 돌려줍니다. 실행 취소/다시 실행에 씁니다.</summary>
        int RemoveStroke(StrokeItem s)
        {
            int idx = strokes.IndexOf(s);
            // Returns -1 when the stroke is already gone, and touches neither list.
            if (idx < 0) return -1;
            strokes.RemoveAt(idx);
            strokeLayer.Remove(s.Visual);
            return idx;
        }

        /// <summary>지름 안에 든 선을 지웁니다.</summary>
        void EraseAt(Point p)
        {
            // Hit radius is half the eraser's screen diameter, converted to page units.
            double hit = eraserSize / 2 / scale;
            // Walking backwards means removing entry i does not shift the entries still to be
            // checked.
            for (int i = strokes.Count - 1; i >= 0; i--)       // 위에 그려진 선부터
            {
                StrokeItem s = strokes[i];
                // Widening the pen by the radius on each side tests whether the eraser circle
                // touches the inked area, not just the centre line.
                Pen reach = new Pen(Brushes.Black, s.Width + hit * 2)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                // Each erased stroke is saved with its index at removal time; erased is created in
                // StageDown before the first call.
                if (s.Geo.StrokeContains(reach, p))
                    erased.Add(new KeyValuePair<int, StrokeItem>(RemoveStroke(s), s));
            }
        }

        /// <summary>한 번의 지우개 끌기를 한 단계로 묶어 둡니다.</summary>
        void EndErase()
        {
            erasing = false;
            if (erased == null || erased.Count == 0) return;

            // The list is copied and the field cleared, so the undo closures own their own record.
            List<KeyValuePair<int, StrokeItem>> list = erased.ToList();
            erased = null;
            // Undo reinserts in reverse removal order so each saved index is valid again: removals
            // at 5 then 2 are undone by inserting at 2, then at 5.
            Push(() => { for (int i = list.Count - 1; i >= 0; i--) AddStroke(list[i].Value, list[i].Key); },
                 () => { foreach (KeyValuePair<int, StrokeItem> k in list) RemoveStroke(k.Value); });
        }

        void StageDown(object sender, MouseButtonEventArgs e)
        {
            // Points are taken in page coordinates, the same space as strokes and text boxes.
            Point p = e.GetPosition(page);
            viewport.Focus();

            if (tool == StickerTool) { DeselectSticker(); return; }
            if (tool == FrameTool) return;                      // 도장 — 장식(바깥)을 누릅니다.
            if (tool == Dropper) { PickFromPhoto(p); return; }
            if (tool == Bucket) { status.Text = L.T("페인트통은 장식을 눌러 칠합니다."); return; }

            if (tool == TextTool)
            {
                // With a text box selected, a click on the page only deselects it instead of
                // starting a new box.
                if (selectedText != null) { DeselectText(); return; }
                banding = true; bandStart = p;
                Canvas.SetLeft(band, p.X); Canvas.SetTop(band, p.Y);
                band.Width = band.Height = 0;
                // The band outline is 1.5 screen pixels at any zoom.
                band.StrokeThickness = 1.5 / scale;
                band.Visibility = Visibility.Visible;
                // Capturing the mouse keeps move and up events coming even when the pointer leaves
                // the viewport.
                viewport.CaptureMouse();
                return;
            }

            viewport.CaptureMouse();
            if (tool == Eraser) { erasing = true; erased = new List<KeyValuePair<int, StrokeItem>>(); EraseAt(p); }
            else BeginStroke(p);
        }

        void StageMove(object sender, MouseEventArgs e)
        {
            if (panning)
            {
                Point q = e.GetPosition(viewport);
                // Panning moves the offset by the pointer's travel in viewport pixels since
                // panStart.
                ox = panOx + q.X - panStart.X;
                oy = panOy + q.Y - panStart.Y;
                autoFit = false;
                ApplyView();
                return;
            }

            Point p = e.GetPosition(page);

            if (tool == Eraser)                 // 지우개 커서
            {
                // The ring's diameter is eraserSize screen pixels, drawn centred on the pointer.
                double cb = eraserSize / scale;
                eraserRing.Width = eraserRing.Height = cb;
                eraserRing.StrokeThickness = 1.2 / scale;
                Canvas.SetLeft(eraserRing, p.X - cb / 2);
                Canvas.SetTop(eraserRing, p.Y - cb / 2);
                eraserRing.Visibility = Visibility.Visible;
            }

            if (banding)
            {
                // The band is normalised so it works when dragged in any direction from bandStart.
                Canvas.SetLeft(band, Math.Min(p.X, bandStart.X));
                Canvas.SetTop(band, Math.Min(p.Y, bandStart.Y));
                band.Width = Math.Abs(p.X - bandStart.X);
                band.Height = Math.Abs(p.Y - bandStart.Y);
                return;
            }
            // An active erase takes priority over stroke extension.
            if (erasing) { EraseAt(p); return; }
            if (livePts != null) ExtendStroke(p);
        }

        void StageUp(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(page);

            if (banding)
            {
                banding = false;
                band.Visibility = Visibility.Collapsed;
                viewport.ReleaseMouseCapture();

                double bx = Math.Min(p.X, bandStart.X), by = Math.Min(p.Y, bandStart.Y);
                double bw = Math.Abs(p.X - bandStart.X);
                const double minBand = 30;
                // A band narrower than 30 screen pixels counts as a click; width becomes the room
                // to the page's right edge minus 10 units, clamped to 120..420 units. With unit 1
                // and PW 1000, bx 700 gives 290 and bx 950 gives 120.
                if (bw < minBand / scale) bw = Math.Min(420 * unit, Math.Max(120 * unit, PW - bx - 10 * unit));

                TextItem t = NewText(bx, by, bw, "", textFont, textSize * unit, colors[TextTool], textBold);
                AddText(t);
                Push(() => RemoveText(t), () => AddText(t));
                Select(t);
                // Focus is posted at Input priority rather than set at once, after the new box has
                // been added and selected.
                Dispatcher.BeginInvoke(new Action(() => t.Edit.Focus()), DispatcherPriority.Input);
                return;
            }

            if (erasing)
            {
                EndErase();
                viewport.ReleaseMouseCapture();
                return;
            }
            if (livePts != null)
            {
                // The release point is added before committing, so the stroke ends exactly where
                // the button went up.
                ExtendStroke(p);
                EndStroke();
                viewport.ReleaseMouseCapture();
            }
        }

        /// <summary>사진의 그 자리 색을 뽑아, 옆의 색에 채웁니다.</summary>
        void PickFromPhoto(Point p)
        {
            BitmapSource bmp = photo.Source as BitmapSource;
            if (bmp == null) return;

            // u and v are the click's position across the photo as 0..1 fractions; points in the
            // frame margin are rejected.
            double u = (p.X - fx) / W, v = (p.Y - fy) / H;
            if (u < 0 || v < 0 || u >= 1 || v >= 1) { SetStatus(L.T("사진 안쪽을 눌러 주세요.")); return; }

            try
            {
                // Clamped so u near 1 cannot index one pixel past the edge.
                int px = Math.Min(bmp.PixelWidth - 1, (int)(u * bmp.PixelWidth));
                int py = Math.Min(bmp.PixelHeight - 1, (int)(v * bmp.PixelHeight));

                FormatConvertedBitmap one = new FormatConvertedBitmap(
                    new CroppedBitmap(bmp, new Int32Rect(px, py, 1, 1)), PixelFormats.Bgra32, null, 0);
                byte[] c = new byte[4];
                one.CopyPixels(c, 4, 0);
                // Alpha is dropped; the picked colour is always opaque.
                Color col = Color.FromRgb(c[2], c[1], c[0]);

                PickColor(col);
                SetStatus(L.T("색을 뽑았습니다:") + " #" + col.R.ToString("X2") + col.G.ToString("X2") + col.B.ToString("X2"));
            }
            catch (Exception ex) { UI.Log(ex); }
        }

        static Thumb Handle(Cursor cursor)
        {
            FrameworkElementFactory dot = new FrameworkElementFactory(typeof(Ellipse));
            dot.SetValue(Ellipse.FillProperty, chromeBrush);
            ControlTemplate tpl = new ControlTemplate(typeof(Thumb)) { VisualTree = dot };
            // Handles start hidden, and they are not focusable, so clicking them does not take
            // focus from the text box.
            return new Thumb { Template = tpl, Cursor = cursor, Visibility = Visibility.Collapsed, Focusable = false };
        }

        /// <summary>글상자를 만듭니다. 판에 올리지는 않습니다.</summary>
        TextItem NewText(double x, double y, double w, string text, FontFamily font, double size, Color color, bool bold)
        {
            SolidColorBrush ink = new SolidColorBrush(color);
            TextItem t = new TextItem();
            t.Edit = new TextBox
            {
                Text = text, FontFamily = font, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = ink, CaretBrush = ink, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                TextWrapping = TextWrapping.Wrap, AcceptsReturn = true
            };
            t.Frame = new Rectangle { Stroke = chromeBrush, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            t.Box = new Grid { Width = w, RenderTransformOrigin = new Point(0.5, 0.5), Children = { t.Edit, t.Frame } };
            Canvas.SetLeft(t.Box, x);
            Canvas.SetTop(t.Box, y);

            // snap captures [left, top, width, angle] when a drag starts, and put writes such an
            // array back and reapplies the rotation; each drag lambda maps the start array and
            // start/current points to a new one.
            Func<double[]> snap = () => new[] { Canvas.GetLeft(t.Box), Canvas.GetTop(t.Box), t.Box.Width, t.Angle };
            Action<double[]> put = v =>
            {
                Canvas.SetLeft(t.Box, v[0]); Canvas.SetTop(t.Box, v[1]);
                t.Box.Width = v[2]; t.Angle = v[3];
                ApplyTextAngle(t);
            };
            t.Sides = new Thumb[2];
            for (int i = 0; i < 2; i++)
            {
                int s = i == 0 ? -1 : 1;
                t.Sides[i] = Handle(Cursors.SizeWE);
                t.Sides[i].HorizontalAlignment = s < 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                t.Sides[i].VerticalAlignment = VerticalAlignment.Center;
                // 돌아간 상자의 가로축으로 재고, 맞은편 가장자리는 제자리에 둡니다.
                HookDrag(t.Sides[i], snap, put, (v, p0, p) =>
                {
                    double a = v[3] * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
                    // s is -1 for the left handle and +1 for the right; the pointer's travel is
                    // projected onto the rotated box's x axis, and width never drops below 20
                    // units.
                    double nw = Math.Max(20 * unit, v[2] + s * ((p.X - p0.X) * cos + (p.Y - p0.Y) * sin)), g = v[2] - nw;
                    // Because rotation is about the centre, the box moves half the width change
                    // along its axis, so the opposite edge stays put. At angle 0 with width 100 to
                    // 130, the left handle moves left by 30 and the right handle leaves left
                    // unchanged.
                    return new[] { v[0] + g * (1 - s * cos) / 2, v[1] - s * sin * g / 2, nw, v[3] };
                });
                t.Box.Children.Add(t.Sides[i]);
            }
            t.Move = RoundHandle(MoveIcon, Cursors.SizeAll);
            t.Move.HorizontalAlignment = HorizontalAlignment.Center;
            t.Move.VerticalAlignment = VerticalAlignment.Top;
            HookDrag(t.Move, snap, put, (v, p0, p) => new[] { v[0] + p.X - p0.X, v[1] + p.Y - p0.Y, v[2], v[3] });
            t.Box.Children.Add(t.Move);
            t.Rot = RotateHandle();
            t.Rot.HorizontalAlignment = HorizontalAlignment.Center;
            t.Rot.VerticalAlignment = VerticalAlignment.Bottom;
            HookDrag(t.Rot, snap, put, (v, p0, p) =>
            {
                // Rotation adds the signed angle swept around the box centre from the drag start
                // to the current point.
                Point c = new Point(v[0] + t.Box.ActualWidth / 2, v[1] + t.Box.ActualHeight / 2);
                return new[] { v[0], v[1], v[2], v[3] + Vector.AngleBetween(p0 - c, p - c) };
            });
            t.Box.Children.Add(t.Rot);

            // Focusing a box's text switches to the text tool and selects that box.
            t.Edit.GotKeyboardFocus += (o, e) =>
            {
                if (tool != TextTool) SetTool(TextTool);
                if (selectedText != t) Select(t);
            };
            // Text changes made while syncing is set do not mark the document as changed.
            t.Edit.TextChanged += (o, e) => { if (!syncing) dirty = true; };
            return t;
        }

        void AddText(TextItem t)
        {
            // Adding a box that is already present does nothing, so redo can run more than once.
            if (texts.Contains(t)) return;
            texts.Add(t);
            textLayer.Children.Add(t.Box);
        }

        void RemoveText(TextItem t)
        {
            if (!texts.Contains(t)) return;
            // A selected box is deselected first so no chrome or focus stays on a detached box.
            if (t == selectedText) DeselectText();
            texts.Remove(t);
            textLayer.Children.Remove(t.Box);
        }

        void DeleteText(TextItem t)
        {
            DeselectText();
            RemoveText(t);
            // Undo puts the box back; redo removes it again.
            Push(() => AddText(t), () => RemoveText(t));
        }

        /// <summary>글상자를 고르고, 그 글꼴·크기·굵기를 옵션에 보입니다.</summary>
        void Select(TextItem t)
        {
            DeselectSticker();
            TextItem old = selectedText;
            selectedText = t;
            UpdateChrome(old);
            UpdateChrome(t);
            // syncing is raised while option controls are filled from the box, then restored to
            // its earlier value so nested calls keep theirs.
            bool was = syncing;
            syncing = true;
            SelectFontInBox(t.Edit.FontFamily);
            // Font size is shown in units, so it is divided by unit before rounding.
            sizeSlider.Value = Math.Round(t.Edit.FontSize / unit);
            boldBox.IsChecked = t.Edit.FontWeight == FontWeights.Bold;
            syncing = was;
            RefreshPalette();
        }

        void DeselectText()
        {
            TextItem old = selectedText;
            if (old == null) return;
            selectedText = null;
            UpdateChrome(old);
            if (old.Edit.IsKeyboardFocusWithin) viewport.Focus();   // 저장할 때 커서가 찍히지 않게
        }

        /// <summary>고른 글상자에만 틀과 손잡이를 보입니다. 화면 배율과 상관없이 같은 크기로.</summary>
        void UpdateChrome(TextItem t)
        {
            if (t == null) return;
            Visibility v = t == selectedText ? Visibility.Visible : Visibility.Collapsed;
            t.Frame.Visibility = t.Move.Visibility = t.Rot.Visibility = v;
            foreach (Thumb h in t.Sides) h.Visibility = v;
            if (v != Visibility.Visible) return;

            // Sizes are divided by scale to stay fixed on screen: at scale 2 the 1.3 frame
            // thickness becomes 0.65 page units.
            double z = 1 / scale, m = 4 * z, es = 11 * z, rs = 24 * z;
            t.Frame.StrokeThickness = 1.3 * z;
            t.Frame.Margin = new Thickness(-m);
            for (int i = 0; i < 2; i++)
            {
                // Side handles sit centred on the frame edge, which lies m outside the box.
                double o = -m - es / 2;
                t.Sides[i].Width = t.Sides[i].Height = es;
                t.Sides[i].Margin = new Thickness(i == 0 ? o : 0, -es / 2, i == 1 ? o : 0, -es / 2);
            }
            t.Move.Width = t.Move.Height = rs;
            // The move handle sits 10 screen pixels above the frame, and the rotate handle the
            // same distance below it.
            t.Move.Margin = new Thickness(0, -m - 10 * z - rs, 0, 0);
            t.Rot.Width = t.Rot.Height = rs;
            t.Rot.Margin = new Thickness(0, 0, 0, -m - 10 * z - rs);
        }

        void ApplyTextAngle(TextItem t)
        {
            // RenderTransformOrigin (0.5, 0.5) makes the box turn about its centre, which the drag
            // maths in NewText relies on.
            t.Box.RenderTransform = new RotateTransform(t.Angle);
        }
    }
}
