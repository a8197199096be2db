/*
 * Builds the decoration window's option strips, drop-down popup menus, colour palette, tool
 * cursors and view-scaling helpers. Pull buttons open popups through ShowMenu, which keeps at most
 * one popup open and closes it when the host window loses focus, moves or resizes. Palette clicks
 * go through PickColor, which writes the colour to the active tool or the selected text or sticker
 * and then calls RefreshPalette to redraw the swatch rings. The shared syncing flag lets code set
 * control values without their change handlers writing back into the selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WF = System.Windows.Forms;

namespace ImageViewer
{
    internal sealed partial class DecorateWindow : Window
    {
        /// <summary>
        /// Makes one pill-style radio button for the line options, with a fixed 24-pixel height and
        /// a 3-pixel gap on the right; a null tip leaves ToolTip unset.
        /// </summary>
        private static RadioButton LinePill(UIElement content, string tip)
        {
            var b = new RadioButton
                { Content = content, Style = Look.Pill, Height = 24, MinWidth = 40,
                  Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 3, 0),
                  VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand };
            if (tip != null) b.ToolTip = tip;
            return b;
        }
        /// <summary>
        /// Draws a 36×14 preview line: kind 1 uses zero-length dashes with round caps so each dash
        /// renders as a dot, kind 2 uses short dashes, and any other kind stays solid.
        /// </summary>
        private static UIElement LineSample(int kind)
        {
            var ln = new Line { X1 = 3, Y1 = 7, X2 = 33, Y2 = 7, StrokeThickness = 2.6,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeDashCap = PenLineCap.Round };
            if (kind == 1) ln.StrokeDashArray = new DoubleCollection { 0, 2.2 };
            if (kind == 2) ln.StrokeDashArray = new DoubleCollection { 1.6, 2.6 };
            // The stroke is bound to the Foreground of the nearest enclosing ToggleButton, which
            // includes the RadioButton from LinePill, so the sample recolours with the pill's
            // checked and hover styling.
            ln.SetBinding(Shape.StrokeProperty, new Binding("Foreground")
            { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ToggleButton), 1) });
            return new Canvas { Width = 36, Height = 14, Children = { ln } };
        }
        /// <summary>
        /// Pushes lineKind and lineFree into the pill checks and shows or hides the dependent
        /// option groups; it does nothing until the pills exist.
        /// </summary>
        private void SyncLineOptions()
        {
            if (lineKindPills.Count == 0) return;
            // The previous syncing value is saved and restored rather than cleared, so a call made
            // inside another sync does not end that sync early.
            bool wasSyncing = syncing; syncing = true;
            for (int i = 0; i < lineKindPills.Count; i++) lineKindPills[i].IsChecked = (i == lineKind);
            // The draw-mode pill at index 1 is checked exactly when lineFree is true, and every
            // other pill when it is false.
            for (int i = 0; i < lineDrawPills.Count; i++) lineDrawPills[i].IsChecked = (i == 1) == lineFree;
            syncing = wasSyncing;
            lineDrawGroup.Visibility = lineKind == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Smoothing stays hidden for the line tool unless a non-zero kind is drawn freehand;
            // other tools always show it.
            smoothGroup.Visibility = tool == LineTool && (lineKind == 0 || !lineFree) ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// The arrow is docked right and added first, so the content added last fills the remaining
        /// width of the DockPanel.
        /// </summary>
        private static Border PullButton(UIElement content, double minWidth)
        {
            var dock = new DockPanel();
            Viewbox arrow = Ico.Small("M6 9l6 6 6-6", 12, new Thickness(8, 1, 0, 0), UI.Sub);
            DockPanel.SetDock(arrow, Dock.Right);
            dock.Children.Add(arrow);
            dock.Children.Add(content);
            Border b = new Border { Child = dock, MinWidth = minWidth, Height = 26,
                Padding = new Thickness(11, 0, 8, 0), Margin = new Thickness(0, 0, 6, 0),
                CornerRadius = new CornerRadius(7), Background = UI.Card, BorderBrush = UI.Brush("#CFCFCB"),
                BorderThickness = new Thickness(1), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            b.MouseEnter += (s, _) => b.Background = UI.Hover;
            b.MouseLeave += (s, _) => b.Background = UI.Card;
            return b;
        }
        /// <summary>
        /// Clicking the anchor of the menu that is already open only closes it; any other click
        /// closes the current popup and opens a new one built on demand by build.
        /// </summary>
        private void ShowMenu(FrameworkElement anchor, Func<FrameworkElement> build)
        {
            bool toggle = openMenu != null && ReferenceEquals(openAnchor, anchor);
            CloseMenu();
            if (toggle) return;
            // StaysOpen is true, so the popup does not close on outside clicks; closing depends on
            // CloseMenu being called by item handlers or by the window hooks below.
            openMenu = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom,
                VerticalOffset = 4, StaysOpen = true, AllowsTransparency = true, Child = build() };
            openAnchor = anchor;
            var win = Window.GetWindow(anchor);
            // menuWindow makes the Deactivated, LocationChanged and SizeChanged hooks attach only
            // once, and this window's Closed event detaches them again.
            if (win != null && menuWindow == null)
            {
                menuWindow = win;
                EventHandler closer = (s, _) => CloseMenu();
                SizeChangedEventHandler sizer = (s, _) => CloseMenu();
                win.Deactivated += closer; win.LocationChanged += closer; win.SizeChanged += sizer;
                Closed += (s, _) =>
                {
                    CloseMenu();
                    win.Deactivated -= closer; win.LocationChanged -= closer; win.SizeChanged -= sizer;
                };
            }
            openMenu.IsOpen = true;
        }
        /// <summary>
        /// Safe to call repeatedly: with no open popup it returns at once, and it clears openAnchor
        /// so the next ShowMenu on the same anchor opens rather than toggles.
        /// </summary>
        private void CloseMenu()
        {
            if (openMenu == null) return;
            openMenu.IsOpen = false;
            openMenu = null; openAnchor = null;
        }
        /// <summary>
        /// Wraps menu content in a white rounded card whose scroll area caps at 420 pixels high;
        /// the right and bottom margin leave room inside the transparent popup for the drop shadow.
        /// </summary>
        private static Border MenuFrame(UIElement content)
        {
            var scroll = new ScrollViewer { Content = content, MaxHeight = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
            return new Border
            {
                Child = scroll, Background = Brushes.White,
                BorderBrush = UI.Brush("#CFCFCB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 10, 10),
                Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.18 }
            };
        }
        /// <summary>
        /// A height of zero or less leaves the cell auto-sized; a chosen cell rests on a pale green
        /// tint, and MouseLeave restores that resting brush rather than transparent.
        /// </summary>
        private static Border MenuCell(UIElement child, double width, double height, string tip, bool chosen)
        {
            Brush rest = chosen ? UI.Brush("#DFF1EB") : Brushes.Transparent;
            Border cell = new Border { Width = width, Padding = new Thickness(7, 6, 7, 6), Margin = new Thickness(2),
                CornerRadius = new CornerRadius(7), Background = rest, Cursor = Cursors.Hand,
                ToolTip = tip, Child = child };
            if (height > 0) cell.Height = height;
            cell.MouseEnter += (s, _) => cell.Background = UI.Hover;
            cell.MouseLeave += (s, _) => cell.Background = rest;
            return cell;
        }
        /// <summary>
        /// Rebuilds the sticker option strip from scratch each call. When the palette is docked
        /// there are no group pull buttons and no leading separator.
        /// </summary>
        private void BuildStickerMenus()
        {
            stickerOptions.Children.Clear();
            foreach (string group in paletteDocked ? new List<string>() : Stickers.Groups)
            {
                var icon = new TextBlock { Text = Stickers.GroupLabel(group), VerticalAlignment = VerticalAlignment.Center };
                Border drop = PullButton(icon, 0);
                drop.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    // Sticker definitions are reloaded before each menu opens, so the popup lists
                    // the current set.
                    Stickers.Reload();
                    ShowMenu(drop, () => BuildStickerMenu(group));
                };
                stickerOptions.Children.Add(drop);
            }
            // Wraps a colour box with a caption. The box is first removed from any previous panel,
            // because a WPF element can have only one parent and this method can run more than
            // once.
            Func<Border, string, string, Border> outlined = (box, text, tip) =>
            {
                var s = new StackPanel { Orientation = Orientation.Horizontal };
                if (box.Parent is Panel oldParent) oldParent.Children.Remove(box);
                s.Children.Add(box);
                s.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = UI.Ink, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 2, 1) });
                return new Border { Child = s, Padding = new Thickness(5, 3, 6, 3), Margin = new Thickness(0, 0, 2, 0),
                    CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1.6), BorderBrush = Brushes.Transparent,
                    Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = tip, VerticalAlignment = VerticalAlignment.Center };
            };
            lineWrap = outlined(lineBox, L.T("테두리"), L.T("테두리 색"));
            fillWrap = outlined(fillBox, L.T("안쪽"), L.T("안쪽 색"));
            lineWrap.MouseLeftButtonDown += (s, e) => { e.Handled = true; SetColorTarget(false); };
            fillWrap.MouseLeftButtonDown += (s, e) => { e.Handled = true; SetColorTarget(true); };
            // Right-clicking the fill box clears the selected sticker's fill; it does nothing when
            // no sticker is selected or it has no fill.
            fillWrap.MouseRightButtonDown += (s, e) =>
            {
                e.Handled = true;
                StickerItem st = selectedSticker;
                if (st == null || !st.Fill.HasValue) return;
                st.Art.Fill = st.Fill = null;
                st.Art.InvalidateVisual();
                dirty = true;
                UpdateStickerOptions();
                RefreshPalette();
            };
            if (!paletteDocked)
                stickerOptions.Children.Add(new Border { Width = 1, Background = UI.Line, Margin = new Thickness(8, 5, 8, 5) });
            stickerOptions.Children.Add(lineWrap);
            stickerOptions.Children.Add(fillWrap);
            stickerOptions.Children.Add(new Border { Width = 1, Background = UI.Line, Margin = new Thickness(8, 5, 8, 5) });
            Func<string, string, string, Action, FlatButton> textButton = (icon, text, tip, click) =>
            {
                var b = new FlatButton(icon, text, 15, false, true) { Padding = new Thickness(7, 3, 8, 3), ToolTip = tip, VerticalAlignment = VerticalAlignment.Center };
                if (b.Label != null) { b.Label.FontSize = 12; b.Label.Margin = new Thickness(5, 0, 0, 1); }
                b.Click += click;
                return b;
            };
            stickerOptions.Children.Add(textButton("M12 2v20 M8 6H5a1 1 0 0 0-1 1v10a1 1 0 0 0 1 1h3 M16 6h3a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1h-3", L.T("좌우 반전"), null, () => FlipSelected(true)));
            stickerOptions.Children.Add(textButton("M2 12h20 M6 8V5a1 1 0 0 1 1-1h10a1 1 0 0 1 1 1v3 M6 16v3a1 1 0 0 0 1 1h10a1 1 0 0 0 1-1v-3", L.T("상하 반전"), null, () => FlipSelected(false)));
            stickerOptions.Children.Add(new Border { Width = 1, Background = UI.Line, Margin = new Thickness(8, 5, 10, 5) });
            stickerOptions.Children.Add(Label(L.T("불투명도")));
            stickerOptions.Children.Add(opacitySlider);
            stickerOptions.Children.Add(opacityText);
            // opacityHooked keeps repeated rebuilds from adding a second ValueChanged handler to
            // the shared slider.
            if (!opacityHooked)
            {
                opacityHooked = true;
                opacitySlider.ToolTip = L.T("고른 장식의 불투명도 — 낮출수록 뒤의 사진이 비쳐 보입니다");
                opacitySlider.ValueChanged += (s, e) =>
                {
                    // The percentage label always follows the slider, but the sticker is changed
                    // only when no sync is running and a sticker is selected. For example, 37.6
                    // rounds to 38, shows 38%, and sets Opacity to 0.38.
                    int p = (int)Math.Round(opacitySlider.Value);
                    opacityText.Text = p + "%";
                    if (syncing || selectedSticker == null) return;
                    selectedSticker.Opacity = p / 100.0;
                    selectedSticker.Art.Opacity = selectedSticker.Opacity;
                    dirty = true;
                };
            }
            stickerOptions.Children.Add(textButton("M3 6h18 M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6 M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2 M10 11v6 M14 11v6", L.T("지우기"), L.T("선택 장식 삭제"),
                () => { if (selectedSticker != null) DeleteSticker(selectedSticker); else SetStatus(L.T("지울 장식을 먼저 눌러 고르세요.")); }));
            UpdateStickerOptions();
        }
        /// <summary>
        /// Lays out every sticker of the group as 74×52 cells in a 312-wide wrap, about four per
        /// row, and uses the placeholder text when the group is empty.
        /// </summary>
        private FrameworkElement BuildStickerMenu(string group)
        {
            var wrap = new WrapPanel { Width = 312 };
            foreach (StickerDef d in Stickers.All.Where(d => d.Group == group))
            {
                string kind = d.Id;
                // The preview uses the sticker's own colour or falls back to #444444 and is not
                // hit-testable, so clicks reach the cell.
                var art = new StickerArt { Kind = kind, Color = Stickers.OwnColor(kind) ?? C("#444444"), Width = d.W, Height = d.H, IsHitTestVisible = false };
                Border card = MenuCell(new Viewbox { Child = art, Stretch = Stretch.Uniform }, 74, 52, d.Name, false);
                card.MouseLeftButtonDown += (s, e) => { e.Handled = true; PlaceNewSticker(kind); };
                wrap.Children.Add(card);
            }
            if (wrap.Children.Count == 0) wrap.Children.Add(new TextBlock { Text = L.T("아직 없습니다."), Foreground = UI.Sub, Margin = new Thickness(8) });
            return MenuFrame(wrap);
        }
        /// <summary>
        /// Reloads skins and offers a leading null entry that chooses no skin, then one 100-wide
        /// card per skin. The card equal to the current skin is drawn as chosen.
        /// </summary>
        private FrameworkElement BuildSkinMenu()
        {
            Skins.Reload();
            var wrap = new WrapPanel { Width = 416 };
            Action<Skin, string> add = (s, title) =>
            {
                var img = new Image { Width = 84, Height = 62, Stretch = Stretch.Uniform, Source = s != null ? s.Preview() : null };
                var iconBox = new Grid { Width = 84, Height = 62, Background = UI.Brush("#ECECE8") };
                // The null entry has no preview image, so a grey block stands in under the empty
                // Image.
                if (s == null) iconBox.Children.Add(new Border { Width = 70, Height = 52, Background = UI.Brush("#B9C4CC") });
                iconBox.Children.Add(img);
                Border card = MenuCell(new StackPanel { Children = { iconBox,
                    new TextBlock { Text = title, FontSize = 11, Foreground = UI.Ink, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) } } },
                    100, 0, title, s == skin);
                card.MouseLeftButtonDown += (sender, e) =>
                {
                    e.Handled = true;
                    ChooseSkin(s);
                    // After choosing, the open popup's content is rebuilt in place, so the chosen
                    // highlight moves while the menu stays open.
                    if (openMenu != null) openMenu.Child = BuildSkinMenu();
                };
                wrap.Children.Add(card);
            };
            add(null, L.T("없음"));
            foreach (Skin s in Skins.All) add(s, s.Title);
            return MenuFrame(wrap);
        }
        /// <summary>
        /// Registers a round swatch in swatches for RefreshPalette to restyle. A null colour leaves
        /// Tag null, which marks the custom-colour swatch.
        /// </summary>
        private Border Swatch(Color? color)
        {
            Border b = new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                Margin = new Thickness(1), BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent, Background = Brushes.Transparent,
                Cursor = Cursors.Hand, Tag = color.HasValue ? (object)color.Value : null,
                Child = new Border { CornerRadius = new CornerRadius(9) }
            };
            swatches.Add(b);
            return b;
        }
        /// <summary>
        /// The named tools are tested before the tool &lt;= Highlighter range, so they keep their
        /// own cursor even if their index falls in that range. Dropper uses cursor slot 3 and
        /// Bucket slot 4.
        /// </summary>
        private void SetCursor()
        {
            viewport.Cursor =
                tool == Eraser || tool == LineTool ? Cursors.Cross :
                tool == Dropper ? ToolCursor(3) : tool == Bucket ? ToolCursor(4) :
                tool <= Highlighter ? ToolCursor(tool) :
                tool == TextTool ? Cursors.IBeam : Cursors.Arrow;
        }
        /// <summary>
        /// Builds a cursor once per slot and caches it in the static toolCursors array. The image
        /// is packed as a 32×32, 32-bit .cur file in memory with the hotspot at the icon's tip.
        /// </summary>
        private static Cursor ToolCursor(int i)
        {
            if (toolCursors[i] != null) return toolCursors[i];
            try
            {
                var f = new FormatConvertedBitmap(CursorBitmap(i), PixelFormats.Bgra32, null, 0);
                var px = new byte[32 * 32 * 4];
                f.CopyPixels(px, 128, 0);
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                // The ICONDIR header holds reserved 0, type 2 for a cursor, and one image. The
                // directory entry then gives 32×32 size, the hotspot, a data size of 40 + 4096 +
                // 128 = 4264 bytes, and an offset of 22, which is 6 header bytes plus 16 entry
                // bytes.
                w.Write((short)0); w.Write((short)2); w.Write((short)1);
                w.Write((byte)32); w.Write((byte)32); w.Write((byte)0); w.Write((byte)0);
                // The hotspot goes through the same scale and offset that CursorBitmap applies to
                // the drawing, so it lands on the drawn tip.
                w.Write((short)Math.Round(cursorTips[i].X * CursorScale + CursorOffset)); w.Write((short)Math.Round(cursorTips[i].Y * CursorScale + CursorOffset));
                w.Write(40 + 32 * 32 * 4 + 128); w.Write(22);
                // The BITMAPINFOHEADER gives height 64 because cursor bitmaps count the colour
                // rows and AND-mask rows together. The image size is 4096 colour bytes plus a
                // 128-byte mask, which is 32 rows of 4 bytes.
                w.Write(40); w.Write(32); w.Write(64); w.Write((short)1); w.Write((short)32);
                w.Write(0); w.Write(128 * 32 + 128); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                // Rows are written bottom-up as DIBs require; the all-zero AND mask leaves
                // transparency to the alpha channel.
                for (int row = 31; row >= 0; row--) w.Write(px, row * 32 * 4, 32 * 4);
                w.Write(new byte[128]);
                w.Flush();
                ms.Position = 0;
                toolCursors[i] = new Cursor(ms, true);
            }
            catch (Exception e)
            {
                UI.Log(e);
                // On failure the fallback cursor is cached too, so the build is not retried on
                // every tool change.
                toolCursors[i] = i == 3 ? Cursors.Cross : Cursors.Pen;
            }
            return toolCursors[i];
        }
        /// <summary>
        /// Renders the slot's path twice: a 4.6-wide white fill and stroke forms a halo, then a
        /// 1.8-wide dark outline is drawn on top. The result is a frozen 32×32 bitmap at 96 dpi.
        /// </summary>
        private static BitmapSource CursorBitmap(int i)
        {
            Geometry g = Geometry.Parse(cursorIcons[i]);
            Func<Brush, double, Pen> mk = (b, th) => new Pen(b, th)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.PushTransform(new MatrixTransform(CursorScale, 0, 0, CursorScale, CursorOffset, CursorOffset));
                dc.DrawGeometry(Brushes.White, mk(Brushes.White, 4.6), g);
                dc.DrawGeometry(null, mk(UI.Ink, 1.8), g);
                dc.Pop();
            }
            var rtb = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }
        /// <summary>
        /// Marks the swatch matching the current colour. That colour is the tool's own, or
        /// backTool's for tools without one, or the selected sticker's fill or default fill when
        /// the fill is targeted.
        /// </summary>
        private void RefreshPalette()
        {
            Color cur = colors[HasColor(tool) ? tool : backTool];
            if (tool == StickerTool && fillTarget && selectedSticker != null)
                cur = selectedSticker.Fill ?? Stickers.DefaultFill(selectedSticker.Kind, selectedSticker.Color);
            // With the eraser active no swatch is ringed.
            bool live = tool != Eraser;
            currentBox.Background = new SolidColorBrush(cur);
            foreach (Border b in swatches)
            {
                Border core = (Border)b.Child;
                if (b.Tag == null)
                {
                    // The custom swatch is ringed whenever the current colour matches none of the
                    // palette entries.
                    bool chosen = live && !Palette.Any(h => C(h) == cur);
                    b.BorderBrush = chosen ? UI.Brush("#8E8E8A") : Brushes.Transparent;
                    continue;
                }
                Color c = (Color)b.Tag;
                bool selected = live && c == cur;
                var solid = new SolidColorBrush(c);
                // Near-white swatches get a thin grey edge and a grey selection ring so they stay
                // visible on white. For example, #F0F0F0 has luma 240 and counts as pale, while
                // #E0E0E0 at 224 does not.
                bool pale = Luma(c) > 232;
                core.Background = solid;
                core.BorderBrush = pale ? UI.Brush("#C4C4C0") : null;
                core.BorderThickness = new Thickness(pale ? 1 : 0);
                b.BorderBrush = selected ? (pale ? UI.Brush("#8E8E8A") : solid) : Brushes.Transparent;
                b.Padding = new Thickness(selected ? 2 : 0);
            }
        }
        /// <summary>
        /// Integer luma with 0.299/0.587/0.114 weights, from 0 to 255; pure white gives 255.
        /// </summary>
        private static int Luma(Color c) { return (c.R * 299 + c.G * 587 + c.B * 114) / 1000; }
        private void PickColor(Color c)
        {
            // Tools without a colour switch to backTool first, so the pick always has a colour
            // tool to apply to.
            if (!HasColor(tool)) SetTool(backTool);
            // A fill pick on a fill-capable sticker changes only the sticker's fill and returns
            // early, leaving colors[tool] unchanged.
            if (tool == StickerTool && fillTarget && selectedSticker != null && Stickers.HasFill(selectedSticker.Kind))
            {
                selectedSticker.Fill = selectedSticker.Art.Fill = c;
                selectedSticker.Art.InvalidateVisual();
                dirty = true;
                UpdateStickerOptions();
                RefreshPalette();
                return;
            }
            colors[tool] = c;
            if (tool == TextTool && selectedText != null)
            {
                var br = new SolidColorBrush(c);
                selectedText.Edit.Foreground = br;
                selectedText.Edit.CaretBrush = br;
                dirty = true;
            }
            if (tool == StickerTool && selectedSticker != null)
            {
                selectedSticker.Color = selectedSticker.Art.Color = c;
                selectedSticker.Art.InvalidateVisual();
                dirty = true;
            }
            UpdateStickerOptions();
            RefreshPalette();
        }
        private void PickCustomColor()
        {
            Color cur = colors[HasColor(tool) ? tool : backTool];
            // The WinForms dialog has no alpha channel, so the chosen colour is always taken as
            // opaque.
            using (var dlg = new WF.ColorDialog { FullOpen = true, Color = System.Drawing.Color.FromArgb(cur.R, cur.G, cur.B) })
            {
                if (dlg.ShowDialog() != WF.DialogResult.OK) return;
                PickColor(Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B));
            }
        }
        private void SetStatus(string message)
        {
            string help = L.T("휠: 확대/축소   휠 버튼 끌기: 화면 이동   Ctrl+Z: 되돌리기   Ctrl+S: 저장");
            // The message comes first, then the picture size as PW x PH, then the fixed key help;
            // a null message drops only the first part.
            status.Text = (message != null ? message + "      " : "") + PW + " x " + PH + "      " + help;
        }
        /// <summary>
        /// Fits the picture with a 15-pixel border on each side, capped at 8×, and skips viewports
        /// under 10 pixels. For example, a 1030×830 viewport with a 1000×400 picture gives min(1,
        /// 2) = 1.
        /// </summary>
        private void Fit()
        {
            double vw = viewport.ActualWidth, vh = viewport.ActualHeight;
            if (vw < 10 || vh < 10) return;
            scale = Math.Min(Math.Min((vw - 30) / PW, (vh - 30) / PH), 8);
            // Without fitGrow the fit never zooms past actual size; at 150% DPI that cap is 1/1.5
            // ≈ 0.667.
            if (!fitGrow) scale = Math.Min(scale, ActualScale);
            ox = (vw - PW * scale) / 2;
            oy = (vh - PH * scale) / 2;
            ApplyView();
        }
        /// <summary>
        /// Scale at which one picture pixel covers one device pixel: the inverse of the viewport's
        /// DPI factor.
        /// </summary>
        private double ActualScale
        {
            get { return 1.0 / VisualTreeHelper.GetDpi(viewport).DpiScaleX; }
        }
        /// <summary>
        /// Switches to actual size while keeping the picture point at the viewport centre there. cx
        /// and cy are that point in picture coordinates, taken before the scale changes.
        /// </summary>
        private void Actual()
        {
            double vw = viewport.ActualWidth, vh = viewport.ActualHeight;
            if (vw < 10 || vh < 10) return;
            double cx = (vw / 2 - ox) / scale, cy = (vh / 2 - oy) / scale;
            scale = ActualScale;
            // An axis that fits is centred. Otherwise the offset is clamped to between vw −
            // PW·scale and 0, so no gap opens past either picture edge.
            ox = PW * scale <= vw ? (vw - PW * scale) / 2 : Math.Min(0, Math.Max(vw - PW * scale, vw / 2 - cx * scale));
            oy = PH * scale <= vh ? (vh - PH * scale) / 2 : Math.Min(0, Math.Max(vh - PH * scale, vh / 2 - cy * scale));
            // Turning off autoFit stops later automatic fits from replacing the chosen actual-size
            // view.
            autoFit = false;
            ApplyView();
        }
    }
}
