/*
 * Handles the sticker side of the photo decorating window and the window's shared undo history,
 * keyboard shortcuts, saving and the sidecar file of marks. NewSticker builds each sticker's
 * visual tree and wires its drags, which change a five-number state array [Cx, Cy, W, H, Angle]
 * through snap/put closures. Every finished change goes through Push as an undo/redo pair of
 * actions, and Undo/Redo replay them. SaveCopy renders the photo, frame and all marks to a bitmap
 * in RenderFull, writes it to a temporary file and swaps it into place, then writes the sidecar.
 * LoadSidecar reads that sidecar back, rescaling positions to the current raster size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace ImageViewer
{
    /// <summary>
    /// Paint-on-the-photo editor — separate window with the same chrome and themes as the viewer.
    /// It decorates a copy of the photo; the original is never touched (saves go to *_decor.png/jpg).
    /// </summary>
    internal sealed partial class DecorateWindow : Window
    {
        // Selected-sticker chrome: same orange frame and handles as the text box, depth included.
        private void UpdateStickerChrome(StickerItem st)
        {
            // Null is accepted because SelectSticker and DeselectSticker pass the previous
            // selection, which may be null.
            if (st == null) return;
            // Only the selected sticker shows its frame, eight resize handles and rotate handle;
            // every other sticker has them collapsed.
            Visibility v = ReferenceEquals(st, selectedSticker) ? Visibility.Visible : Visibility.Collapsed;
            st.Frame.Visibility = st.Rot.Visibility = v;
            foreach (Thumb t in st.Corners) t.Visibility = v;
            foreach (Thumb t in st.Sides) t.Visibility = v;
            if (v == Visibility.Visible)
            {
                // Sizes are divided by the zoom so the chrome keeps the same on-screen size: at
                // scale 2, z is 0.5 and a 13-unit corner handle becomes 6.5 page units, which is
                // 13 pixels again on screen. m is the gap between the art and the frame.
                double z = 1d / scale, m = 4 * z, hs = 13 * z, es = 9 * z, rs = 24 * z;
                st.Frame.StrokeThickness = 1.3 * z;
                // A negative margin draws the frame m units outside the sticker box on every side.
                st.Frame.Margin = new Thickness(-m);
                for (int i = 0; i < 4; i++)
                {
                    Thumb c = st.Corners[i]; c.Width = c.Height = hs;
                    // The offset o centres the handle on the frame line: it is pushed out by the
                    // gap m plus half its own size, but only on the sides the sign points to. A
                    // sign of -1 on x sets the left margin, +1 the right, and 0 leaves both at
                    // zero.
                    double o = -m - hs / 2; c.Margin = new Thickness(CornerSign[i, 0] < 0 ? o : 0, CornerSign[i, 1] < 0 ? o : 0,
                                                                     CornerSign[i, 0] > 0 ? o : 0, CornerSign[i, 1] > 0 ? o : 0);
                    Thumb s = st.Sides[i]; s.Width = s.Height = es;
                    o = -m - es / 2; s.Margin = new Thickness(SideSign[i, 0] < 0 ? o : 0, SideSign[i, 1] < 0 ? o : 0,
                                                              SideSign[i, 0] > 0 ? o : 0, SideSign[i, 1] > 0 ? o : 0);
                }
                st.Rot.Width = st.Rot.Height = rs;
                // A negative bottom margin hangs the rotate handle below the box: past the frame
                // gap, a further 14 units, and its own height.
                st.Rot.Margin = new Thickness(0, 0, 0, -m - 14 * z - rs);
            }
        }

        /// <summary>
        /// Builds a sticker and its visual tree but does not add it to the layer; callers follow
        /// with AddSticker. Box is a Grid holding the art, the frame, four corner and four side
        /// handles and the rotate handle. All of them rotate together through Box's render
        /// transform.
        /// </summary>
        private StickerItem NewSticker(string kind, double cx, double cy, double w, double h, double angle, Color color)
        {
            StickerItem st = new StickerItem { Kind = kind, Color = color, Cx = cx, Cy = cy, W = w, H = h, Angle = angle };
            st.Art = new StickerArt { Kind = kind, Color = color, RenderTransformOrigin = new Point(0.5, 0.5),
                Cursor = tool == Bucket ? null : Cursors.SizeAll };
            st.Frame = new Rectangle { Stroke = chromeBrush, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            st.Box = new Grid { RenderTransformOrigin = new Point(0.5, 0.5), Children = { st.Art, st.Frame } };
            st.Corners = new Thumb[4];
            st.Sides = new Thumb[4];
            // The five-element array order [Cx, Cy, W, H, Angle] is shared by snap, put, the move
            // functions and the undo entries, so all of them must keep it.
            Func<double[]> snap = () => new[] { st.Cx, st.Cy, st.W, st.H, st.Angle };
            Action<double[]> put = v => { st.Cx = v[0]; st.Cy = v[1]; st.W = v[2]; st.H = v[3]; st.Angle = v[4]; PlaceSticker(st); };
            Func<Thumb, int, int, bool, Thumb> handle = (th, sx, sy, corner) =>
            {
                th.HorizontalAlignment = sx < 0 ? HorizontalAlignment.Left : sx > 0 ? HorizontalAlignment.Right : HorizontalAlignment.Center;
                th.VerticalAlignment = sy < 0 ? VerticalAlignment.Top : sy > 0 ? VerticalAlignment.Bottom : VerticalAlignment.Center;
                // Resizing works from the state captured when the drag started, not step by step,
                // so rounding errors do not build up during a long drag.
                HookDrag(th, snap, put, (v, p0, p) =>
                {
                    // 돌아간 장식의 좌표로 옮겨 재고, 맞은편 모서리는 제자리에 둔다
                    double a = v[4] * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a), min = 10 * unit;
                    Vector d = p - p0;
                    // The page-space drag is rotated by minus the sticker angle, giving lx and ly
                    // along the sticker's own width and height axes.
                    double lx = d.X * cos + d.Y * sin, ly = -d.X * sin + d.Y * cos, w0 = v[2], h0 = v[3], nw = w0, nh = h0;
                    if (corner)
                    {
                        // A corner drag scales both sides by one factor k. It projects the local
                        // drag onto the diagonal (sx·w0, sy·h0). Example at angle 0: w0=100,
                        // h0=50, bottom-right corner, drag (25,0) gives k = 1 + 2500/12500 = 1.2,
                        // so the size becomes 120×60. The lower bound keeps the shorter side at
                        // least min.
                        double k = Math.Max(min / Math.Min(w0, h0), 1 + (sx * lx * w0 + sy * ly * h0) / (w0 * w0 + h0 * h0));
                        nw = w0 * k; nh = h0 * k;
                    }
                    else if (sx != 0) nw = Math.Max(min, w0 + sx * lx);
                    else nh = Math.Max(min, h0 + sy * ly);
                    // The centre moves half the growth toward the dragged side, rotated back to
                    // page space, so the opposite edge or corner stays put. In the 120×60 example
                    // the centre shifts by (10,5).
                    double gx = sx * (nw - w0) / 2, gy = sy * (nh - h0) / 2;
                    return new[] { v[0] + gx * cos - gy * sin, v[1] + gx * sin + gy * cos, nw, nh, v[4] };
                });
                st.Box.Children.Add(th);
                return th;
            };
            for (int i = 0; i < 4; i++)
            {
                // Corners whose x and y signs match (top-left, bottom-right) get the NW–SE
                // diagonal cursor; the other two get NE–SW.
                st.Corners[i] = handle(DotHandle(CornerSign[i, 0] == CornerSign[i, 1] ? Cursors.SizeNWSE : Cursors.SizeNESW), CornerSign[i, 0], CornerSign[i, 1], true);
                st.Sides[i] = handle(DotHandle(SideSign[i, 0] != 0 ? Cursors.SizeWE : Cursors.SizeNS), SideSign[i, 0], SideSign[i, 1], false);
            }
            st.Rot = RotateHandle();
            st.Rot.HorizontalAlignment = HorizontalAlignment.Center;
            st.Rot.VerticalAlignment = VerticalAlignment.Bottom;
            HookDrag(st.Rot, snap, put, (v, p0, p) =>
            {
                Point c = new Point(v[0], v[1]);
                // The signed angle in degrees between the start and current pointer vectors, both
                // taken from the centre, is added to the angle captured at drag start.
                return new[] { v[0], v[1], v[2], v[3], v[4] + Vector.AngleBetween(p0 - c, p - c) };
            });
            st.Box.Children.Add(st.Rot);

            // start and from belong to this sticker's closures. from stays null whenever no body
            // drag is in progress.
            Point start = new Point();
            double[] from = null;
            st.Art.MouseLeftButtonDown += (o, e) =>
            {
                // Marking the press handled stops it from bubbling up to parent elements.
                e.Handled = true;
                // With the bucket tool a click only recolours the sticker; it does not select or
                // drag it.
                if (tool == Bucket) { PaintSticker(st, colors[Bucket]); return; }
                if (tool != StickerTool) SetTool(StickerTool);
                SelectSticker(st);
                start = e.GetPosition(page);
                from = snap();
                // Mouse capture keeps MouseMove arriving even when the pointer leaves the art
                // during a fast drag.
                st.Art.CaptureMouse();
            };
            st.Art.MouseMove += (o, e) =>
            {
                if (from == null) return;
                Vector d = e.GetPosition(page) - start;
                // The offset is measured from the press point and added to the snapshot, so the
                // sticker follows the pointer without drift; size and angle stay unchanged.
                put(new[] { from[0] + d.X, from[1] + d.Y, from[2], from[3], from[4] });
            };
            st.Art.MouseLeftButtonUp += (o, e) => st.Art.ReleaseMouseCapture();
            // The undo entry is recorded when capture ends for any reason, not only on button
            // release. from is cleared first so later moves are ignored. PushChange records
            // nothing for a click without movement.
            st.Art.LostMouseCapture += (o, e) => { double[] a = from; from = null; PushChange(a, snap(), put); };
            PlaceSticker(st);
            return st;
        }

        /// <summary>
        /// Cx and Cy are the centre, so the box's top-left is the centre minus half the size; Cx
        /// 200 with W 80 puts its left edge at 160. The rotation turns about the box centre because
        /// RenderTransformOrigin is 0.5,0.5.
        /// </summary>
        private void PlaceSticker(StickerItem st)
        {
            st.Box.Width = st.W;
            st.Box.Height = st.H;
            Canvas.SetLeft(st.Box, st.Cx - st.W / 2);
            Canvas.SetTop(st.Box, st.Cy - st.H / 2);
            st.Box.RenderTransform = new RotateTransform(st.Angle);
            UpdateStickerChrome(st);
        }

        private void AddSticker(StickerItem st)
        {
            // Adding twice is a no-op, so undo and redo actions can call this without checking the
            // current state.
            if (stickers.Contains(st)) return;
            stickers.Add(st);
            stickerLayer.Children.Add(st.Box);
        }

        private void RemoveSticker(StickerItem st)
        {
            if (!stickers.Contains(st)) return;
            // The selection is dropped before removal so no handles stay tied to a sticker that is
            // no longer on the layer.
            if (ReferenceEquals(st, selectedSticker)) DeselectSticker();
            stickers.Remove(st);
            stickerLayer.Children.Remove(st.Box);
        }

        private void DeleteSticker(StickerItem st)
        {
            DeselectSticker();
            RemoveSticker(st);
            // Undo puts the same instance back with its state unchanged; redo removes it again.
            Push(() => AddSticker(st), () => RemoveSticker(st));
        }

        private void SelectSticker(StickerItem st)
        {
            StickerItem old = selectedSticker;
            // selectedSticker must be set before the chrome updates, because UpdateStickerChrome
            // decides visibility by comparing with it.
            selectedSticker = st;
            UpdateStickerChrome(old);
            UpdateStickerChrome(st);
            UpdateStickerOptions();
            RefreshPalette();
        }

        private void DeselectSticker()
        {
            StickerItem old = selectedSticker;
            // With nothing selected there is nothing to hide or refresh.
            if (old == null) return;
            selectedSticker = null;
            UpdateStickerChrome(old);
            UpdateStickerOptions();
            RefreshPalette();
        }

        private void PlaceNewSticker(string kind)
        {
            SetTool(StickerTool);   // 메뉴도 닫힌다
            StickerDef d = Stickers.Find(kind);
            if (d == null) return;
            // x0..x1 and y0..y1 are the visible part of the page in page units, clipped to the
            // page. Example: ox=-200, scale 2, viewport 800 wide, PW 1000 gives x0=100 and x1=500,
            // so the sticker's centre x is 300.
            double x0 = Math.Max(0, -ox / scale), x1 = Math.Min(PW, (viewport.ActualWidth - ox) / scale);
            double y0 = Math.Max(0, -oy / scale), y1 = Math.Min(PH, (viewport.ActualHeight - oy) / scale);
            // The kind's own colour wins when it has one; otherwise the sticker tool's current
            // colour is used. The size is the definition's size times unit.
            StickerItem st = NewSticker(kind, (x0 + x1) / 2, (y0 + y1) / 2, d.W * unit, d.H * unit, 0, Stickers.OwnColor(kind) ?? colors[StickerTool]);
            AddSticker(st);
            // The sticker is already on the layer here, so this entry only records how to undo and
            // redo the placement.
            Push(() => RemoveSticker(st), () => AddSticker(st));
            SelectSticker(st);
        }

        // 페인트통: 안쪽이 따로 있는 장식은 안쪽을, 나머지는 선을 칠한다
        private void PaintSticker(StickerItem st, Color c)
        {
            // Kinds with a separate inside get the new fill and keep their line; all other kinds
            // get a new line colour and keep their fill.
            bool inside = Stickers.HasFill(st.Kind);
            Color oldLine = st.Color, newLine = inside ? st.Color : c;
            Color? oldFill = st.Fill, newFill = inside ? c : st.Fill;
            // put writes the colours to both the item and its art, so the saved state and what is
            // drawn stay the same.
            Action<Color, Color?> put = (line, fill) =>
            {
                st.Color = st.Art.Color = line;
                st.Fill = st.Art.Fill = fill;
                st.Art.InvalidateVisual();
                UpdateStickerOptions();
            };
            put(newLine, newFill);
            // Both the old and new pairs were captured before the change, so undo and redo restore
            // exact values, including a null fill.
            Push(() => put(oldLine, oldFill), () => put(newLine, newFill));
        }

        // ------------------------------------------------------------------ chrome

        private static Thumb DotHandle(Cursor cursor)
        {
            // A fixed 20×20 ellipse inside a Viewbox scales to whatever Width and Height
            // UpdateStickerChrome gives the thumb. The handle starts collapsed and does not take
            // keyboard focus.
            FrameworkElementFactory e = new FrameworkElementFactory(typeof(Ellipse));
            e.SetValue(FrameworkElement.WidthProperty, 20.0);
            e.SetValue(FrameworkElement.HeightProperty, 20.0);
            e.SetValue(Shape.FillProperty, Brushes.White);
            e.SetValue(Shape.StrokeProperty, stickerLine);
            e.SetValue(Shape.StrokeThicknessProperty, 2.2);
            FrameworkElementFactory vb = new FrameworkElementFactory(typeof(Viewbox));
            vb.AppendChild(e);
            return new Thumb { Template = new ControlTemplate(typeof(Thumb)) { VisualTree = vb }, Cursor = cursor, Visibility = Visibility.Collapsed, Focusable = false };
        }
        private static Thumb RotateHandle()
        {
            return RoundHandle("M22 4v6h-6 M19.49 15a9 9 0 1 1-2.12-9.36L22 10", Cursors.Hand);
        }
        private static Thumb RoundHandle(string icon, Cursor cursor)
        {
            // A 32×32 grid with a white disc and a stroked glyph, inset 9 units, sits inside a
            // Viewbox so the whole handle scales to the size set in UpdateStickerChrome.
            FrameworkElementFactory back = new FrameworkElementFactory(typeof(Ellipse));
            back.SetValue(Shape.FillProperty, Brushes.White);
            back.SetValue(Shape.StrokeProperty, UI.Brush("#D0D0CC"));
            back.SetValue(Shape.StrokeThicknessProperty, 1.0);
            FrameworkElementFactory glyph = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            glyph.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse(icon));
            glyph.SetValue(Shape.StrokeProperty, UI.Brush("#555555"));
            glyph.SetValue(Shape.StrokeThicknessProperty, 2.4);
            glyph.SetValue(Shape.StrokeStartLineCapProperty, PenLineCap.Round);
            glyph.SetValue(Shape.StrokeEndLineCapProperty, PenLineCap.Round);
            glyph.SetValue(Shape.StrokeLineJoinProperty, PenLineJoin.Round);
            glyph.SetValue(Shape.StretchProperty, Stretch.Uniform);
            glyph.SetValue(FrameworkElement.MarginProperty, new Thickness(9));
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));
            root.SetValue(FrameworkElement.WidthProperty, 32.0);
            root.SetValue(FrameworkElement.HeightProperty, 32.0);
            root.AppendChild(back);
            root.AppendChild(glyph);
            FrameworkElementFactory vb = new FrameworkElementFactory(typeof(Viewbox));
            vb.AppendChild(root);
            return new Thumb { Template = new ControlTemplate(typeof(Thumb)) { VisualTree = vb }, Cursor = cursor, Visibility = Visibility.Collapsed, Focusable = false };
        }

        // 손잡이 끌기: 잡을 때 상태를 적어 두고, 끄는 동안 move로 고치고, 놓으면 한 단계로 남긴다
        private void HookDrag(Thumb th, Func<double[]> snap, Action<double[]> put, Func<double[], Point, Point, double[]> move)
        {
            // p0 and s0 are kept per thumb. move always gets the state and pointer position from
            // drag start plus the current position. Positions are read relative to page rather
            // than from the thumb's own drag deltas, so they share the page coordinates of the
            // sticker state, whatever the zoom or rotation.
            Point p0 = new Point();
            double[] s0 = null;
            th.DragStarted += (o, e) => { p0 = Mouse.GetPosition(page); s0 = snap(); };
            th.DragDelta += (o, e) => { if (s0 != null) put(move(s0, p0, Mouse.GetPosition(page))); };
            // A whole drag becomes a single undo step; s0 is cleared so stray DragDelta events
            // after completion do nothing.
            th.DragCompleted += (o, e) => { double[] a = s0; s0 = null; PushChange(a, snap(), put); };
        }

        private void PushChange(double[] before, double[] after, Action<double[]> put)
        {
            // A null before means no drag began. Exact equality means nothing moved, so no empty
            // undo steps are added.
            if (before == null || before.SequenceEqual(after)) return;
            Push(() => put(before), () => put(after));
        }

        // ------------------------------------------------------------------ flip / options / colour target

        private void ApplyFlip(StickerItem st)
        {
            // The flip scales the art inside the rotated box, so it mirrors along the sticker's
            // own axes. The art's centre origin keeps it in place. With no flip the transform is
            // removed.
            st.Art.RenderTransform = st.FlipX || st.FlipY
                ? new ScaleTransform(st.FlipX ? -1 : 1, st.FlipY ? -1 : 1) : null;
        }

        private void FlipSelected(bool horizontal)
        {
            StickerItem st = selectedSticker;
            if (st == null) { SetStatus(L.T("뒤집을 장식을 먼저 눌러 고르세요.")); return; }
            // Toggling is its own inverse, so the same action serves as both undo and redo.
            Action a = () => { if (horizontal) st.FlipX = !st.FlipX; else st.FlipY = !st.FlipY; ApplyFlip(st); dirty = true; };
            a();
            Push(a, a);
        }

        // The options panel mirrors the selected sticker; the colour buttons recolour the SELECTED piece
        // of it — line stroke (like a pen stroke) or fill — while the ring says which one a pick hits.
        private void UpdateStickerOptions()
        {
            // has is true only for a selected sticker whose kind has a fill. It controls whether
            // the fill swatch is active and may be the target.
            StickerItem st = selectedSticker;
            bool has = st != null && Stickers.HasFill(st.Kind);
            // syncing is raised around the slider write and then restored to its earlier value
            // rather than cleared.
            bool save = syncing; syncing = true;
            // Opacity 0..1 is shown as a 0..100 slider; with nothing selected the slider shows 100
            // and is disabled.
            opacitySlider.Value = st != null ? Math.Round(st.Opacity * 100) : 100;
            syncing = save;
            opacitySlider.IsEnabled = st != null;
            if (!has) fillTarget = false;   // only stickers with a fill can be the fill target — switch back to the line
            Color line = st != null ? st.Color : colors[StickerTool];
            // The fill swatch shows the stored fill, or else the kind's default derived from the
            // line colour, and is transparent when the kind has no fill.
            Color fill = !has ? Colors.Transparent : st.Fill ?? Stickers.DefaultFill(st.Kind, st.Color);
            lineBox.BorderBrush = new SolidColorBrush(line);
            fillBox.Background = new SolidColorBrush(fill);
            // A nearly transparent swatch (alpha under 30) or a very light one (luma over 232)
            // gets a grey border so it stays visible on the panel.
            fillBox.BorderBrush = fill.A < 30 || Luma(fill) > 232 ? UI.Brush("#C4C4C0") : Brushes.Transparent;
            fillWrap.Opacity = has ? 1 : 0.35;
            // The accent ring marks which swatch a palette pick will recolour.
            lineWrap.BorderBrush = fillTarget ? Brushes.Transparent : UI.Accent;
            fillWrap.BorderBrush = fillTarget ? UI.Accent : Brushes.Transparent;
        }

        private void SetColorTarget(bool fill)
        {
            // The fill can become the target only for a selected sticker with a fill; otherwise a
            // status message explains why and the target stays unchanged.
            if (fill && (selectedSticker == null || !Stickers.HasFill(selectedSticker.Kind)))
            {
                SetStatus(selectedSticker == null
                    ? L.T("안쪽 색을 바꿀 장식을 먼저 눌러 고르세요.")
                    : L.T("이 장식은 안쪽 색이 없습니다. (말풍선·하트·별·동그라미만)"));
                return;
            }
            fillTarget = fill;
            UpdateStickerOptions();
            RefreshPalette();
        }

        // ------------------------------------------------------------------ undo / actions

        private void Push(Action undoAct, Action redoAct)
        {
            // Each entry pairs the undo action (Key) with the redo action (Value). Any new change
            // clears the redo list, so history never branches.
            undo.Add(new KeyValuePair<Action, Action>(undoAct, redoAct));
            redo.Clear();
            dirty = true;
            RefreshUndo();
        }

        private void Undo()
        {
            if (undo.Count == 0) return;
            DeselectText();  DeselectSticker();   // take the handles off the canvas first
            // The last entry is popped before it runs and then moved to the redo list; Redo
            // mirrors this in the other direction.
            KeyValuePair<Action, Action> op = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            op.Key();
            redo.Add(op);
            dirty = true;
            RefreshUndo();
        }

        private void Redo()
        {
            if (redo.Count == 0) return;
            DeselectText();  DeselectSticker();
            KeyValuePair<Action, Action> op = redo[redo.Count - 1];
            redo.RemoveAt(redo.Count - 1);
            op.Value();
            undo.Add(op);
            dirty = true;
            RefreshUndo();
        }

        private void RefreshUndo()
        {
            undoBtn.IsEnabled = undo.Count > 0;
            redoBtn.IsEnabled = redo.Count > 0;
        }

        private void ClearAll()
        {
            DeselectText();  DeselectSticker();
            // When there is nothing to clear, no undo step is recorded.
            if (strokes.Count == 0 && texts.Count == 0 && stickers.Count == 0) return;
            // Snapshot copies let remove and add replay exactly these items later, even after the
            // live collections have changed.
            List<StrokeItem> ss = strokes.ToList();
            List<TextItem> ts = texts.ToList();
            List<StickerItem> ks = stickers.ToList();
            Action remove = () =>
            {
                foreach (StrokeItem s in ss) RemoveStroke(s);
                foreach (TextItem t in ts) RemoveText(t);
                foreach (StickerItem k in ks) RemoveSticker(k);
            };
            Action add = () =>
            {
                foreach (StrokeItem s in ss) AddStroke(s, -1);
                foreach (TextItem t in ts) AddText(t);
                foreach (StickerItem k in ks) AddSticker(k);
            };
            remove();
            // Undoing the clear adds everything back; redoing removes it again.
            Push(add, remove);
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Ctrl+S saves even while a text box has focus; Ctrl+Z, Ctrl+Y and Delete are left to
            // the text box then.
            bool typing = Keyboard.FocusedElement is TextBox;   // Cut/Copy/Paste stay in the TextBox
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (ctrl && e.Key == Key.S) { SaveCopy(null); e.Handled = true; }
            else if (ctrl && e.Key == Key.Z && !typing) { Undo(); e.Handled = true; }
            else if (ctrl && e.Key == Key.Y && !typing) { Redo(); e.Handled = true; }
            else if (e.Key == Key.Escape)
            {
                // Escape steps back one level at a time: first the text selection, then the
                // sticker selection, then closing the window.
                if (this.selectedText != null) DeselectText();
                else if (this.selectedSticker != null) DeselectSticker();
                else if (this.embeddedIn == null) Close();   // a tab-hosted editor stays open on Esc
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && this.selectedText != null && !typing)
            {
                // When text and a sticker are both selected, Delete removes only the text.
                DeleteText(this.selectedText);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && this.selectedSticker != null && !typing)
            {
                DeleteSticker(this.selectedSticker);
                e.Handled = true;
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Choosing No closes without saving. Choosing Yes closes only if the save succeeds; a
            // failed save keeps the window open.
            if (closingConfirmed || !dirty) return;
            MessageBoxResult r = Msg.Show(Dlg, L.T("꾸민 내용을 저장할까요?"), L.T("꾸미기"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.None);
            if (r == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            if (r == MessageBoxResult.Yes && !SaveCopy(null)) e.Cancel = true;
        }

        // ------------------------------------------------------------------ sidecar (decor marks → file)

        private static string SidecarOf(string file)
        {
            using (MD5 md = MD5.Create())
            {
                // The path is lower-cased before hashing, so paths differing only in letter case
                // share one sidecar. The name is the 32 hex digits of the MD5 hash under the data
                // folder's decor directory.
                byte[] h = md.ComputeHash(Encoding.UTF8.GetBytes(file.ToLowerInvariant()));
                return Path.Combine(AppPaths.DataDir, "decor", string.Concat(h.Select(b => b.ToString("x2"))) + ".txt");
            }
        }

        /// <summary>Move a file's saved decor marks after a rename or move. Best effort.</summary>
        public static void MoveSidecar(string from, string to)
        {
            try
            {
                string s1 = SidecarOf(from), s2 = SidecarOf(to);
                // An existing sidecar at the destination is never overwritten, and any error is
                // ignored.
                if (File.Exists(s1) && !File.Exists(s2)) File.Move(s1, s2);
            }
            catch { }
        }

        /// <summary>The path a decor save writes to by default, without writing anything.</summary>
        public string OutputPath
        {
            get
            {
                // The JPEG family of extensions produces a .jpg copy and everything else a .png.
                // For example, photo.JPEG becomes photo + Suffix + .jpg in the same folder.
                string e = Path.GetExtension(path).ToLowerInvariant();
                bool jpg = e == ".jpg" || e == ".jpeg" || e == ".jpe" || e == ".jfif";
                return Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + Suffix + (jpg ? ".jpg" : ".png"));
            }
        }

        // Re-decodes the photo at full size and draws the frame, stickers, strokes and texts over it for the output.
        private BitmapSource RenderFull()
        {
            // The photo is decoded again from disk, then layered in order: frame underlay, photo
            // at (fx, fy, W, H), frame overlay, and then the marks clipped to the page.
            BitmapSource src = ImageLoader.Load(path, 0, Settings.Current.AutoRotate, false);
            Rect r = new Rect(0, 0, PW, PH);
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                if (skinUnderDrawing != null) dc.DrawDrawing(skinUnderDrawing);
                dc.DrawImage(src, new Rect(fx, fy, W, H));
                if (skinOverDrawing != null) dc.DrawDrawing(skinOverDrawing);

                dc.PushClip(new RectangleGeometry(r));
                if (stickers.Count > 0)
                {
                    // Absolute Viewbox and Viewport set to the same page rectangle map the layer
                    // 1:1, so a sticker at canvas (100,50) lands at pixel (100,50).
                    VisualBrush vb = new VisualBrush(stickerLayer)
                    {
                        ViewboxUnits = BrushMappingMode.Absolute, Viewbox = r,
                        ViewportUnits = BrushMappingMode.Absolute, Viewport = r,
                        Stretch = Stretch.Fill
                    };
                    dc.DrawRectangle(vb, null, r);
                }
                // Strokes are drawn between the sticker layer and the text layer, in list order.
                foreach (StrokeItem s in strokes) DrawStroke(dc, s);
                if (texts.Count > 0)
                {
                    VisualBrush vb = new VisualBrush(textLayer)
                    {
                        ViewboxUnits = BrushMappingMode.Absolute, Viewbox = r,
                        ViewportUnits = BrushMappingMode.Absolute, Viewport = r,
                        Stretch = Stretch.Fill
                    };
                    dc.DrawRectangle(vb, null, r);   // captions + stamps over the drawing, same as on screen
                }
                dc.Pop();
            }
            // At 96 DPI one page unit is one pixel, so the output is exactly PW×PH pixels.
            RenderTargetBitmap bmp = new RenderTargetBitmap(PW, PH, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            bmp.Freeze();
            return bmp;
        }

        public bool SaveCopy(string target)
        {
            // UpdateLayout applies the collapsed handles before RenderFull captures the layers
            // through visual brushes.
            DeselectText(); DeselectSticker();  // the export must not carry the selection handles
            UpdateLayout();
            Cursor oldCursor = Cursor;
            Cursor = Cursors.Wait;
            try
            {
                string saveTo = target ?? OutputPath;

                // JPEG copies keep the source's camera/GPS data; the orientation tag is reset.
                BitmapSource img = RenderFull();
                // JPEG handling and metadata copying happen only when the target's extension is
                // .jpg.
                bool jpgOut = Path.GetExtension(saveTo).ToLowerInvariant() == ".jpg";
                BitmapMetadata meta = null;
                if (jpgOut)
                {
                    try
                    {
                        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            BitmapMetadata m = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                                .Frames[0].Metadata as BitmapMetadata;
                            // Metadata is copied only when the source is itself a JPEG; any
                            // failure while reading it just saves without metadata.
                            if (m != null && m.Format == "jpg")
                            {
                                meta = m.Clone();
                                // Both query paths are checked because the orientation tag can
                                // appear under either layout.
                                foreach (string q in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
                                    if (meta.ContainsQuery(q)) meta.SetQuery(q, (ushort)1);  // orientation already applied to the pixels
                                try { if (meta.ContainsQuery("/app1/thumb")) meta.RemoveQuery("/app1/thumb"); } catch { }  // stale source preview
                            }
                        }
                    }
                    catch { meta = null; }
                }
                // Encoders write the target in place — interrupted = truncated file. Write aside, then swap.
                string tmp = saveTo + ".saving.tmp";
                try
                {
                    // The JPEG copy is converted to Bgr24, which has no alpha channel.
                    BitmapSource outImg = jpgOut ? new FormatConvertedBitmap(img, PixelFormats.Bgr24, null, 0) : img;
                    try
                    {
                        // If encoding with the copied metadata throws, the frame is encoded again
                        // without metadata so the save can still succeed.
                        Encode(jpgOut, BitmapFrame.Create(outImg, null, meta, null), tmp);
                    }
                    catch { Encode(jpgOut, BitmapFrame.Create(outImg), tmp); }
                    // File.Move does not overwrite, so an existing file at the target is deleted
                    // first.
                    if (File.Exists(saveTo)) File.Delete(saveTo);
                    File.Move(tmp, saveTo);
                }
                finally
                {
                    // A temporary file left behind by a failed encode or move is removed; errors
                    // during that cleanup are ignored.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }

                // If writing the sidecar throws, the image is already in place, but the method
                // reports failure and dirty stays set.
                WriteSidecar();   // the marks reload when the photo is reopened
                dirty = false;
                Saved = true;  // so the viewer rescans and shows the new copy
                SetStatus(L.T("저장했습니다:") + " " + Path.GetFileName(saveTo));
                return true;
            }
            catch (Exception ex)
            {
                UI.Log(ex);
                Msg.Show(Dlg, L.T("저장하지 못했습니다.") + "\n" + ex.Message, L.T("꾸미기"), MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None);
                return false;
            }
            finally { Cursor = oldCursor; }
        }

        // Album menu for the save button: saves the copy into a chosen or a new album.
        private void ShowAlbumMenu(FrameworkElement anchor)
        {
            // One entry per album, a separator only when albums exist, then an entry that creates
            // an album. AlbumsChanged is set once creation succeeds, even if the save that follows
            // fails.
            ContextMenu m = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
            foreach (Album a in Albums.All)
            {
                MenuItem it = new MenuItem { Header = a.Name };
                it.Click += (o, e) => SaveToAlbum(a);
                m.Items.Add(it);
            }
            if (Albums.All.Count > 0) m.Items.Add(new Separator());
            MenuItem n = new MenuItem { Header = L.T("새 앨범 만들기...") };
            n.Click += (o, e) =>
            {
                Album a = Albums.CreateNew(Dlg);
                if (a == null) return;   // title cancelled
                AlbumsChanged = true;
                SaveToAlbum(a);
            };
            m.Items.Add(n);
            m.IsOpen = true;
        }

        /// <summary>True when this session created an album — the viewer re-reads afterwards.</summary>
        public bool AlbumsChanged { get; private set; }

        private void SaveToAlbum(Album a)
        {
            try
            {
                Directory.CreateDirectory(a.Folder);
                // The album copy uses the same file name as the default output, placed in the
                // album folder.
                string dest = Path.Combine(a.Folder, Path.GetFileName(OutputPath));
                // When the destination is the default output path itself, no prompt appears and
                // the previous copy is replaced.
                if (File.Exists(dest) && !string.Equals(dest, OutputPath, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBoxResult ow = Msg.Show(Dlg, L.F("'{0}' 앨범에 같은 이름의 사진이 있습니다.\n{1}\n\n덮어쓸까요? '아니요'를 누르면 다른 이름으로 저장합니다.", a.Name, Path.GetFileName(dest)),
                        L.T("꾸미기"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.None);
                    if (ow == MessageBoxResult.Cancel) return;
                    if (ow == MessageBoxResult.No)
                    {
                        string b = Path.GetFileNameWithoutExtension(dest), x = Path.GetExtension(dest);
                        // No picks the first free numbered name: name (2).jpg, then name (3).jpg,
                        // and so on.
                        for (int i = 2; File.Exists(dest); i++) dest = Path.Combine(a.Folder, b + " (" + i + ")" + x);
                    }
                }
                if (SaveCopy(dest))
                    SetStatus(L.F("'{0}' 앨범에 저장했습니다: {1}", a.Name, Path.GetFileName(dest)));
            }
            catch (Exception ex)
            {
                UI.Log(ex);
                Msg.Show(Dlg, L.T("저장하지 못했습니다.") + "\n" + ex.Message, L.T("꾸미기"), MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None);
            }
        }

        private static void Encode(bool jpg, BitmapFrame frame, string file)
        {
            // JPEG is written at quality 95; FileMode.Create truncates any earlier contents of the
            // file.
            BitmapEncoder enc = jpg ? (BitmapEncoder)new JpegBitmapEncoder { QualityLevel = 95 } : new PngBitmapEncoder();
            enc.Frames.Add(frame);
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                enc.Save(fs);
            }
        }

        // Format: header line, raster size line, optional "frame" line, then one K (sticker) / S (stroke drawing) / T (text) record per item.
        private static string N(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// N writes at most three decimals with a dot in every locale (12.34567 → "12.346", 3.0 →
        /// "3"), and D reads them back. D throws on malformed text, which LoadSidecar catches.
        /// </summary>
        private static double D(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Null becomes an empty string. Base64 keeps spaces in names and text from splitting the
        /// space-separated fields.
        /// </summary>
        private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
        private static string UnB64(string s) { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }

        private void WriteSidecar()
        {
            string file = SidecarOf(path);
            // With no marks and no frame, the sidecar is deleted so a reopened photo starts clean.
            if (strokes.Count == 0 && texts.Count == 0 && stickers.Count == 0 && skin == null)
            {
                try { if (File.Exists(file)) File.Delete(file); }   // cleared everything -> mark gone too
                catch { }
                return;
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("brickview-decor 1");
            // The raster size is recorded so LoadSidecar can rescale coordinates if the photo
            // later decodes at another size.
            sb.AppendLine("size " + W + " " + H);
            // A built-in frame is written as 1; any other is written as s: plus its Base64 id.
            if (skin != null) sb.AppendLine("frame " + (skin.BuiltIn ? "1" : "s:" + B64(skin.Id)));
            foreach (StickerItem st in stickers)
                sb.AppendLine("K " + st.Kind + " " + N(st.Cx) + " " + N(st.Cy) + " " + N(st.W) + " " + N(st.H) + " " + N(st.Angle)
                              + " " + st.Color + " " + ((st.FlipX ? 1 : 0) + (st.FlipY ? 2 : 0)) + " " + (st.Fill.HasValue ? st.Fill.Value.ToString() : "-")
                              + " " + N(st.Opacity));  // flip flags, fill ("-" = the kind default), then opacity 0..1
            foreach (StrokeItem st in strokes)
            {
                // Stroke fields: tool number, colour, width, then x and y for every point.
                sb.Append("S ").Append(st.Tool).Append(' ').Append(st.Color).Append(' ').Append(N(st.Width));
                foreach (Point p in st.Pts) sb.Append(' ').Append(N(p.X)).Append(' ').Append(N(p.Y));
                sb.AppendLine();
            }
            foreach (TextItem t in texts)
            {
                // Texts that are empty or only whitespace are left out of the file.
                if (string.IsNullOrWhiteSpace(t.Edit.Text)) continue;
                // Text fields: left, top, box width, font size, colour, bold flag, Base64 font
                // family, Base64 text, angle. Foreground must be a SolidColorBrush here or the
                // cast throws.
                sb.Append("T ").Append(N(Canvas.GetLeft(t.Box))).Append(' ').Append(N(Canvas.GetTop(t.Box)))
                  .Append(' ').Append(N(t.Box.Width)).Append(' ').Append(N(t.Edit.FontSize))
                  .Append(' ').Append(((SolidColorBrush)t.Edit.Foreground).Color)
                  .Append(' ').Append(t.Edit.FontWeight == FontWeights.Bold ? 1 : 0)
                  .Append(' ').Append(B64(t.Edit.FontFamily.Source))
                  .Append(' ').Append(B64(t.Edit.Text))
                  .Append(' ').Append(N(t.Angle));
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
        }

        private void LoadSidecar()
        {
            string file = SidecarOf(path);
            if (!File.Exists(file)) return;
            try
            {
                // Any exception stops reading, and items added before it stay loaded. finally
                // clears syncing and dirty so loaded marks do not count as unsaved changes.
                syncing = true;
                // k and kv rescale from the recorded size to the current one; without a size line
                // they stay 1. Saved 4000×3000 and now 2000×1500 gives 0.5, so a centre x of 1000
                // becomes 500. Stroke widths and font sizes use k only.
                double k = 1, kv = 1;
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    string[] f = line.Split(' ');
                    if (f[0] == "size" && f.Length >= 3) { k = W / D(f[1]); kv = H / D(f[2]); continue; }
                    // An s: value is looked up by its decoded id; any other value selects the
                    // Polaroid frame.
                    if (f[0] == "frame") { SetSkin(f.Length > 1 && f[1].StartsWith("s:") ? Skins.Find(UnB64(f[1].Substring(2))) : Skins.Polaroid, false); continue; }
                    // Records with unknown kinds or fewer than 8 fields are skipped. The renamed
                    // kind is mapped before the lookup so older files still load.
                    if (f[0] == "K" && f.Length >= 8 && Stickers.Find(f[1] == "bubble_comic_thin" ? "bubble_comic" : f[1]) != null)
                    {
                        if (f[1] == "bubble_comic_thin") f[1] = "bubble_comic";   // the old variant is gone — same figure, one weight now
                        StickerItem st = NewSticker(f[1], D(f[2]) * k, D(f[3]) * kv, D(f[4]) * k, D(f[5]) * kv, D(f[6]), C(f[7]));
                        int flag;
                        // Flip, fill and opacity are optional trailing fields, so shorter records
                        // still load.
                        if (f.Length > 8 && int.TryParse(f[8], out flag)) { st.FlipX = (flag & 1) != 0; st.FlipY = (flag & 2) != 0; }
                        if (f.Length > 9 && f[9] != "-") st.Fill = st.Art.Fill = C(f[9]);   // "-" keeps the kind default
                        if (f.Length > 10)   // opacity alone — the line and fill keep their own alphas
                        {
                            // Opacity is clamped to 0.1..1.
                            st.Opacity = Math.Max(0.1, Math.Min(1, D(f[10]))); st.Art.Opacity = st.Opacity;
                        }
                        ApplyFlip(st);
                        AddSticker(st);
                        continue;
                    }
                    if (f[0] == "S" && f.Length >= 6)
                    {
                        var s = new StrokeItem { Tool = int.Parse(f[1]), Color = C(f[2]), Width = D(f[3]) * k, Pts = new List<Point>() };
                        // Coordinates are read in x,y pairs from field 4 on; a trailing unpaired
                        // value is ignored.
                        for (int i = 4; i + 1 < f.Length; i += 2) s.Pts.Add(new Point(D(f[i]) * k, D(f[i + 1]) * kv));
                        if (s.Pts.Count == 0) continue;
                        s.Geo = BuildGeometry(s.Pts, true);
                        Paint(s);
                        AddStroke(s, -1);
                    }
                    else if (f[0] == "T" && f.Length >= 9)
                    {
                        // Field order follows WriteSidecar: f[7] is the Base64 font family and
                        // f[8] the Base64 text, both decoded here.
                        TextItem it = NewText(D(f[1]) * k, D(f[2]) * kv, D(f[3]) * k, UnB64(f[8]), new FontFamily(UnB64(f[7])),
                                              D(f[4]) * k, C(f[5]), f[6] == "1");
                        if (f.Length > 9) { it.Angle = D(f[9]); ApplyTextAngle(it); }
                        AddText(it);
                    }
                }
            }
            catch (Exception ex) { UI.Log(ex); }
            finally { syncing = false; dirty = false; }
        }
    }
}
