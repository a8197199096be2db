/*
 * Draws a scrollable grid of image and folder tiles in a single render pass, and turns mouse,
 * wheel and keyboard input into focus, selection, band selection, drag-out and activation.
 * ThumbGrid owns all the state: the item list, the scroll offset, and the cell metrics derived
 * from the thumbnail size. The nested Surface element only forwards its render and input overrides
 * back to it. Layout is plain arithmetic, so HitTest, Render, UpdateBand and EnsureVisible must
 * all agree on the same Pad, Gap, cell size and column count. The offset field is mirrored into
 * the ScrollBar, whose Maximum bounds it, and ThumbService.Updated triggers a coalesced redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
    /// <summary>
    /// 미리보기 시트의 썸네일 격자. 가상화 없이 화면에 보이는 행만 그린다.
    /// </summary>
    public sealed class ThumbGrid : Grid
    {
        /// <summary>
        /// Drawing resources shared by every instance; Render picks a brush and pen pair for each
        /// tile state (plain, hover, selected, focused).
        /// </summary>
        static readonly Brush bgBrush = UI.Brush("#F3F3F1");
        static readonly Brush tileBrush = UI.Brush("#FFFFFF");
        static readonly Brush hoverBrush = UI.Brush("#E9F3EF");
        static readonly Brush selBrush = UI.Brush("#CDEBDF");
        static readonly Brush holderBrush = UI.Brush("#ECECEC");
        static readonly Brush textBrush = UI.Brush("#222222");
        static readonly Brush dimBrush = UI.Brush("#999999");
        static readonly Brush folderBack = UI.Brush("#E3A72F");
        static readonly Brush folderFront = UI.Brush("#F7CD5B");
        static readonly Pen tilePen = UI.Pen("#E6E6E3", 1);
        static readonly Pen hoverPen = UI.Pen("#9FD6C1", 1);
        static readonly Pen selPen = UI.Pen("#1D9E75", 1.5);
        static readonly Pen focusPen = UI.Pen("#1D9E75", 1);
        static readonly Typeface typeface = new Typeface(UI.Text, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        /// <summary>
        /// bandFill has an alpha below 255, so tiles under the selection band stay visible.
        /// </summary>
        static readonly Brush polaroidShadow = new SolidColorBrush(Color.FromArgb(70, 60, 40, 0));
        static readonly Pen polaroidEdge = new Pen(new SolidColorBrush(Color.FromRgb(216, 212, 204)), 0.6);
        static readonly Brush bandFill = new SolidColorBrush(Color.FromArgb(38, 29, 158, 117));
        static readonly Pen bandPen = new Pen(new SolidColorBrush(Color.FromRgb(29, 158, 117)), 1);

        /// <summary>
        /// Pad is the margin around the content and Gap the space between cells, both in
        /// device-independent units; the layout math adds them to cell sizes to get row and column
        /// steps.
        /// </summary>
        private const double Pad = 14;
        private const double Gap = 14;

        private readonly Surface surface;
        private readonly ScrollBar bar;
        /// <summary>
        /// boxW/boxH size the image area inside a tile and cellW/cellH the whole tile; SetMetrics
        /// recomputes all four from thumbSize.
        /// </summary>
        private double boxW, boxH, cellW, cellH;
        /// <summary>
        /// Scroll position in DIPs from the top of the content; drawing subtracts it from content
        /// Y, and hit testing adds it back.
        /// </summary>
        private double offset;
        /// <summary>
        /// Holds 1 while OnThumbUpdated has a background redraw queued; Interlocked swaps make
        /// repeated updates queue only one redraw.
        /// </summary>
        private int pendingRedraw;
        private List<FileItem> items = new List<FileItem>();
        private int thumbSize = 140;
        /// <summary>
        /// focus is the keyboard-current index and anchor the fixed end for Shift ranges, with -1
        /// meaning none. Both index into items, so anything that replaces or shrinks the list
        /// resets them.
        /// </summary>
        private int focus = -1, anchor = -1;
        /// <summary>
        /// Index of the tile under the mouse, or -1; MouseMoveAt redraws only when it changes.
        /// </summary>
        private int hover = -1;

        public event Action SelectionChanged;
        public event Action<FileItem> Activated;
        public event Action<int> ZoomRequested;

        bool showDates;

        /// <summary>
        /// Toggling reruns SetMetrics and UpdateScroll; the cell size does not depend on dates,
        /// only where Render places the date and the file name.
        /// </summary>
        public bool ShowDates
        {
            get => showDates;
            set
            {
                if (showDates == value)
                {
                    return;
                }
                showDates = value;
                SetMetrics();
                UpdateScroll();
            }
        }

        public event Action<bool> DragFinished;

        /// <summary>
        /// dragIdx is the tile pressed with the left button, kept until release or until movement
        /// turns the press into a drag. dragOrigin is the press point. deferSelect marks a press on
        /// an already selected tile whose collapse to a single selection waits for mouse-up.
        /// </summary>
        int dragIdx = -1;
        Point dragOrigin;
        bool deferSelect;

        /// <summary>
        /// bandStart and bandEnd are in content coordinates (Y plus offset), so the start stays
        /// fixed while auto-scroll moves the view. bandBase holds the selection kept from before
        /// the band when Ctrl or Shift was held, and bandSel holds the items the band covered on
        /// the previous update.
        /// </summary>
        bool banding;
        Point bandStart, bandEnd;
        HashSet<FileItem> bandBase = new HashSet<FileItem>();
        HashSet<FileItem> bandSel = new HashSet<FileItem>();
        System.Windows.Threading.DispatcherTimer bandScroll;

        public ThumbGrid()
        {
            // Column 0 gives all the remaining width to the drawing surface, and column 1 sizes to
            // the scroll bar.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            surface = new Surface(this);
            Children.Add(surface);

            bar = new ScrollBar { Orientation = Orientation.Vertical };
            Grid.SetColumn(bar, 1);
            Children.Add(bar);
            // Scrolling on the bar updates offset and redraws. SetOffset and UpdateScroll also
            // assign bar.Value, which runs this handler again with the same value.
            bar.ValueChanged += delegate(object s, RoutedPropertyChangedEventArgs<double> e)
            {
                offset = bar.Value;
                surface.InvalidateVisual();
            };

            // A size change alters Cols and the viewport height, so the scroll range is
            // recomputed.
            surface.SizeChanged += delegate { UpdateScroll(); };
            // Thumbnail updates only invalidate drawing; Render reads the new Thumb values from
            // the items.
            ThumbService.Updated += OnThumbUpdated;
            SetMetrics();
        }

        void OnThumbUpdated()
        {
            // If a redraw is already queued, the new update is folded into it. The flag is cleared
            // before InvalidateVisual runs, so an update that arrives after that point queues a
            // fresh redraw instead of being lost.
            if (Interlocked.Exchange(ref pendingRedraw, 1) == 1)
            {
                return;
            }
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    Interlocked.Exchange(ref pendingRedraw, 0);
                    surface.InvalidateVisual();
                }));
        }

        // ---------------------------- 외부 인터페이스

        public IList<FileItem> Items
        {
            get { return items; }
        }

        public int FocusIndex
        {
            get { return focus; }
        }

        public FileItem FocusItem
        {
            get { return focus >= 0 && focus < items.Count ? items[focus] : null; }
        }

        public List<FileItem> SelectedItems
        {
            // Builds a new list on each call by scanning every item's Selected flag, in item
            // order.
            get { return items.Where(i => i.Selected).ToList(); }
        }

        public ContextMenu Menu
        {
            get { return surface.ContextMenu; }
            set { surface.ContextMenu = value; }
        }

        public int ThumbSize
        {
            get { return thumbSize; }
            set
            {
                if (thumbSize == value)
                {
                    return;
                }

                // The viewport height is clamped to 1, so the fraction below never divides by zero
                // before layout. cols and rowH are captured under the old thumbnail size.
                double vh = Math.Max(1, surface.ActualHeight);
                int cols = Cols;
                double rowH = cellH + Gap;

                // 기준 항목은 먼저 고른다 — 줌으로 줄어든(굵어진) 행에서
                // 다시 고르면 그 사이 상단 화면에 보이지 않게 돼 어긋난다.
                int anchorIdx = -1;
                if (focus >= 0 && focus < items.Count)
                {
                    // Tests whether the focused tile's row overlaps the viewport; a focused tile
                    // that is scrolled out of view is not used as the anchor.
                    double ay = Pad + focus / cols * rowH;
                    if (ay + cellH > offset && ay < offset + vh)
                    {
                        anchorIdx = focus;
                    }
                }
                if (anchorIdx < 0 && items.Count > 0)
                {
                    // Otherwise the first item of the row at the vertical middle is used. Example:
                    // offset 400, vh 600 and rowH 165 give row (400 + 300 - 14) / 165 = 4, so the
                    // anchor is 4 * cols, clamped to the last item.
                    int mid = Math.Max(0, (int)((offset + vh / 2 - Pad) / rowH));
                    anchorIdx = Math.Min(items.Count - 1, mid * cols);
                }
                // frac is where the anchor's row top sits, as a fraction of viewport height.
                // Example: a row top at 509 with offset 400 and vh 600 gives 0.18.
                double frac = anchorIdx < 0
                    ? 0
                    : (Pad + anchorIdx / cols * rowH - offset) / vh;

                thumbSize = value;
                SetMetrics();
                // 파일명은 지금 셀 폭으로 이미 줄여 놨다 — 새 폭으로 다시 줄이게 한다.
                foreach (FileItem it in items)
                {
                    it.NameText = null;
                }
                // UpdateScroll must run before SetOffset so the clamp uses the new scroll Maximum.
                UpdateScroll();

                if (anchorIdx >= 0)
                {
                    // Puts the anchor's row, recomputed with the new column count and cell height,
                    // back at the same fraction of the viewport; since Pad and Gap are both 14,
                    // cellH + Pad is the row step here.
                    SetOffset(Pad + anchorIdx / Cols * (cellH + Pad) - frac * vh);
                }
            }
        }

        public void SetItems(List<FileItem> list)
        {
            // Keeps the caller's list itself, not a copy, so RemoveItems later removes from that
            // same list. Selected flags already set on the items are left as they are, and
            // listeners are told the selection changed.
            items = list;
            focus = anchor = hover = -1;
            offset = 0;
            UpdateScroll();
            RaiseSelection();
        }

        public void SelectOnly(int index, bool ensureVisible)
        {
            // Every item is cleared first, so an out-of-range index such as -1 leaves nothing
            // selected and drops focus and anchor.
            foreach (FileItem it in items)
            {
                it.Selected = false;
            }

            if (index >= 0 && index < items.Count)
            {
                items[index].Selected = true;
                focus = anchor = index;
                if (ensureVisible)
                {
                    EnsureVisible(index);
                }
            }
            else
            {
                focus = anchor = -1;
            }

            surface.InvalidateVisual();
            RaiseSelection();
        }

        public void SelectPath(string path)
        {
            // Paths are compared ignoring case; a path with no match changes nothing and raises no
            // event.
            int i = items.FindIndex(x => string.Equals(x.FullPath, path, StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
            {
                SelectOnly(i, true);
            }
        }

        public void SelectAll()
        {
            foreach (FileItem it in items)
            {
                it.Selected = true;
            }
            surface.InvalidateVisual();
            RaiseSelection();
        }

        public void RemoveItems(ICollection<FileItem> removed)
        {
            // An empty set returns early, so no selection event fires.
            if (removed.Count == 0)
            {
                return;
            }

            int oldFocus = focus;
            var rm = new HashSet<FileItem>(removed);
            int removedBefore = 0;
            // Counts the removed items before the old focus so the new focus lands on the item
            // that slid into its place. Example: focus 5 with indices 2 and 5 removed gives
            // removedBefore 1 and fallback 4, which is the old item 6.
            for (int k = 0; k < items.Count && k < oldFocus; k++)
            {
                if (rm.Contains(items[k]))
                {
                    removedBefore++;
                }
            }
            items.RemoveAll(rm.Contains);

            // Clamped to the new last index; with focus at -1 it falls back to index 0.
            int fallback = Math.Min(items.Count - 1, Math.Max(0, oldFocus - removedBefore));
            hover = -1;
            // The scroll range shrinks first, so the EnsureVisible inside SelectOnly scrolls
            // within valid bounds. Hover is reset because the indices have shifted.
            UpdateScroll();
            SelectOnly(items.Count == 0 ? -1 : fallback, true);
        }

        public void Redraw()
        {
            // 이름이 바뀐 항목은 파일명 글씨를 지운다 — 다음 그림에서 다시 만든다.
            foreach (FileItem it in items)
            {
                // Each cached name text is compared with the current Name; entries that still
                // match keep their cache.
                if (it.NameText != null && it.NameText.Text != it.Name)
                {
                    it.NameText = null;
                }
            }
            surface.InvalidateVisual();
        }

        public void FocusGrid()
        {
            surface.Focus();
        }

        internal void TestScrollTo(double frac)
        {
            // Test hook: refreshes the range, then scrolls to a fraction of the current maximum.
            UpdateScroll();
            SetOffset(bar.Maximum * frac);
        }

        internal void TestBand(Point from, Point to)
        {
            // Starts a band that does not keep the earlier selection and extends it to 'to'; both
            // points are in surface coordinates.
            StartBand(from, false);
            UpdateBand(to);
        }

        internal double TestOffset
        {
            get { return offset; }
        }

        internal int TestMiddleIndex
        {
            get
            {
                // Uses the same middle-row formula as the fallback anchor in ThumbSize.
                int row = (int)((offset + surface.ActualHeight / 2 - Pad) / (cellH + Gap));
                return Math.Min(items.Count - 1, Math.Max(0, row) * Cols);
            }
        }

        public void EnsureVisible(int index)
        {
            if (index < 0 || index >= items.Count)
            {
                return;
            }

            // Scrolls only as far as needed to show the tile's row with a Pad margin; a row that
            // is already fully visible leaves offset alone. Example: top 509, cellH 151, offset 0
            // and vh 600 give 509 + 151 + 14 = 674 > 600, so offset becomes 74.
            int row = index / Cols;
            double top = Pad + row * (cellH + Gap);
            double vh = surface.ActualHeight;

            if (top - Pad < offset)
            {
                SetOffset(top - Pad);
            }
            else if (top + cellH + Pad > offset + vh)
            {
                SetOffset(top + cellH + Pad - vh);
            }
        }

        // ---------------------------- 레이아웃

        void SetMetrics()
        {
            // The image box keeps a 4:3 ratio, and the tile adds 30 DIPs of width and 46 of height
            // around it. With thumbSize 140 the box is 140 x 105 and the cell is 170 x 151.
            boxW = thumbSize;
            boxH = Math.Round(thumbSize * 0.75);
            cellW = boxW + 30;
            cellH = boxH + 46;
        }

        int Cols
        {
            // Counts the columns that fit with Pad on both sides and Gap between them, at least
            // one. Example: width 800 and cellW 170 give (800 - 28 + 14) / 184 = 4.27, so 4
            // columns.
            get { return Math.Max(1, (int)((surface.ActualWidth - 2 * Pad + Gap) / (cellW + Gap))); }
        }

        double OriginX
        {
            get
            {
                int cols = Cols;
                // Centers the columns horizontally but never closer than Pad to the left edge.
                // Example: 4 columns of 170 with 3 gaps use 722 DIPs, so (800 - 722) / 2 = 39.
                return Math.Max(Pad, Math.Round((surface.ActualWidth - (cols * cellW + (cols - 1) * Gap)) / 2));
            }
        }

        void UpdateScroll()
        {
            double vh = surface.ActualHeight;
            // Ceiling division gives the row count. Example: 10 items in 4 columns make 3 rows,
            // with height 28 + 3 * 151 + 2 * 14 = 509; in a 400 viewport the maximum offset is
            // 109.
            int rows = (items.Count + Cols - 1) / Cols;
            double contentH = rows == 0 ? 0 : 2 * Pad + rows * cellH + (rows - 1) * Gap;
            double max = Math.Max(0, contentH - vh);

            // Assigning Maximum can coerce bar.Value, whose ValueChanged handler overwrites
            // offset; saving and restoring it keeps the position until it is clamped below.
            double keep = offset;
            bar.Maximum = max;
            offset = keep;
            bar.ViewportSize = Math.Max(1, vh);
            // A page step leaves one cell height of overlap, and a line step is exactly one row.
            bar.LargeChange = Math.Max(1, vh - cellH);
            bar.SmallChange = cellH + Gap;
            bar.IsEnabled = max > 0;

            if (offset > max)
            {
                offset = max;
            }
            bar.Value = offset;
            surface.InvalidateVisual();
        }

        void SetOffset(double value)
        {
            // Clamps to [0, bar.Maximum], so callers may pass any value, including the negative
            // ones that come from the wheel or auto-scroll.
            offset = Math.Max(0, Math.Min(bar.Maximum, value));
            bar.Value = offset;
            surface.InvalidateVisual();
        }

        int HitTest(Point p)
        {
            // Converts the point to content coordinates and divides by the cell step. A point in
            // the gap right of or below a cell, left of the first column, or past the last item
            // returns -1. Example with OriginX 39: X 250 gives cx 211 and column 1; X 219 gives cx
            // 180, past cellW 170, so -1.
            double stepX = cellW + Gap;
            double stepY = cellH + Gap;
            double cx = p.X - OriginX;
            double cy = p.Y + offset - Pad;
            if (cx < 0 || cy < 0)
            {
                return -1;
            }
            int col = (int)(cx / stepX);
            int row = (int)(cy / stepY);
            if (col >= Cols || cx - col * stepX > cellW || cy - row * stepY > cellH)
            {
                return -1;
            }
            int idx = row * Cols + col;
            return idx < items.Count ? idx : -1;
        }

        // --------------------------- 그림

        void Render(DrawingContext dc)
        {
            double w = surface.ActualWidth;
            double h = surface.ActualHeight;

            dc.DrawRectangle(bgBrush, null, new Rect(0, 0, w, h));
            // PixelsPerDip converts bitmap pixel sizes to DIPs, and FormattedText requires it.
            double dpi = VisualTreeHelper.GetDpi(surface).PixelsPerDip;

            if (items.Count == 0)
            {
                var ft = new FormattedText(L.T("표시할 사진이 없습니다"), System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, typeface, 13, dimBrush, dpi);
                dc.DrawText(ft, new Point(Math.Round((w - ft.Width) / 2), Math.Round(h / 2 - 20)));
                return;
            }

            int cols = Cols;
            double originX = OriginX;
            double stepX = cellW + Gap;
            double stepY = cellH + Gap;
            // first and last are the rows the viewport touches. Example: offset 400, height 600
            // and stepY 165 draw rows 2 through 5; positions past the last item stop at the idx
            // check.
            int first = Math.Max(0, (int)Math.Floor((offset - Pad) / stepY));
            int last = (int)Math.Floor((offset + h - Pad) / stepY);
            List<FileItem> unloaded = null;

            for (int row = first; row <= last; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    int idx = row * cols + col;
                    if (idx >= items.Count)
                    {
                        break;
                    }
                    FileItem it = items[idx];

                    double x = originX + col * stepX;
                    double y = Math.Round(Pad + row * stepY - offset);
                    // Selected wins over hover, which wins over the plain tile. The inner focus
                    // outline is drawn only for an unselected focused tile while the surface has
                    // keyboard focus.
                    Brush fill = it.Selected ? selBrush : idx == hover ? hoverBrush : tileBrush;
                    Pen pen = it.Selected ? selPen : idx == hover ? hoverPen : tilePen;
                    dc.DrawRoundedRectangle(fill, pen, new Rect(x + 0.5, y + 0.5, cellW, cellH), 4, 4);
                    if (idx == focus && !it.Selected && surface.IsKeyboardFocused)
                    {
                        dc.DrawRoundedRectangle(null, focusPen, new Rect(x + 2.5, y + 2.5, cellW - 4, cellH - 4), 3, 3);
                    }

                    // 이미지 칸
                    var box = new Rect(x + (cellW - boxW) / 2, y + 13, boxW, boxH);
                    if (it.IsFolder)
                    {
                        // Folders with preview bitmaps get the scattered-photo drawing; other
                        // folders get a plain folder icon.
                        BitmapSource[] pv = it.FolderPreview;
                        if (pv != null && pv.Length > 0)
                        {
                            DrawFolderPreview(dc, box, pv, it.FullPath);
                        }
                        else
                        {
                            DrawFolder(dc, box);
                        }
                    }
                    else
                    {
                        BitmapSource thumb = it.Thumb;
                        bool isPreview = it.ThumbIsPreview;
                        if (thumb != null)
                        {
                            // The scale fits the bitmap inside the box. Placeholder previews may
                            // be enlarged to fill it, but final thumbnails only shrink. Example:
                            // 200 x 150 px at 1.25 PixelsPerDip is 160 x 120 DIPs, scaled by 0.875
                            // to 140 x 105.
                            double iw = thumb.PixelWidth / dpi;
                            double ih = thumb.PixelHeight / dpi;
                            double scale = Math.Min(boxW / iw, boxH / ih);
                            if (!isPreview)
                            {
                                scale = Math.Min(1, scale); // 완성된 썸네일은 확대하지 않는다
                            }
                            double dw = Math.Round(iw * scale);
                            double dh = Math.Round(ih * scale);
                            dc.DrawImage(thumb, new Rect(
                                Math.Round(box.X + (boxW - dw) / 2),
                                Math.Round(box.Y + (boxH - dh) / 2), dw, dh));
                            // 자리표시자면 진짜 썸네일을 기다린다 — 보이는 항목을 모아 우선 처리를 요청한다.
                            if (isPreview)
                            {
                                if (unloaded == null)
                                {
                                    unloaded = new List<FileItem>();
                                }
                                unloaded.Add(it);
                            }
                        }
                        else
                        {
                            // With no bitmap yet, a grey box is drawn, plus a text label if
                            // loading failed; items that have not failed are queued for
                            // prioritizing.
                            dc.DrawRectangle(holderBrush, null, box);
                            if (it.ThumbFailed)
                            {
                                var et = new FormattedText(L.T("열 수 없음"), System.Globalization.CultureInfo.CurrentUICulture,
                                    FlowDirection.LeftToRight, typeface, 11, dimBrush, dpi);
                                dc.DrawText(et, new Point(Math.Round(box.X + (boxW - et.Width) / 2), Math.Round(box.Y + (boxH - et.Height) / 2)));
                            }
                            else
                            {
                                if (unloaded == null)
                                {
                                    unloaded = new List<FileItem>();
                                }
                                unloaded.Add(it);
                            }
                        }
                    }

                    // 파일명 — 맞지 않으면 잘린 글씨 대신 줄임 부호를 넣는다
                    if (it.NameText == null || it.NameTextWidth != cellW)
                    {
                        // The caption is cached on the item and rebuilt only when it was cleared
                        // or when the cell width it was built for changes. It is limited to one
                        // line, 10 DIPs narrower than the tile.
                        it.NameText = new FormattedText(it.Name, System.Globalization.CultureInfo.CurrentUICulture,
                            FlowDirection.LeftToRight, typeface, 12, textBrush, dpi)
                        {
                            MaxTextWidth = cellW - 10,
                            MaxLineCount = 1,
                            Trimming = TextTrimming.CharacterEllipsis,
                            TextAlignment = TextAlignment.Center
                        };
                        it.NameTextWidth = cellW;
                    }

                    // The date line is drawn only for non-folder items with a Taken value; the
                    // invariant culture keeps the yy-MM-dd output the same across locales.
                    if (showDates && !it.IsFolder && it.Taken != null)
                    {
                        var dt = new FormattedText(it.Taken.Value.ToString("yy-MM-dd"), System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight, typeface, 9.5, dimBrush, dpi);
                        dc.DrawText(dt, new Point(Math.Round(x + (cellW - dt.Width) / 2), y + 13 + boxH + 2));
                    }

                    // The name moves 5 DIPs lower whenever dates are on for a non-folder item,
                    // even when that item has no date.
                    dc.DrawText(it.NameText, new Point(x + 5, y + 13 + boxH + (showDates && !it.IsFolder ? 14 : 9)));
                }
            }

            // The band is drawn after all tiles so it sits on top of them.
            DrawBand(dc);

            if (unloaded != null)
            {
                // Visible items still waiting for a final thumbnail are passed to
                // ThumbService.Prioritize in reverse drawing order.
                for (int k = unloaded.Count - 1; k >= 0; k--)
                {
                    ThumbService.Prioritize(unloaded[k]);
                }
            }
        }

        private void DrawFolderPreview(DrawingContext dc, Rect box, BitmapSource[] pv, string seedText)
        {
            // The folder is drawn as a tab, a back panel and a front panel; the photos are later
            // clipped to the front panel.
            double fw = Math.Round(box.Width * 0.96);
            double fh = Math.Round(Math.Min(box.Height, fw * 0.8));
            double fx = Math.Round(box.X + (box.Width - fw) / 2);
            double fy = Math.Round(box.Y + (box.Height - fh) / 2);
            dc.DrawRoundedRectangle(folderBack, null, new Rect(fx, fy, fw * 0.42, fh * 0.22), 4, 4);
            dc.DrawRoundedRectangle(folderBack, null, new Rect(fx, fy + fh * 0.07, fw, fh * 0.93), 4, 4);
            var front = new Rect(fx, fy + fh * 0.15, fw, fh * 0.85);
            dc.DrawRoundedRectangle(folderFront, null, front, 4, 4);

            // At most two non-null bitmaps are used; with none, the empty folder stays as drawn.
            List<BitmapSource> shots = pv.Where(b => b != null).Take(2).ToList();
            int n = shots.Count;
            if (n == 0)
            {
                return;
            }

            // Each character of the path is folded into a 32-bit seed (FNV-1a form), and rnd then
            // draws from an xorshift generator, so a folder's layout is identical on every redraw.
            // rnd returns values in [0, 1).
            uint seed = 2166136261u;
            foreach (char c in seedText ?? "")
            {
                seed = (seed ^ c) * 16777619u;
            }
            Func<double> rnd = () =>
            {
                seed ^= seed << 13;
                seed ^= seed >> 17;
                seed ^= seed << 5;
                return (seed % 10000) / 10000.0;
            };

            // Each photo is a square picture with a border on every side and a thicker strip at
            // the bottom. Example: front width 134 gives small 56, border 4, pic 48 and height 4 +
            // 48 + 12 = 64.
            double small = Math.Round(front.Width * 0.42);
            double border = Math.Max(2, Math.Round(small * 0.065));
            double pic = small - 2 * border;
            double shotH = Math.Round(border + pic + border * 3);
            // Anchor fractions of the front panel for each photo count; each photo is then
            // jittered by up to ±7% horizontally and ±8% vertically.
            double[][] anchors = n >= 4
                ? new[] { new[] { 0.22, 0.30 }, new[] { 0.78, 0.26 }, new[] { 0.26, 0.80 }, new[] { 0.74, 0.76 } }
                : n == 3 ? new[] { new[] { 0.22, 0.36 }, new[] { 0.78, 0.32 }, new[] { 0.50, 0.78 } }
                : n == 2 ? new[] { new[] { 0.30, 0.42 }, new[] { 0.70, 0.64 } }
                :          new[] { new[] { 0.50, 0.52 } };

            // A Fisher-Yates shuffle of the drawing order, which decides which photo lies on top.
            var order = Enumerable.Range(0, n).ToList();
            for (int i = n - 1; i > 0; i--)
            {
                int j = (int)(rnd() * (i + 1)) % (i + 1);
                int tmp = order[i];
                order[i] = order[j];
                order[j] = tmp;
            }

            dc.PushClip(new RectangleGeometry(front, 4, 4));
            foreach (int k in order)
            {
                BitmapSource shot = shots[k];
                double cx = front.X + front.Width * (anchors[k][0] + (rnd() - 0.5) * 0.14);
                double cy = front.Y + front.Height * (anchors[k][1] + (rnd() - 0.5) * 0.16);
                // The tilt is up to ±8 degrees for a single photo and ±14 for more.
                double ang = (rnd() - 0.5) * (n == 1 ? 16 : 28);

                var shotBox = new Rect(Math.Round(cx - small / 2), Math.Round(cy - shotH / 2), small, shotH);
                dc.PushTransform(new RotateTransform(ang, cx, cy));
                dc.DrawRoundedRectangle(polaroidShadow, null,
                    new Rect(shotBox.X + 1.5, shotBox.Y + 2, shotBox.Width, shotBox.Height), 1.5, 1.5);
                dc.DrawRoundedRectangle(Brushes.White, polaroidEdge, shotBox, 1.5, 1.5);

                var picBox = new Rect(shotBox.X + border, shotBox.Y + border, pic, pic);
                // Cover scaling: the larger ratio fills the square, and the inner clip crops the
                // overflow. Each shot pushes a transform and a clip, which are popped in reverse
                // order; the final Pop removes the front-panel clip.
                double cs = Math.Max(pic / shot.PixelWidth, pic / shot.PixelHeight);
                double dw = shot.PixelWidth * cs;
                double dh = shot.PixelHeight * cs;
                dc.PushClip(new RectangleGeometry(picBox));
                dc.DrawImage(shot, new Rect(picBox.X + (pic - dw) / 2, picBox.Y + (pic - dh) / 2, dw, dh));
                dc.Pop();
                dc.Pop();
            }
            dc.Pop();
        }

        private void DrawFolder(DrawingContext dc, Rect box)
        {
            // The icon width is limited by both the box width and the box height, so the 0.74-tall
            // icon always fits inside the box.
            double w = Math.Round(Math.Min(box.Width * 0.62, box.Height * 0.8));
            double h = Math.Round(w * 0.74);
            double x = Math.Round(box.X + (box.Width - w) / 2);
            double y = Math.Round(box.Y + (box.Height - h) / 2);
            dc.DrawRoundedRectangle(folderBack, null, new Rect(x, y, w * 0.45, h * 0.30), 3, 3);
            dc.DrawRoundedRectangle(folderBack, null, new Rect(x, y + h * 0.12, w, h * 0.88), 3, 3);
            dc.DrawRoundedRectangle(folderFront, null, new Rect(x, y + h * 0.26, w, h * 0.74), 3, 3);
        }

        // --------------------------- 입력

        void RaiseSelection()
        {
            // Copies the delegate to a local before the null check.
            Action h = SelectionChanged;
            if (h != null) h();
        }

        void MouseDownAt(Point p, MouseButtonEventArgs e)
        {
            // Takes keyboard focus so arrow keys work after a click.
            surface.Focus();
            int hit = HitTest(p);
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

            // Right-clicking a tile that is already selected keeps the whole selection and moves
            // only the focus, so the context menu acts on it. Otherwise it selects just the hit
            // tile, or clears the selection on empty space.
            if (e.ChangedButton == MouseButton.Right)
            {
                if (hit < 0)
                {
                    SelectOnly(-1, false);
                }
                else if (!items[hit].Selected)
                {
                    SelectOnly(hit, false);
                }
                else
                {
                    focus = hit;
                    surface.InvalidateVisual();
                }
                return;
            }

            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // Pressing on empty space starts a band. Without Ctrl or Shift the selection is
            // cleared first; with either, the band adds to it.
            if (hit < 0)
            {
                if (!ctrl && !shift)
                {
                    SelectOnly(-1, false);
                }
                StartBand(p, ctrl || shift);
                return;
            }

            // A double click selects just that tile, raises Activated and arms no drag.
            if (e.ClickCount == 2)
            {
                SelectOnly(hit, false);
                var h = Activated;
                if (h != null) h(items[hit]);
                return;
            }

            // Shift extends from the anchor, keeping other selections only when Ctrl is also held;
            // Shift with no anchor falls through to the plain-click cases.
            if (shift && anchor >= 0)
            {
                SelectRange(anchor, hit, ctrl);
            }
            else if (ctrl)
            {
                // 토글은 누르는 즉시 바꾸고 바로 알린다
                items[hit].Selected = !items[hit].Selected;
                focus = anchor = hit;
                surface.InvalidateVisual();
                RaiseSelection();
            }
            else if (items[hit].Selected)
            {
                // 끌기로 나갈 수 있으니 놓을 때까지 선택을 유지한다
                deferSelect = true;
                focus = hit;
                surface.InvalidateVisual();
            }
            else
            {
                SelectOnly(hit, false);
            }

            // Every remaining left press on a tile arms a possible drag from this point.
            dragIdx = hit;
            dragOrigin = p;
        }

        void StartBand(Point p, bool keep)
        {
            banding = true;
            // Y is stored in content coordinates so the start point stays attached to the content
            // while the view scrolls.
            bandStart = bandEnd = new Point(p.X, p.Y + offset);
            bandBase = keep ? new HashSet<FileItem>(items.Where(i => i.Selected)) : new HashSet<FileItem>();
            bandSel = new HashSet<FileItem>();
            // Capture keeps move and up events coming while the pointer is outside the surface.
            surface.CaptureMouse();

            // The timer is created once and reused. Each tick stops the timer once banding ends;
            // otherwise it scrolls by the pointer's distance outside the surface and re-extends
            // the band to the pointer.
            if (bandScroll == null)
            {
                // 화면 밖으로 끌면 30 ms 마다 최대 60 씩 자동으로 굴린다.
                bandScroll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                bandScroll.Tick += delegate
                {
                    if (!banding)
                    {
                        bandScroll.Stop();
                        return;
                    }
                    Point q = Mouse.GetPosition(surface);
                    double viewH = surface.ActualHeight;
                    double dy = 0;
                    if (q.Y < 0)
                    {
                        dy = Math.Max(-60, q.Y);
                    }
                    else if (q.Y > viewH)
                    {
                        dy = Math.Min(60, q.Y - viewH);
                    }
                    if (dy == 0)
                    {
                        return;
                    }
                    SetOffset(offset + dy);
                    UpdateBand(q);
                };
            }
            bandScroll.Start();
        }

        void UpdateBand(Point p)
        {
            // The Y coordinate is clamped at 0 so the band cannot reach above the content top.
            bandEnd = new Point(p.X, Math.Max(0, p.Y + offset)); // 내용 위쪽 밖으로는 늘어나지 않게

            var band = new Rect(bandStart, bandEnd);
            int cols = Cols;
            double originX = OriginX;
            double stepX = cellW + Gap;
            double stepY = cellH + Gap;

            var cur = new HashSet<FileItem>();
            // A band no more than 2 DIPs in both directions selects nothing, so a plain click on
            // empty space picks no tile.
            if (band.Width > 2 || band.Height > 2)
            {
                // Only the rows the band spans are tested, in content coordinates, which is why
                // offset is not subtracted here.
                int r1 = Math.Max(0, (int)((band.Top - Pad) / stepY));
                int r2 = (int)((band.Bottom - Pad) / stepY);
                for (int row = r1; row <= r2; row++)
                {
                    for (int col = 0; col < cols; col++)
                    {
                        int idx = row * cols + col;
                        if (idx >= items.Count)
                        {
                            break;
                        }
                        // HitTest 와 같은 칸 좌표로 겹침을 판정한다
                        var cell = new Rect(originX + col * stepX, Pad + row * stepY, cellW, cellH);
                        if (cell.IntersectsWith(band))
                        {
                            cur.Add(items[idx]);
                        }
                    }
                }
            }

            // 선택이 바뀔 때만 알린다
            bool changed = false;
            // Items the band covered last time but no longer covers are deselected unless they
            // belong to the kept base selection, and newly covered items are selected. The band
            // never deselects base items.
            foreach (FileItem it in bandSel)
            {
                if (!cur.Contains(it) && !bandBase.Contains(it) && it.Selected)
                {
                    it.Selected = false;
                    changed = true;
                }
            }
            foreach (FileItem it in cur)
            {
                if (!it.Selected)
                {
                    it.Selected = true;
                    changed = true;
                }
            }
            bandSel = cur;

            if (cur.Count > 0)
            {
                // Focus and anchor move to the last item enumerated from the covered set, so a
                // following Shift-click extends from it.
                FileItem last = cur.Last();
                int li = items.IndexOf(last);
                if (li >= 0)
                {
                    focus = anchor = li;
                }
            }

            surface.InvalidateVisual();
            if (changed)
            {
                RaiseSelection();
            }
        }

        internal void EndBand()
        {
            if (!banding)
            {
                return;
            }
            // banding is cleared before the capture is released, so the LostMouseCapture this
            // triggers returns at the first check.
            banding = false;
            if (bandScroll != null)
            {
                bandScroll.Stop();
            }
            if (surface.IsMouseCaptured)
            {
                surface.ReleaseMouseCapture();
            }
            surface.InvalidateVisual();
        }

        void DrawBand(DrawingContext dc)
        {
            if (!banding)
            {
                return;
            }
            // Converts the stored content coordinates back to surface coordinates; rounding plus
            // 0.5 keeps the 1-DIP outline sharp.
            Rect r = new Rect(
                new Point(bandStart.X, bandStart.Y - offset),
                new Point(bandEnd.X, bandEnd.Y - offset));
            if (r.Width < 2 && r.Height < 2)
            {
                return;
            }
            dc.DrawRectangle(bandFill, bandPen,
                new Rect(Math.Round(r.X) + 0.5, Math.Round(r.Y) + 0.5, Math.Round(r.Width), Math.Round(r.Height)));
        }

        void MouseUpAt(MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            // Releasing the button ends a band and leaves the selection the band built.
            if (banding)
            {
                EndBand();
                return;
            }
            // A press on a selected tile that did not become a drag now collapses the selection to
            // that tile.
            if (deferSelect && dragIdx >= 0 && dragIdx < items.Count)
            {
                SelectOnly(dragIdx, false);
            }
            dragIdx = -1;
            deferSelect = false;
        }

        void StartDrag()
        {
            // Drag state is cleared before the drag starts, so the mouse-up after it does not
            // collapse the selection.
            dragIdx = -1;

            deferSelect = false;
            string[] paths = items.Where(i => i.Selected).Select(i => i.FullPath).ToArray();
            if (paths.Length == 0)
            {
                return;
            }

            DragDropEffects eff = DragDropEffects.None;
            try
            {
                // DoDragDrop runs until the drop finishes; the file paths of all selected items
                // are offered for copy or move.
                eff = DragDrop.DoDragDrop(surface, new DataObject(DataFormats.FileDrop, paths), DragDropEffects.Copy | DragDropEffects.Move);
            }
            catch
            {
                // 끌기 중 원본을 건드리는 프로그램이 있으면 예외가 난다
            }

            var h = DragFinished;
            // Listeners learn only whether the drop target chose Move; a drag that threw reports
            // false.
            if (h != null) h(eff == DragDropEffects.Move);
        }

        void SelectRange(int from, int to, bool keep)
        {
            // Without keep, everything else is deselected; the range includes both ends in either
            // direction. Focus moves to 'to' while anchor stays, so repeated Shift moves pivot
            // around the same anchor.
            if (!keep)
            {
                foreach (FileItem it in items)
                {
                    it.Selected = false;
                }
            }
            for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++)
            {
                items[i].Selected = true;
            }
            focus = to;
            EnsureVisible(to);
            surface.InvalidateVisual();
            RaiseSelection();
        }

        void MouseMoveAt(Point p)
        {
            if (banding)
            {
                // A move with the left button no longer held ends the band.
                if (Mouse.LeftButton != MouseButtonState.Pressed)
                {
                    EndBand();
                    return;
                }
                UpdateBand(p);
                return;
            }
            if (dragIdx >= 0)
            {
                if (Mouse.LeftButton != MouseButtonState.Pressed)
                {
                    dragIdx = -1;
                    deferSelect = false;
                }
                else if (Math.Abs(p.X - dragOrigin.X) > 5 || Math.Abs(p.Y - dragOrigin.Y) > 5)
                {
                    StartDrag();
                    return;
                }
            }
            int hit = HitTest(p);
            if (hit == hover)
            {
                return;
            }
            hover = hit;
            surface.InvalidateVisual();
        }

        void Wheel(MouseWheelEventArgs e)
        {
            // Ctrl+wheel asks listeners to zoom one step in or out; the grid does not change
            // ThumbSize itself.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                Action<int> z = ZoomRequested;
                if (z != null) z(e.Delta > 0 ? 1 : -1);
            }
            else
            {
                // One 120-unit notch scrolls one row. Hover is then refreshed because different
                // content is now under the pointer.
                SetOffset(offset - (e.Delta / 120.0) * (cellH + Gap));
                MouseMoveAt(e.GetPosition(surface));
            }
            e.Handled = true;
        }

        void KeyDownAt(KeyEventArgs e)
        {
            if (items.Count == 0)
            {
                return;
            }
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            int cols = Cols;
            // The number of rows fully visible in the viewport, at least one, is used as the page
            // size.
            int rows = Math.Max(1, (int)(surface.ActualHeight / (cellH + Gap)));
            // With no focus, the key move is computed from item 0 and the result is then replaced
            // by 0, so the first key press focuses the first item.
            int cur = focus < 0 ? 0 : focus;
            int next;

            switch (e.Key)
            {
                case Key.Left: next = cur - 1; break;
                case Key.Right: next = cur + 1; break;
                case Key.Up:
                    next = cur - cols;
                    if (next < 0) next = cur;
                    break;
                case Key.Down:
                    next = cur + cols;
                    // Down from a row above a partial last row jumps to the last item; from the
                    // last row it stays put. Example: with 10 items in 4 columns, 7 goes to 9 and
                    // 8 stays at 8.
                    if (next >= items.Count) next = (items.Count - 1) / cols > cur / cols ? items.Count - 1 : cur;
                    break;
                case Key.Home: next = 0; break;
                case Key.End: next = items.Count - 1; break;
                // PageUp stops at the same column in the first row. PageDown steps back by whole
                // rows until it is inside the list, and never moves backwards.
                case Key.PageUp: next = Math.Max(cur % cols, cur - rows * cols); break;
                case Key.PageDown:
                    next = cur + rows * cols;
                    while (next >= items.Count) next -= cols;
                    if (next <= cur) next = cur;
                    break;
                case Key.Return:
                    if (focus >= 0)
                    {
                        var h = Activated;
                        if (h != null) h(items[focus]);
                        e.Handled = true;
                    }
                    return;
                case Key.A:
                    if (ctrl)
                    {
                        SelectAll();
                        e.Handled = true;
                    }
                    return;
                default:
                    return;
            }

            e.Handled = true;
            if (focus < 0) next = 0;
            next = Math.Max(0, Math.Min(items.Count - 1, next));
            // Shift with an anchor selects a range without keeping other items; otherwise the
            // target becomes the only selection and is scrolled into view.
            if (shift && anchor >= 0)
            {
                SelectRange(anchor, next, false);
            }
            else
            {
                SelectOnly(next, true);
            }
        }

        /// <summary>
        /// The drawing and input element; it holds no state of its own beyond the owner reference
        /// and forwards its overrides to the grid.
        /// </summary>
        private sealed class Surface : FrameworkElement
        {
            private readonly ThumbGrid owner;

            public Surface(ThumbGrid owner)
            {
                this.owner = owner;
                // Focusable so it receives key events. The default focus visual is removed because
                // Render draws its own focus outline, and ClipToBounds keeps partly visible rows
                // inside the surface.
                Focusable = true;
                FocusVisualStyle = null;
                ClipToBounds = true;
                RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            }

            protected override void OnRender(DrawingContext dc)
            {
                owner.Render(dc);
            }

            protected override void OnMouseDown(MouseButtonEventArgs e)
            {
                owner.MouseDownAt(e.GetPosition(this), e);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                owner.MouseMoveAt(e.GetPosition(this));
            }

            protected override void OnMouseUp(MouseButtonEventArgs e)
            {
                owner.MouseUpAt(e);
            }

            protected override void OnMouseLeave(MouseEventArgs e)
            {
                // Clears hover by passing a point left of every column; this is skipped while
                // banding, since capture still delivers moves.
                if (!owner.banding)
                {
                    owner.MouseMoveAt(new Point(-1, -1));
                }
            }

            protected override void OnLostMouseCapture(MouseEventArgs e)
            {
                // Losing capture in any way ends a band.
                owner.EndBand();
            }

            protected override void OnMouseWheel(MouseWheelEventArgs e)
            {
                owner.Wheel(e);
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                owner.KeyDownAt(e);
            }

            protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
            {
                // Render draws the focus outline only while the surface has keyboard focus, so
                // focus changes need a redraw.
                InvalidateVisual();
            }

            protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
            {
                InvalidateVisual();
            }
        }
    }
}
