/*
 * Drives the decorate window through a scripted run while it sits off-screen. The run draws
 * strokes, text, lines and stickers, switches skins, uses the dropper, bucket, eraser and undo,
 * then saves and reloads the sidecar. Along the way it writes PNG snapshots of the window, menus
 * and cursors to a folder, plus a result.txt summary, and then closes the window. The same file
 * defines FlatButton, a Border that paints its own hover, press, active and lit states and raises
 * Click. ToolChip is a FlatButton with a fixed glyph size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ImageViewer {
    internal sealed partial class DecorateWindow : Window {
        /// <summary>
        /// Thirteen colour strings; the self-test reads entries 3 to 12 from here for sticker
        /// colours.
        /// </summary>
        private static readonly string[] Palette = new string[] {
            "#222222", "#7A7A7A", "#FFFFFF", "#D8362B", "#F2792B", "#FFD60A", "#3FA34D",
            "#17B3A3", "#4FB6F0", "#2B62D9", "#7B4FD1", "#F06FA8", "#8A5A3C"
        };
        private static readonly string[] HandFonts = new string[] {
            "나눔손글씨 펜", "Nanum Pen Script", "나눔손글씨 붓", "Nanum Brush Script", "휴먼편지체", "HY엽서L",
            "HY엽서M", "맑은 고딕", "Malgun Gothic"
        };
        private static readonly Brush lineBrush = UI.Brush("#D5D5D5");
        private static readonly Brush chromeBrush = UI.Brush("#2F7FE0");
        private static readonly Brush cellBrush = UI.Brush("#F2F3F5");
        private static readonly Brush cellHover = UI.Brush("#E4E6EA");
        private static readonly Brush cellInk = UI.Brush("#6B7385");
        /// <summary>
        /// Five slots, the same count as cursorIcons and cursorTips.
        /// </summary>
        private static readonly Cursor[] toolCursors = new Cursor[5];
        private static readonly string[] cursorIcons = new string[] {
            "M17.59 1.32L22.68 6.41L12.07 17.02L5.99 20.13L3.87 18.01L6.98 11.93z M14.76 4.15L19.85 9.24 M6.98 11.93L12.07 17.02",
            "M16.6 2.45L21.55 7.4L12 16.95L8.61 17.8L6.63 19.78A1.7 1.7 0 0 1 4.22 17.37L6.2 15.39L7.05 12z M7.05 12l4.95 4.95 M6.2 15.39l2.41 2.41",
            "M9 11l-6 6v3h9l3-3 M22 12l-4.6 4.6a2 2 0 0 1-2.8 0l-5.2-5.2a2 2 0 0 1 0-2.8L14 4",
            "M2 22l1-1h3l9-9 M3 21v-3l9-9 M15 6l3.4-3.4a2.1 2.1 0 1 1 3 3L18 9l0.4 0.4a2.1 2.1 0 1 1-3 3l-3.8-3.8a2.1 2.1 0 1 1 3-3l0.4 0.4z",
            "M5 11l8-8 8.6 8.6a2 2 0 0 1 0 2.8l-5.2 5.2c-0.8 0.8-2 0.8-2.8 0L5 11z M19 2l-5 5 M22 13h-15 M2 20a2 2 0 1 0 4 0c0-1.6-1.7-2.4-2-4-0.3 1.6-2 2.4-2 4z"
        };
        private static readonly Point[] cursorTips = new Point[] {
            new Point(4.9, 19.1), new Point(5.2, 18.8), new Point(3, 20), new Point(2, 22), new Point(4, 21.5)
        };
        /// <summary>
        /// Four rows of x/y signs, each component -1 or 1.
        /// </summary>
        private static readonly int[,] CornerSign = new int[,] { { -1, -1 }, { 1, -1 }, { 1, 1 }, { -1, 1 } };
        /// <summary>
        /// Four rows of x/y signs where exactly one component in each row is zero.
        /// </summary>
        private static readonly int[,] SideSign = new int[,] { { -1, 0 }, { 0, -1 }, { 1, 0 }, { 0, 1 } };
        private static readonly Brush stickerLine = UI.Brush("#35C3DC");

        /// <summary>
        /// Moves the window to -30000,-30000, unactivated and hidden from the taskbar, so the run
        /// needs no visible screen. The work waits for Loaded and then for ApplicationIdle
        /// priority, so the first layout has happened before any drawing or snapshot. Every step
        /// then runs in order inside that one callback.
        /// </summary>
        public void RunSelfTest(string outDir) {
            WindowStartupLocation = WindowStartupLocation.Manual;
            WindowState = WindowState.Normal;
            Left = -30000;
            Top = -30000;
            ShowActivated = false;
            ShowInTaskbar = false;
            Loaded += delegate {
                Dispatcher.BeginInvoke((Action)delegate() {
                    try {
                        Directory.CreateDirectory(outDir);
                        // Fixed seed, so the jitter and therefore every stroke and snapshot come
                        // out the same on each run.
                        var rnd = new Random(3);
                        // Maps fractions to points by multiplying with W and H; at(0.5, 0.5)
                        // yields (W*0.5, H*0.5).
                        Func<double, double, Point> at = (double fx, double fy) => new Point(W * fx, H * fy);
                        // Returns an offset between -1.5 and 1.5, divided by scale.
                        Func<double> jit = () => (rnd.NextDouble() - 0.5) * 3 / scale;
                        // Selects the tool and smoothing, starts at f(0) without jitter, then
                        // feeds 140 jittered samples at u = 1/140 … 1 before ending the stroke.
                        Action<int, int, Func<double, Point>> stroke = delegate(int t, int sm, Func<double, Point> f) {
                            SetTool(t);
                            smooth = sm;
                            Point a0 = f(0);
                            BeginStroke(a0);
                            const int N = 140;
                            for (int i = 1; i <= N; i++) {
                                Point p = f(i / (double)N);
                                ExtendStroke(new Point(p.X + jit(), p.Y + jit()));
                            }
                            EndStroke();
                        };
                        // Six marker strokes with smooth set to 0 through 5, at y 0.10, 0.17 …
                        // 0.45. u*PI*4 gives two full sine periods with amplitude 0.02, so the
                        // smoothing levels can be compared side by side.
                        for (int m = 0; m <= 5; m++) {
                            double y0 = 0.10 + m * 0.07;
                            stroke(Marker, m, u => at(0.06 + u * 0.38, y0 + Math.Sin(u * Math.PI * 4) * 0.02));
                        }
                        stroke(Pencil, 3, u => at(0.52 + u * 0.4, 0.14 + Math.Sin(u * Math.PI * 5) * 0.03));
                        // Set between the two pencil strokes, so only the second one is drawn
                        // after the width changes to 14.
                        widths[Pencil] = 14;
                        stroke(Pencil, 3, u => at(0.52 + u * 0.4, 0.26 + Math.Sin(u * Math.PI * 3) * 0.03));
                        stroke(Highlighter, 3, u => at(0.52 + u * 0.4, 0.38));

                        // Zigzag made of four straight segments. u*4 picks the segment and w is
                        // the position inside it. idx is clamped to 3 so that u = 1 (seg 4) ends
                        // at the end of segment 3 instead of starting a fifth one. Example: u =
                        // 0.3 gives seg 1.2, idx 1, w 0.2, x 0.62→0.72 so 0.64, and y 0.6→0.48 so
                        // 0.576.
                        stroke(Marker, 3, u => {
                            double seg = u * 4;
                            int idx = (int)Math.Min(3, Math.Floor(seg));
                            double w = seg - idx;
                            double xFrom = 0.52 + idx * 0.10, xTo = 0.52 + (idx * 0.10) + 0.10;
                            double yFrom = (idx % 2 == 0 ? 0.48 : 0.6), yTo = (idx % 2 == 0 ? 0.6 : 0.48);
                            return at(xFrom + (xTo - xFrom) * w, yFrom + (yTo - yFrom) * w);
                        });

                        colors[Pencil] = C("#2B62D9");
                        // Full ellipse centred at fraction (0.25, 0.72) with radii 0.12 and 0.16.
                        stroke(Pencil, 4, u => at(0.25 + Math.Cos(u * Math.PI * 2) * 0.12,
                            0.72 + Math.Sin(u * Math.PI * 2) * 0.16));
                        SetTool(Marker);
                        // Begins and ends at the same point with no ExtendStroke in between, which
                        // exercises the single-point stroke case.
                        BeginStroke(at(0.25, 0.72));
                        EndStroke();

                        SetTool(TextTool);
                        // Text box at 0.52W, 0.68H and 0.42W wide. It is rotated by -8 degrees and
                        // selected before the snapshot, so the rotated text and its selection both
                        // appear in it.
                        var tt = NewText(W * 0.52, H * 0.68, W * 0.42, L.T("브릭뷰 꾸미기 시험\n2026년 가을 여행"), textFont, textSize * unit,
                            C("#D8362B"), false);
                        AddText(tt);
                        tt.Angle = -8;
                        ApplyTextAngle(tt);
                        Select(tt);
                        // Layout must be current before Snapshot, which reads ActualWidth and
                        // ActualHeight of the content.
                        UpdateLayout();
                        Snapshot(Path.Combine(outDir, "window_text.png"));

                        SetTool(Pencil);
                        UpdateLayout();
                        Snapshot(Path.Combine(outDir, "window_pen.png"));
                        widths[LineTool] = 6;
                        colors[LineTool] = C("#222222");

                        // Three straight lines at y 0.80, 0.85 and 0.90, one for each lineKind 0
                        // to 2, with lineFree off.
                        for (int i = 0; i < 3; i++) {
                            lineKind = i;
                            lineFree = false;
                            double y0 = 0.80 + i * 0.05;
                            stroke(LineTool, 3, u => at(0.06 + u * 0.40, y0));
                        }
                        lineKind = 1;
                        // lineFree stays true for both following wavy lines; only lineKind changes
                        // between them, from 1 to 2.
                        lineFree = true;
                        stroke(LineTool, 3, u => at(0.52 + u * 0.40, 0.84 + Math.Sin(u * Math.PI * 2) * 0.05));
                        lineKind = 2;
                        stroke(LineTool, 3, u => at(0.52 + u * 0.40, 0.92 + Math.Sin(u * Math.PI * 3) * 0.03));
                        SetTool(LineTool);
                        UpdateLayout();
                        Snapshot(Path.Combine(outDir, "window_line.png"));

                        SetTool(StickerTool);
                        // Lays the stickers out six per row, with x = 0.12 + col*0.155 and y =
                        // 0.50 + row*0.15. Colours cycle through Palette[3..12], which stays
                        // inside the 13 entries. Sticker index 3 is rotated -20 degrees, and every
                        // sticker uses 0.9 of its defined size times unit.
                        for (int i = 0; i < Stickers.All.Length; i++) {
                            var def = Stickers.All[i];
                            colors[StickerTool] = C(Palette[3 + i % 10]);
                            var s = NewSticker(def.Id, W * (0.12 + (i % 6) * 0.155), H * (0.50 + (i / 6) * 0.15),
                                def.W * unit * 0.90, def.H * unit * 0.90, i == 3 ? -20 : 0, colors[StickerTool]);
                            AddSticker(s);
                            if (def.Id == "bubble_round") SelectSticker(s);
                            if (def.Id == "arrow_curve") { s.FlipX = true; ApplyFlip(s); }
                        }
                        // Acts on the current selection, which the loop sets to the bubble_round
                        // sticker if that sticker exists.
                        FlipSelected(true);

                        SetColorTarget(true);
                        PickColor(C("#FFD23F"));
                        opacitySlider.Value = 60;
                        // Prefers a heart sticker and otherwise takes the first sticker that
                        // HasFill accepts. The fill is written to both the item and its Art, and
                        // Art is invalidated so the new fill is drawn.
                        var heart = stickers.FirstOrDefault(x => x.Kind == "heart") ?? stickers.FirstOrDefault(x => Stickers.HasFill(x.Kind));
                        if (heart != null) { heart.Fill = heart.Art.Fill = C("#FFFFFF"); heart.Art.InvalidateVisual(); }
                        UpdateLayout();
                        Snapshot(Path.Combine(outDir, "window_sticker.png"));

                        ChooseSkin(Skins.Polaroid);
                        UpdateLayout();
                        Snapshot(Path.Combine(outDir, "window_frame.png"));
                        // Switches to the first skin that is not built in, if there is one;
                        // otherwise Polaroid stays chosen for the skin snapshot.
                        var ext = Skins.All.FirstOrDefault(x => !x.BuiltIn);
                        if (ext != null) ChooseSkin(ext);
                        SetTool(FrameTool);
                        UpdateLayout();
                        Snapshot(Path.Combine(outDir, "window_skin.png"));
                        SnapshotElement(BuildSkinMenu(), Path.Combine(outDir, "menu_skin.png"));
                        foreach (var g in Stickers.Groups)
                            SnapshotElement(BuildStickerMenu(g), Path.Combine(outDir, "menu_" + Stickers.Groups.IndexOf(g) + ".png"));

                        SetTool(Marker);
                        SetTool(Dropper);
                        UpdateLayout();
                        Snapshot(Path.Combine(outDir, "window_dropper.png"));
                        // Samples the photo at its middle, offset by fx and fy. pickInfo then
                        // records which tool is active and its colour.
                        PickFromPhoto(new Point(fx + W * 0.5, fy + H * 0.5));
                        var pickInfo = "tool=" + tool + " color=" + colors[tool];

                        SetTool(Bucket);
                        colors[Bucket] = C("#3DA84A");
                        int painted = 0;
                        // Walks a copy of the list and paints at most four stickers whose Cy is
                        // below 0.6H, which are the lower rows of the grid.
                        foreach (var s in stickers.ToArray()) {
                            if (painted >= 4) break;
                            if (s.Cy <= H * 0.6) continue;
                            PaintSticker(s, colors[Bucket]);
                            painted++;
                        }
                        UpdateLayout();
                        Snapshot(Path.Combine(outDir, "window_bucket.png"));
                        pickInfo += " painted=" + painted;

                        for (int t = 0; t < 5; t++) {
                            // Logs whether each tool cursor differs from the stock Pen and Cross
                            // cursors, then writes that cursor's bitmap as cursor_N.png.
                            pickInfo += " cursor" + t + "=" + (ToolCursor(t) != Cursors.Pen && ToolCursor(t) != Cursors.Cross);
                            var bp = new PngBitmapEncoder();
                            bp.Frames.Add(BitmapFrame.Create(CursorBitmap(t)));
                            using (var fs = new FileStream(Path.Combine(outDir, "cursor_" + t + ".png"), FileMode.Create))
                                bp.Save(fs);
                        }
                        UpdateLayout();
                        Snapshot(Path.Combine(outDir, "window_picked.png"));

                        // The erase point (0.72W, 0.38H plus fx, fy) lies on the flat highlighter
                        // line drawn across x 0.52–0.92 at y 0.38. The stroke count is recorded
                        // before the erase, after it, and after Undo. erased is reset first so
                        // EndErase and Undo see only this erase.
                        int before = strokes.Count;
                        SetTool(Eraser);
                        erased = new List<KeyValuePair<int, StrokeItem>>();
                        EraseAt(new Point(fx + W * 0.72, fy + H * 0.38));
                        EndErase();
                        int afterErase = strokes.Count;
                        Undo();
                        int afterUndo = strokes.Count;

                        string outFile = Path.Combine(outDir, "saved.jpg");
                        // Saves, writes the sidecar and remembers the counts, then removes every
                        // stroke, text and sticker and clears the skin. LoadSidecar then has to
                        // rebuild everything, and result.txt reports each reloaded count against
                        // the saved one as reloaded/saved.
                        bool saved = SaveCopy(outFile);
                        WriteSidecar();
                        string side = SidecarOf(path);
                        int savedStrokes = strokes.Count, savedTexts = texts.Count, savedStickers = stickers.Count;
                        foreach (var s in strokes.ToArray()) RemoveStroke(s);
                        foreach (var t in texts.ToArray()) RemoveText(t);
                        foreach (var s in stickers.ToArray()) RemoveSticker(s);
                        SetSkin(null, false);
                        LoadSidecar();
                        File.WriteAllText(Path.Combine(outDir, "result.txt"),
                            "saved=" + saved + "\r\nfont=" + FontName(textFont) +
                            "\r\nstrokes=" + before + " afterErase=" + afterErase + " afterUndo=" + afterUndo +
                            "\r\nreloaded strokes=" + strokes.Count + "/" + savedStrokes +
                            " texts=" + texts.Count + "/" + savedTexts + " stickers=" + stickers.Count + "/" + savedStickers +
                            " skin=" + (skin != null ? skin.Id : "") + " picked " + pickInfo +
                            "\r\nscale=" + N(scale) + " size=" + W + "x" + H + "\r\n");
                        // Removes the sidecar left next to the photo and ignores any failure.
                        try { File.Delete(side); } catch { }
                    } catch (Exception ex) {
                        // On any failure, result.txt holds the exception text instead of the
                        // summary; a failure while writing it is swallowed.
                        try { File.WriteAllText(Path.Combine(outDir, "result.txt"), ex.ToString()); } catch { }
                    }
                    // Runs on both the success and failure paths, setting closingConfirmed before
                    // Close so the window closes.
                    closingConfirmed = true;
                    Close();
                }, DispatcherPriority.ApplicationIdle);
            };
        }

        /// <summary>
        /// Measures with unlimited space and arranges at the desired size, so an element that is
        /// not in any window still gets a layout. The bitmap is rounded up and kept at least 1×1
        /// pixel, at 96 dpi.
        /// </summary>
        private static void SnapshotElement(FrameworkElement el, string file) {
            el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            el.Arrange(new Rect(el.DesiredSize));
            el.UpdateLayout();
            var bmp = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(el.DesiredSize.Width)),
                Math.Max(1, (int)Math.Ceiling(el.DesiredSize.Height)), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(el);
            var e = new PngBitmapEncoder();
            e.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = new FileStream(file, FileMode.Create)) e.Save(fs);
        }

        /// <summary>
        /// Renders the window content at its current actual size, truncated to whole pixels, so
        /// layout must be up to date before the call.
        /// </summary>
        private void Snapshot(string file) {
            var ui = (FrameworkElement)Content;
            var bmp = new RenderTargetBitmap((int)ui.ActualWidth, (int)ui.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(ui);
            var e = new PngBitmapEncoder();
            e.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = new FileStream(file, FileMode.Create)) e.Save(fs);
        }
    }

    /// <summary>
    /// Border-based button whose background and colours are set only by Paint. Click fires on a
    /// left-button release that follows a press inside the button.
    /// </summary>
    internal class FlatButton : Border {
        private bool pressed, active, lit;
        public TextBlock Glyph, Label;
        public System.Windows.Shapes.Path IconPath;

        public FlatButton(string glyph, string label, double glyphSize, bool mirror, bool row = false) {
            Background = Brushes.Transparent;
            CornerRadius = new CornerRadius(row ? 8 : 6);
            // Padding depends on layout: row buttons put the label beside the icon, and icon-only
            // buttons use a tighter padding.
            Padding = row ? new Thickness(10, 7, 12, 7) : (label == null ? new Thickness(7, 5, 7, 5) : new Thickness(8, 6, 8, 5));
            Margin = new Thickness(1, 0, 1, 0);
            MinWidth = label != null && !row ? 54 : 0;
            var sp = new StackPanel { Orientation = row ? Orientation.Horizontal : Orientation.Vertical };
            var glyphBlock = new TextBlock { Text = glyph, FontFamily = UI.Icons, FontSize = glyphSize,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Foreground = UI.Ink };
            if (mirror) {
                glyphBlock.RenderTransformOrigin = new Point(.5, .5);
                glyphBlock.RenderTransform = new ScaleTransform(-1, 1);
            }
            Glyph = glyphBlock;
            // A glyph starting with 'M' and longer than three characters is used directly as path
            // data; any other glyph goes through Ico.FromGlyph. When no path results, the text
            // glyph is shown instead.
            bool rawPath = glyph != null && glyph.Length > 3 && glyph[0] == 'M';
            string data = rawPath ? glyph : Ico.FromGlyph(glyph);
            if (data != null) {
                // Raw paths use glyphSize as is; mapped glyphs get glyphSize + 2 with a floor of
                // 16, so 20 becomes 22 and 12 becomes 16.
                double ps = rawPath ? glyphSize : Math.Max(16, glyphSize + 2);
                IconPath = Ico.Make(data);
                sp.Children.Add(new Viewbox { Child = IconPath, Width = ps, Height = ps,
                    VerticalAlignment = VerticalAlignment.Center });
            } else {
                sp.Children.Add(glyphBlock);
            }
            if (label != null) {
                Label = new TextBlock { Text = label, FontSize = row ? 12.5 : 12, Margin = row ? new Thickness(7, 0, 0, 1) : new Thickness(0, 6, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = UI.Ink };
                sp.Children.Add(Label);
            }
            Child = sp;
            MouseEnter += delegate { Paint(); };
            // Leaving the button clears pressed, so dragging out and releasing elsewhere never
            // raises Click.
            MouseLeave += delegate { pressed = false; Paint(); };
            // Marked handled so the press does not also reach parent elements.
            MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { pressed = true; Paint(); e.Handled = true; };
            MouseLeftButtonUp += delegate { bool p = pressed; pressed = false; Paint(); if (p && Click != null) Click(); };
            // Disabled buttons are dimmed to 35% opacity.
            IsEnabledChanged += delegate { Opacity = IsEnabled ? 1 : 0.35; };
        }

        public bool Active {
            get { return active; }
            set { if (active != value) { active = value; Paint(); } }
        }
        public bool Lit {
            get { return lit; }
            set { if (lit != value) { lit = value; Paint(); } }
        }
        /// <summary>
        /// Background priority is active, then pressed, then hover, then transparent. The icon
        /// turns white when active, accent when lit, and ink otherwise. The label ignores lit.
        /// </summary>
        private void Paint() {
            Background = active ? UI.Accent : (pressed ? UI.Press : (IsMouseOver ? UI.Hover : Brushes.Transparent));
            Brush fg = active ? Brushes.White : (lit ? UI.Accent : UI.Ink);
            Glyph.Foreground = fg;
            if (IconPath != null) IconPath.Stroke = fg;
            if (Label != null) Label.Foreground = active ? Brushes.White : UI.Ink;
        }

        public void SetIcon(string data) {
            // Has no effect on buttons built with a text glyph, because those have no IconPath.
            if (IconPath != null) IconPath.Data = Geometry.Parse(data);
        }

        public event Action Click;
    }

    /// <summary>
    /// Tool button with glyph size 20 and no mirroring. Selected is write-only and only sets
    /// Active.
    /// </summary>
    internal sealed class ToolChip : FlatButton {
        public ToolChip(string icon, string label) : base(icon, label, 20, false) { }

        public bool Selected { set { Active = value; } }
    }
}
