/*
 * Builds and wires the main window of a photo browser. The layout has a toolbar, a timeline row, a
 * status bar and a body grid. The body holds a folder tree, a thumbnail grid under an address row,
 * and a preview pane with an EXIF box, with a view pane and an edit pane stacked over the body.
 * The constructor connects events from the panes, the grid, the slider, the timers and the tree to
 * navigation and reload methods elsewhere in the class, and Loaded picks the start path and
 * navigates. Window size, column widths, the last folder and display toggles come from
 * Settings.Current at construction and are written back by SaveState when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ImageViewer
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Assigned in the constructor from the saved widths; SaveState later reads their
        /// ActualWidth back, so user-dragged widths persist.
        /// </summary>
        readonly ColumnDefinition treeCol, previewCol;
        readonly TreeView tree = new TreeView
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 4, 2, 4)
        };
        readonly ThumbGrid grid = new ThumbGrid();
        readonly TextBox address = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0), Height = 24 };
        readonly Slider slider = new Slider
        {
            Minimum = 60, Maximum = 400, Width = 130,
            VerticalAlignment = VerticalAlignment.Center,
            IsSnapToTickEnabled = true, TickFrequency = 10, Focusable = false
        };
        readonly Image preview = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, Margin = new Thickness(2) };
        readonly TextBlock previewName = new TextBlock
        {
            Foreground = Brushes.White, TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(6, 3, 6, 3)
        };
        readonly TextBlock statusInfo = new TextBlock { MinWidth = 150, Margin = new Thickness(10, 0, 10, 0) };
        readonly TextBlock statusSel = new TextBlock { MinWidth = 180, Margin = new Thickness(10, 0, 10, 0) };
        readonly TextBlock statusTotal = new TextBlock { Margin = new Thickness(10, 0, 10, 0) };
        /// <summary>
        /// Each Stop then Start pushes LoadPreview 60 ms later, so a burst of restarts ends in a
        /// single load.
        /// </summary>
        readonly DispatcherTimer previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        /// <summary>
        /// Slider moves restart this timer, so ApplyThumbSize runs once, 250 ms after the last
        /// change, rather than on every tick of a drag.
        /// </summary>
        readonly DispatcherTimer sizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        readonly List<string> history = new List<string>();
        readonly List<FlatButton> needSelection = new List<FlatButton>();
        List<FileItem> current = new List<FileItem>();
        string currentFolder = "";
        int histPos = -1, loadToken, previewToken;
        /// <summary>
        /// While syncingTree is true, SelectedItemChanged on the tree returns early, so a selection
        /// made by code does not trigger Navigate.
        /// </summary>
        bool syncingTree, busy;
        string pendingViewer;
        ShareWindow share;

        // 사진 정보(EXIF) 칸
        readonly Grid exifRows = new Grid();
        readonly StackPanel albumList = new StackPanel();
        readonly Border exifBox;
        readonly TimelineStrip timeline = new TimelineStrip();
        TreeViewItem dropNode;
        Border timelineRow, pinTab, folderTab;
        bool timelineFolderMode;
        string virtualTitle;
        int extrasToken;
        string listTitle = L.T("브릭뷰");
        readonly List<UIElement> listOnly = new List<UIElement>();
        Grid body;
        bool editMode, editDirty;
        bool timelineWasShown;
        readonly EditPane editPane = new EditPane { Visibility = Visibility.Collapsed };
        readonly Border gridHome = new Border();
        bool viewMode;
        readonly ViewPane viewPane = new ViewPane { Visibility = Visibility.Collapsed };
        readonly StackPanel viewTools = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        FlatButton backBtn, forwardBtn, upBtn, viewBtn, editBtn, moreBtn, timelineBtn, previewBtn, dateBtn, organizeBtn;
        string viewGlyph;
        DockPanel previewPane;
        DockPanel thumbArea;
        string afterLoadStatus;
        GridSplitter previewSplitter;
        ColumnDefinition previewSplitCol;
        const string AlbumDragFormat = "BrickViewAlbum";
        Point albumPressAt;
        Album albumPressed;
        bool albumDragged;
        TextBlock pinText;
        const int TimelineFolderMax = 5000;
        int timelineScanToken;
        const int FolderShots = 2;
        string previewPath;
        bool previewReduced;
        int previewLoaded;
        const int AllBelowMax = 50000;
        readonly FlatButton[] sizeBtns = new FlatButton[3];
        /// <summary>
        /// Keys are compared ordinally ignoring case, so names differing only in letter case share
        /// one count.
        /// </summary>
        readonly Dictionary<string, int> albumCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Construction order matters: ApplyPreviewVisible needs previewPane, previewSplitter,
        /// previewSplitCol and previewCol, so it runs only after the body is fully built.
        /// </summary>
        public MainWindow(string startArg)
        {
            Settings s = Settings.Current;
            Title = L.T("브릭뷰");
            FontFamily = UI.Text;
            FontSize = 12;
            Width = s.WindowWidth;
            Height = s.WindowHeight;
            MinWidth = 700;
            MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (s.Maximized) WindowState = WindowState.Maximized;
            Background = UI.Canvas;
            Foreground = UI.Ink;

            DockPanel root = new DockPanel { Background = UI.Canvas };
            Border toolbar = BuildToolbar(); DockPanel.SetDock(toolbar, Dock.Top); root.Children.Add(toolbar);
            Border timelineRow = BuildTimelineRow(); DockPanel.SetDock(timelineRow, Dock.Top); root.Children.Add(timelineRow);

            statusInfo.Foreground = statusSel.Foreground = statusTotal.Foreground = UI.Sub;
            Border statusbar = new Border { Background = UI.Canvas, Height = 24 };
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(statusInfo); sp.Children.Add(statusSel); sp.Children.Add(statusTotal);
            statusbar.Child = sp;
            DockPanel.SetDock(statusbar, Dock.Bottom); root.Children.Add(statusbar);

            body = new Grid();
            // Saved widths below 120 are raised to 120, and MinWidth 80 limits how far a splitter
            // can shrink the column later.
            treeCol = new ColumnDefinition { Width = new GridLength(Math.Max(120, s.TreeWidth)), MinWidth = 80 };
            previewCol = new ColumnDefinition { Width = new GridLength(Math.Max(120, s.PreviewWidth)), MinWidth = 80 };
            // The body columns are 0 tree, 1 fixed 5 px splitter, 2 star-sized thumbnails (at
            // least 200), 3 preview splitter and 4 preview, matching the column numbers passed to
            // AddSplitter and Grid.SetColumn.
            body.ColumnDefinitions.Add(treeCol);
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 200 });
            previewSplitCol = new ColumnDefinition { Width = new GridLength(5) };
            body.ColumnDefinitions.Add(previewSplitCol);
            body.ColumnDefinitions.Add(previewCol);
            body.Children.Add(BuildLeftPane());
            AddSplitter(body, 1);

            thumbArea = new DockPanel();
            Border addressRow = BuildAddressRow();
            DockPanel.SetDock(addressRow, Dock.Top);
            thumbArea.Children.Add(addressRow);
            thumbArea.Children.Add(grid);
            gridHome.Child = thumbArea;
            Grid.SetColumn(gridHome, 2);
            body.Children.Add(gridHome);

            previewSplitter = AddSplitter(body, 3);
            previewPane = new DockPanel { Background = Brushes.White };
            Border caption = new Border
            {
                Background = UI.Brush("#444444"),
                Child = previewName
            };
            DockPanel.SetDock(caption, Dock.Bottom);
            previewPane.Children.Add(caption);
            exifBox = new Border
            {
                Child = exifRows,
                Background = UI.Canvas,
                BorderBrush = UI.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(8, 4, 8, 8),
                Padding = new Thickness(12, 8, 12, 9),
                Visibility = Visibility.Collapsed
            };
            exifRows.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            exifRows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            DockPanel.SetDock(exifBox, Dock.Bottom);
            previewPane.Children.Add(exifBox);
            previewPane.Children.Add(preview);
            previewPane.SizeChanged += (o, e) => PreviewResized();
            Grid.SetColumn(previewPane, 4);
            body.Children.Add(previewPane);
            RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.HighQuality);

            // All three children share the same cell and later children draw on top. viewPane and
            // editPane start Collapsed, so the body shows until one of them is made visible.
            Grid shell = new Grid();
            shell.Children.Add(body);
            shell.Children.Add(viewPane);
            shell.Children.Add(editPane);
            root.Children.Add(shell);
            Content = root;
            ApplyPreviewVisible();

            viewPane.CloseRequested += ExitView;
            viewPane.DeleteRequested += DeleteSelected;
            viewPane.EditRequested += ShowEdit;
            viewPane.DecorateRequested += ShowDecorate;
            // The slideshow flag is passed as the first argument and its negation as the second:
            // true gives (true, false) and false gives (false, true).
            viewPane.WindowRequested += delegate(bool slideshow) { OpenViewerWindow(slideshow, !slideshow); };
            viewPane.CurrentChanged += delegate
            {
                FileItem c = viewPane.Current;
                // In view mode the grid selection follows the photo shown in the view pane, so
                // leaving view mode lands on that photo.
                if (viewMode && c != null) grid.SelectPath(c.FullPath);
            };
            viewPane.InfoChanged += delegate
            {
                if (!viewMode) return;
                statusInfo.Text = viewPane.Info;
                FileItem c = viewPane.Current;
                Title = L.T("브릭뷰") + " - " + (c != null ? c.Name : "");
            };
            editPane.ExitRequested += ExitEdit;
            // Returns a path only when exactly one item is selected and it is not a folder; zero,
            // several, or a folder give null.
            editPane.PickedPhoto = delegate
            {
                List<FileItem> items = grid.SelectedItems;
                return items.Count == 1 && !items[0].IsFolder ? items[0].FullPath : null;
            };
            editPane.StatusChanged += delegate(string t) { if (editMode) statusInfo.Text = t; };
            // When the edit pane returns to thumbnails, any reload deferred by FilesChanged
            // (editDirty) runs now, before focus goes back to the grid.
            editPane.ViewChanged += delegate(bool thumbs)
            {
                UpdateButtons();
                if (thumbs)
                {
                    if (editDirty) { editDirty = false; Reload(); }
                    grid.FocusGrid();
                }
            };
            editPane.FilesChanged += delegate
            {
                // A reload is done at once only if thumbnails are visible; otherwise editDirty
                // defers it until ViewChanged reports thumbs.
                if (editPane.ThumbsShown) Reload(); else editDirty = true;
            };

            grid.ThumbSize = s.ThumbSize;
            grid.SelectionChanged += OnSelectionChanged;
            grid.Activated += OnActivated;
            grid.ZoomRequested += delegate(int d)
            {
                // Each zoom step moves the slider by 20, clamped to its 60–400 range; for example,
                // at 390 with d = 1 the sum 410 is clamped to 400.
                slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, slider.Value + d * 20));
            };
            grid.Menu = BuildGridMenu();
            grid.DragFinished += delegate(bool moved) { if (moved) Reload(); };

            grid.ShowDates = s.ShowThumbDate;
            dateBtn.Lit = grid.ShowDates;

            slider.Value = s.ThumbSize;
            UpdateSizeButtons();
            // grid.ThumbSize is updated at once for live feedback, while the heavier
            // ApplyThumbSize waits for sizeTimer.
            slider.ValueChanged += delegate
            {
                grid.ThumbSize = (int)slider.Value;
                UpdateSizeButtons();
                sizeTimer.Stop();
                sizeTimer.Start();
            };
            sizeTimer.Tick += delegate
            {
                sizeTimer.Stop();
                ApplyThumbSize((int)slider.Value);
            };

            previewTimer.Tick += delegate { previewTimer.Stop(); LoadPreview(); };

            // 폴더 글씨 클릭: 이미 선택된 폴더는 누르면 펼치거나 접는다.
            TreeViewItem pressedNode = null;
            // Only a press on an already-selected header is remembered. Double clicks are marked
            // handled, so they neither toggle nor reach the tree.
            tree.PreviewMouseLeftButtonDown += delegate(object o, MouseButtonEventArgs e)
            {
                pressedNode = null;
                TreeViewItem node = HeaderNodeFrom(e.OriginalSource as DependencyObject);
                if (node == null) return;
                if (e.ClickCount > 1) { e.Handled = true; return; }
                if (node.IsSelected) pressedNode = node;
            };
            // A click that both starts and ends on the same selected header counts as a re-click.
            // A first click on another node is handled by SelectedItemChanged instead.
            tree.PreviewMouseLeftButtonUp += delegate(object o, MouseButtonEventArgs e)
            {
                TreeViewItem node = HeaderNodeFrom(e.OriginalSource as DependencyObject);
                if (node != null && ReferenceEquals(node, pressedNode))
                {
                    string tag = node.Tag as string;
                    // While virtualTitle is set, re-clicking the selected folder navigates to it
                    // again instead of toggling its expansion.
                    if (virtualTitle != null && tag != null)
                    {
                        Navigate(tag, true, null, false);
                    }
                    else if (node.HasItems)
                    {
                        node.IsExpanded = !node.IsExpanded;
                    }
                }
                pressedNode = null;
            };
            // Selecting a node always expands it. Navigate runs when the node's folder differs
            // from currentFolder ignoring case, or when virtualTitle is set even for the same
            // folder.
            tree.SelectedItemChanged += delegate(object o, RoutedPropertyChangedEventArgs<object> e)
            {
                TreeViewItem node = e.NewValue as TreeViewItem;
                if (syncingTree || node == null) return;
                string tag = node.Tag as string;
                node.IsExpanded = true;
                if (tag != null && (virtualTitle != null || !string.Equals(tag, currentFolder, StringComparison.OrdinalIgnoreCase)))
                    Navigate(tag, true, null, false);
            };
            // Runs on every activation, so album and timeline data edited outside the window are
            // refreshed. A full album rebuild happens only when SyncWithRoot returns true;
            // otherwise the albums are just recounted.
            Activated += delegate
            {
                if (!timelineFolderMode) timeline.Reload(false, null);
                if (Albums.SyncWithRoot()) RebuildAlbums();
                else CountAlbums(Albums.All.ToList());
            };

            // DecodeSizeFor reads this window's DPI, so the decode size is set on Loaded before
            // the tree is built and the first Navigate runs.
            Loaded += delegate
            {
                ThumbService.DecodeSize = DecodeSizeFor(s.ThumbSize);
                BuildTree();
                string start = startArg;
                // The start path falls back from startArg to LastFolder to the user's Pictures
                // folder, and each candidate must exist as a directory or a file.
                if (string.IsNullOrEmpty(start) || (!Directory.Exists(start) && !File.Exists(start)))
                    start = s.LastFolder;
                if (string.IsNullOrEmpty(start) || (!Directory.Exists(start) && !File.Exists(start)))
                    start = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                // When the start path is a file, its full path is kept in pendingViewer while
                // Navigate still receives the path as given.
                if (File.Exists(start)) pendingViewer = Path.GetFullPath(start);
                Navigate(start, true, null, true);
                grid.FocusGrid();
            };

            Closing += delegate(object o, System.ComponentModel.CancelEventArgs e)
            {
                // A busy edit run blocks closing: the run is cancelled and the close is refused,
                // so the user must close again after it stops.
                if (editPane.Busy)
                {
                    editPane.CancelRun();
                    statusInfo.Text = L.T("변환을 멈추는 중입니다. 멈춘 뒤에 다시 닫아 주세요.");
                    e.Cancel = true;
                    return;
                }
                // If LeaveDecorate returns false, the close is cancelled before anything is saved.
                if (!editPane.LeaveDecorate()) { e.Cancel = true; return; }
                editPane.SaveOptions();
                SaveState();
                // AllowClose is set before Close so the share window, which may refuse to close on
                // its own, closes together with this window.
                if (share != null) { share.AllowClose = true; share.Close(); }
            };

            UpdateButtons();
        }
        /// <summary>
        /// Takes the larger of the thumbnail size and the last entry of ThumbPresets, scales it by
        /// the horizontal DPI factor, and rounds. For example, a last preset of 240 at 150% scaling
        /// gives 360 for a thumbnail size of 150.
        /// </summary>
        int DecodeSizeFor(int thumbSize)
        {
            return (int)Math.Round(
                Math.Max(thumbSize, ThumbPresets[ThumbPresets.Length - 1]) * VisualTreeHelper.GetDpi(this).DpiScaleX);
        }

        /// <summary>
        /// Width and height are stored only in the Normal state, so a maximized or minimized size
        /// never replaces the restored size.
        /// </summary>
        void SaveState()
        {
            Settings s = Settings.Current;
            s.Maximized = WindowState == WindowState.Maximized;
            if (WindowState == WindowState.Normal)
            {
                s.WindowWidth = ActualWidth;
                s.WindowHeight = ActualHeight;
            }
            s.TreeWidth = treeCol.ActualWidth;
            // The preview width is skipped while the preview is hidden, because its column is then
            // 0 wide.
            if (s.ShowPreview && previewCol.ActualWidth > 0) s.PreviewWidth = previewCol.ActualWidth;
            s.LastFolder = currentFolder;
            // In edit or view mode the timeline row's visibility reflects that mode, so the state
            // remembered in timelineWasShown is saved instead.
            s.ShowTimeline = editMode || viewMode ? timelineWasShown
                : timelineRow.Visibility == Visibility.Visible;
            s.ShowThumbDate = grid.ShowDates;
            s.Save();
        }

        /// <summary>
        /// Adds a non-focusable 5 px splitter that stretches across the given column and returns it
        /// so its visibility can be switched later.
        /// </summary>
        static GridSplitter AddSplitter(Grid body, int column)
        {
            GridSplitter sp = new GridSplitter
            {
                Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = UI.Brush("#E4E4E4"), Focusable = false
            };
            Grid.SetColumn(sp, column);
            body.Children.Add(sp);
            return sp;
        }
        /// <summary>
        /// Hiding also sets the splitter column width and the preview MinWidth to 0; otherwise
        /// MinWidth 80 would keep an empty preview column open.
        /// </summary>
        void ApplyPreviewVisible()
        {
            bool show = Settings.Current.ShowPreview;
            previewPane.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            previewSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            previewSplitCol.Width = new GridLength(show ? 5 : 0);
            previewCol.MinWidth = show ? 80 : 0;
            previewCol.Width = new GridLength(show ? Math.Max(120, Settings.Current.PreviewWidth) : 0);
        }
        /// <summary>
        /// The current width is stored before hiding, so showing the pane again restores the width
        /// the user left it at.
        /// </summary>
        void TogglePreview()
        {
            Settings s = Settings.Current;
            if (s.ShowPreview) s.PreviewWidth = previewCol.ActualWidth;
            s.ShowPreview = !s.ShowPreview;
            ApplyPreviewVisible();
            UpdateButtons();
            // 사진 한 장을 다시 푼다
            if (s.ShowPreview) { previewTimer.Stop(); previewTimer.Start(); }
        }

        /// <summary>
        /// With showLabel the button shows the label text; otherwise it is icon-only and the label
        /// becomes its tooltip. Buttons flagged needsSelection are collected in needSelection.
        /// </summary>
        FlatButton ToolButton(Panel panel, string glyph, string label, Action click, bool needsSelection, bool mirror, bool showLabel = false)
        {
            FlatButton b = showLabel
                ? new FlatButton(glyph, label, 18, mirror, true)
                : new FlatButton(glyph, null, 18, mirror, false)
                {
                    ToolTip = label, Padding = new Thickness(9, 7, 9, 7), CornerRadius = new CornerRadius(8)
                };
            b.Click += click;
            panel.Children.Add(b);
            // The button whose label equals L.T("한장씩") is kept as viewBtn, together with its glyph
            // in viewGlyph.
            if (label == L.T("한장씩")) { viewBtn = b; viewGlyph = glyph; }
            if (needsSelection) needSelection.Add(b);
            return b;
        }
        // 세로선 — 기능이 달라지는 자리마다 한 줄
        static Border ToolSeparator(Panel panel)
        {
            Border line = new Border
            {
                Width = 1, Background = UI.Brush("#D4D4D0"),  // 메뉴 구분선보다 진하게 — 묶음 사이가 보여야 한다
                Margin = new Thickness(9, 9, 9, 9)
            };
            panel.Children.Add(line);
            return line;
        }
        // 그림을 고치는 것들 — 폴더 목록에서는 그 뜻이 없어 감춘다
        void ShowListOnlyTools(bool show)
        {
            foreach (UIElement e in listOnly)
                e.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }


    }
}
