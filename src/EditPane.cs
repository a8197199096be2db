/*
 * Runs a photo editor with two halves. The left column holds six settings pages, the
 * Apply/Cancel/Save row and a bin of files for batch work. The right side shows a live preview,
 * with a crop or level overlay on top. Menu widgets never write straight into the options. Each
 * widget registers a commit closure, Collect runs those closures into `o`, and every change
 * restarts a 350 ms timer that leads to RenderPreview. RenderPreview renders on a background STA
 * thread and uses a token to drop stale results. Apply stores the readings as a base (MarkBase);
 * leaving a page or opening another photo with readings that differ from that base restores them.
 * Save writes a new copy beside the original, the batch run writes every bin file to computed
 * output paths, the date batch stamps shooting dates, and the decorate page hosts a DecorateWindow
 * in place of the preview.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ImageViewer
{
    /// <summary>
    /// The photo-edit tool: the settings pages on the left (size, crop, color,
    /// rotate, save settings, decorate), a big preview on the right, and a bin of
    /// photos for batch conversion under the menu.
    /// </summary>
    internal sealed class EditPane : Grid
    {
        /// <summary>
        /// Nine placement labels in reading order: the top row from left to right, then the middle
        /// row, then the bottom row.
        /// </summary>
        private static readonly string[] Positions = { L.T("상단 왼쪽"), L.T("상단 가운데"), L.T("상단 오른쪽"), L.T("가운데 왼쪽"), L.T("정중앙"), L.T("가운데 오른쪽"), L.T("하단 왼쪽"), L.T("하단 가운데"), L.T("하단 오른쪽") };
        /// <summary>
        /// The index of this array is what ResizeAxis and PortraitAxis store: 0 long side, 1 short
        /// side, 2 width, 3 height. The 1920/1280/1024/800 preset buttons rely on index 0 being the
        /// long side.
        /// </summary>
        private static readonly string[] Axes = { L.T("긴 쪽"), L.T("짧은 쪽"), L.T("가로"), L.T("세로") };
        /// <summary>
        /// Quick picks for ColorBox's editable dropdown; typed text that ColorConverter can parse
        /// works as well.
        /// </summary>
        private static readonly string[] ColorPresets = { "#FFFFFF", "#000000", "#808080", "#FF0000", "#FFD400", "#0078D7", "#1E8E3E" };
        private static readonly Brush lineBrush = UI.Brush("#D5D5D5");
        private static readonly Brush noteBrush = UI.Brush("#777777");
        /// <summary>
        /// Index-aligned with CropRatioValues; cropRatioIdx and the ratio combo's SelectedIndex
        /// both point into these two arrays.
        /// </summary>
        private static readonly string[] CropRatioNames =
            { L.T("자유롭게"), L.T("원본 비율"), "1 : 1", "4 : 3", "3 : 2", "16 : 9", "5 : 4", L.T("직접 입력") };
        // 0 = free; 1 = original (taken from the shown image); 7 = custom;
        // M x N = fixed, turned upright when "세로로 길게" is ticked.
        private static readonly double[] CropRatioValues = { 0, 0, 1, 4.0 / 3, 3.0 / 2, 16.0 / 9, 5.0 / 4, 0 };

        /// <summary>
        /// Read once in the constructor and written by SaveOptions and at the start of every batch
        /// run.
        /// </summary>
        private static string OptionsFile { get { return AppPaths.Data("edit.ini"); } }
        private static string PresetDir { get { return AppPaths.Data("presets"); } }
        /// <summary>
        /// These numbers must match the Section indexes used in BuildMenu: 0 resize, 1 crop, 2
        /// color, 3 rotate, 4 output (PageOutput, declared further down), 5 decorate.
        /// </summary>
        private const int PageCrop = 1, PageTurn = 3, PageDecor = 5;

        public event Action ExitRequested;
        /// <summary>The viewer listens to this so its "Decorate" button can hide and show.</summary>
        public event Action<bool> ViewChanged;
        /// <summary>
        /// Derived from the host's visibility, so ShowThumbs can compare it with the requested view
        /// and raise ViewChanged only on a real switch.
        /// </summary>
        public bool ThumbsShown { get { return ThumbHost.Visibility == Visibility.Visible; } }
        /// <summary>The decorator, while one is open.</summary>
        private DecorateWindow decor;
        /// <summary>
        /// Cache of the last decode. RenderPreview reuses it while the path matches, replaces it on
        /// the UI thread after each render, and clears it after a failed render so the next one
        /// decodes again.
        /// </summary>
        private EditEngine.Decoded decoded;
        /// <summary>
        /// Per-photo edits: quarter turns, flip, straightening angle and a crop rectangle stored as
        /// fractions of the shown image. Open replaces it with a fresh instance whenever another
        /// photo is opened.
        /// </summary>
        private PhotoEdit pe = new PhotoEdit();
        /// <summary>
        /// Describes the last completed render, not the wanted one: true only when that render was
        /// the uncropped crop-page view and produced a bitmap. SelectPage compares it with the
        /// wanted stage to decide whether to re-render.
        /// </summary>
        private bool shownCropStage;
        /// <summary>
        /// After Apply on the crop page the preview shows the cropped result instead of the framing
        /// stage. Changing page, opening a photo, cancelling, undoing a rotate or changing the
        /// ratio clears it again.
        /// </summary>
        private bool cropApplied;
        public event Action FilesChanged;
        public event Action<string> StatusChanged;
        /// <summary>
        /// The live options. Widgets reach it only when Collect runs the commit closures, so
        /// between collects it may lag behind what the menu shows.
        /// </summary>
        private EditOptions o = new EditOptions();
        // What was last applied.
        private EditOptions baseO;
        private PhotoEdit basePe;
        private FlatButton listBtn;
        private FlatButton canvasBtn;
        private Button applyBtn;
        private Button cancelBtn;
        private Button runButton;
        private int selectedPage;
        /// <summary>
        /// State of the most recent preview request. Track pushes the previous one onto undo when
        /// the key changes.
        /// </summary>
        private State last;
        private string currentFile;
        /// <summary>
        /// Bumped when each render starts and when the photo is cleared. A finished render whose
        /// token is no longer current is thrown away.
        /// </summary>
        private int previewToken;
        /// <summary>
        /// Only one render runs at a time. A request that arrives meanwhile sets renderAgain, and
        /// the completion callback starts one more render with the newest readings.
        /// </summary>
        private bool rendering;
        private bool renderAgain;
        /// <summary>
        /// Set while BuildMenu creates widgets, so their change events don't schedule renders,
        /// start the decorator or mark a new base.
        /// </summary>
        private bool building;
        private bool running;
        /// <summary>
        /// Written on the UI thread and polled by the batch loop on its worker thread.
        /// </summary>
        private volatile bool cancel;
        /// <summary>
        /// Parsed from XAML on first use and shared by every film tile.
        /// </summary>
        private static Style filmTileStyle;
        /// <summary>
        /// The date widgets are kept in fields because BuildMenu recreates them, and DateBatch must
        /// read the current set.
        /// </summary>
        private TextBox dateYear;
        private ComboBox dateMonth;
        private ComboBox dateDay;
        private CheckBox dateOnlyMissing;
        private Button[] dateButtons;
        private readonly StackPanel menu = new StackPanel();
        /// <summary>
        /// Each item is a ListBoxItem whose Tag holds the file path; BinFiles reads the paths back
        /// from the tags.
        /// </summary>
        private readonly ListBox bin = new ListBox
        {
            SelectionMode = SelectionMode.Extended, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, AllowDrop = true,
        };
        private readonly TextBlock binTitle = new TextBlock
        {
            FontSize = 12, Foreground = UI.Sub, VerticalAlignment = VerticalAlignment.Center,
        };
        private readonly TextBlock binHint = new TextBlock
        {
            Text = L.T("여러 장을 한꺼번에 바꾸려면\n썸네일을 여기로 끌어다 놓으세요."),
            TextAlignment = TextAlignment.Center, Foreground = UI.Brush("#999999"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        private readonly ProgressBar progress = new ProgressBar
        {
            Height = 10, Minimum = 0, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed,
        };
        /// <summary>
        /// One closure per widget, copying its reading into `o` (or into a field such as filmSel).
        /// BuildMenu clears and refills the list, and Collect runs the closures in creation order.
        /// </summary>
        private readonly List<Action> commits = new List<Action>();
        /// <summary>
        /// Keyed by page index. Only resize, crop, color and rotate (0 to 3) register entries, and
        /// a page without one hides Apply and Cancel.
        /// </summary>
        private readonly Dictionary<int, Action> applyActs = new Dictionary<int, Action>();
        private readonly Dictionary<int, Action> cancelActs = new Dictionary<int, Action>();
        /// <summary>
        /// Buttons that SetRunning greys out during a save or batch: the Apply/Cancel/Save row plus
        /// the two decorate buttons tagged "decor".
        /// </summary>
        private readonly List<Button> actionButtons = new List<Button>();
        private readonly StatusLine status = new StatusLine();
        /// <summary>
        /// A debounce timer: each Touch restarts it, so the preview renders 350 ms after the last
        /// change rather than on every slider tick.
        /// </summary>
        private readonly DispatcherTimer previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        /// <summary>
        /// Three columns, so the six page tabs sit in two rows.
        /// </summary>
        private readonly UniformGrid tabBar = new UniformGrid { Columns = 3 };
        /// <summary>
        /// DownOnly lets a large preview shrink to fit but never enlarges a small one beyond its
        /// pixel size.
        /// </summary>
        private readonly Image photo = new Image
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Margin = new Thickness(16),
        };
        private readonly TextBlock tabTitle = new TextBlock
        {
            FontWeight = FontWeights.Bold, FontSize = 13,
            Margin = new Thickness(27, 10, 12, 0),
        };
        private readonly TextBlock caption = new TextBlock
        {
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(10, 0, 10, 0),
        };
        private readonly TextBlock hint = new TextBlock
        {
            Text = L.T("편집할 사진이 없습니다.\n\n'썸네일'에서 사진을 두 번 누르거나\n아래 칸의 사진을 누르면 여기에 뜹니다."),
            TextAlignment = TextAlignment.Center, Foreground = UI.Brush("#BBBBBB"),
            FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        private readonly DockPanel canvasHost = new DockPanel { Background = UI.Brush("#3C3C3C") };
        /// <summary>The album pane: the same grid, swapped in over the preview.</summary>
        public readonly Border ThumbHost = new Border { Visibility = Visibility.Collapsed };
        private readonly ScrollViewer menuScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        private readonly Border decorHost = new Border
        {
            Visibility = Visibility.Collapsed, Background = Brushes.White,
        };
        /// <summary>
        /// Draws the crop frame or the level guide over the photo. Its Changed event feeds the
        /// frame back into pe.
        /// </summary>
        private readonly CropOverlay overlay = new CropOverlay();
        /// <summary>
        /// Default custom ratio 4 : 5. Only positive whole numbers typed into the boxes replace
        /// these values.
        /// </summary>
        private int cropCustomW = 4, cropCustomH = 5;
        /// <summary>
        /// Both come from RenderInfo's output size, and both are 0 after a failed render, which
        /// also blocks ApplyCropRatio.
        /// </summary>
        private int shownW, shownH;             // preview size after the last render
        /// <summary>
        /// Refilled by every BuildColor. RenderPreview assigns the film samples into whichever
        /// images exist at that moment.
        /// </summary>
        private readonly Image[] filmImages = new Image[EditOptions.FilmNames.Length];
        /// <summary>
        /// filmThumbs and originalBmp are drawn once per photo; extrasFor records which photo they
        /// belong to.
        /// </summary>
        private BitmapSource[] filmThumbs;
        private BitmapSource originalBmp;
        private string extrasFor;
        /// <summary>
        /// While the compare link is held, heldBmp keeps the edited preview, and a render that
        /// finishes during the hold lands there instead of on screen.
        /// </summary>
        private bool comparing;
        private BitmapSource heldBmp;
        /// <summary>
        /// Index of the ticked film tile, copied into o.Film by a commit.
        /// </summary>
        private int filmSel;
        private bool pendingRatio;                   // a fresh choice waiting for its preview
        private int cropRatioIdx;                   // remembered across visits, like the other tools
        private bool cropPortrait;
        /// <summary>
        /// Previous preview states, oldest first, capped at 60 by Track.
        /// </summary>
        private readonly List<State> undo = new List<State>();
        private readonly TextBlock undoLink = new TextBlock
        {
            Text = L.T("되돌리기"), Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
        };

        /// <summary>
        /// Builds the left column before BuildMenu runs, because SelectPage (called from BuildMenu)
        /// needs applyBtn, cancelBtn, saveBtn and bottomBorder to exist.
        /// </summary>
        public EditPane()
        {
            // A missing or unreadable options file leaves the defaults of a new EditOptions in
            // place.
            try { IniStore.Load(o, OptionsFile); } catch { }
            if (o.SubFolder == "output") o.SubFolder = "brick";
            // No widget writes Prefix or NumberMode, so the values set here stay in `o` and are
            // what SaveOptions writes back.
            o.Prefix = "";                                          // 앞에 붙이기는 닫음
            // The suffix box's commit uses the same fallback when it is blank.
            if (string.IsNullOrWhiteSpace(o.Suffix)) o.Suffix = L.T("_편집");
            o.NumberMode = 0;                               // 번호 붙이기는 닫음
            // Fixed 340-pixel menu column; the preview takes the rest.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var menuPanel = BuildLeft();
            Children.Add(menuPanel);

            var bottom = new DockPanel { Background = UI.Brush("#2E2E2E"), Height = 28 };
            var exifLink = new TextBlock
            {
                Text = L.T("촬영 정보"), Foreground = UI.Brush("#8FD9BE"), Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
            };
            exifLink.MouseLeftButtonUp += (s, e) => ShowExif();
            DockPanel.SetDock(exifLink, Dock.Right);
            bottom.Children.Add(exifLink);
            // 꾹 누르면 손대기 전의 사진이 잠깐 나옵니다.
            var compare = new TextBlock
            {
                Text = L.T("원본 비교"), Foreground = UI.Brush("#8FD9BE"), Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0),
                ToolTip = L.T("누르고 있는 동안 손대기 전의 사진을 보여 줍니다."),
            };
            // Pressing swaps the untouched render in. This is refused before the photo's first
            // render has produced originalBmp and while the crop stage is shown.
            compare.MouseLeftButtonDown += (s, e) =>
            {
                if (originalBmp == null || photo.Source == null || shownCropStage) return;
                comparing = true;
                heldBmp = (BitmapSource)photo.Source;
                photo.Source = originalBmp;
                overlay.Mode = CropOverlay.None;                // the stage mode would reach for the old size
                // Capturing the mouse makes the release arrive here even if the pointer has left
                // the link.
                compare.CaptureMouse();
            };
            // Both MouseLeftButtonUp and LostMouseCapture can reach this, and ReleaseMouseCapture
            // itself raises LostMouseCapture. Clearing `comparing` first makes the second call
            // return at once.
            Action endCompare = () =>
            {
                if (!comparing) return;
                comparing = false;
                photo.Source = heldBmp;
                heldBmp = null;
                compare.ReleaseMouseCapture();
                UpdateOverlay();                   // the photo may have moved while held
            };
            compare.MouseLeftButtonUp += (s, e) => endCompare();
            compare.LostMouseCapture += (s, e) => endCompare();   // focus left mid-hold
            DockPanel.SetDock(compare, Dock.Right);
            bottom.Children.Add(compare);
            undoLink.ToolTip = L.T("방금 바꾼 것을 하나씩 되돌립니다.");
            undoLink.MouseLeftButtonUp += (s, e) => Undo();
            DockPanel.SetDock(undoLink, Dock.Right);
            bottom.Children.Add(undoLink);
            UpdateUndoLink();
            bottom.Children.Add(caption);
            DockPanel.SetDock(bottom, Dock.Bottom);
            canvasHost.Children.Add(bottom);

            var stage = new Grid();
            stage.Children.Add(photo);
            stage.Children.Add(overlay);
            stage.Children.Add(hint);
            // Copies the frame (as fractions) into pe. This makes a dragged crop part of KeyOf, so
            // it counts as a pending change until applied.
            overlay.Changed += () =>
            {
                pe.HasCrop = overlay.HasRect;
                pe.CropX = overlay.Rect.X; pe.CropY = overlay.Rect.Y;
                pe.CropW = overlay.Rect.Width; pe.CropH = overlay.Rect.Height;
                UpdateCropCaption();
            };
            canvasHost.Children.Add(stage);
            RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.HighQuality);
            stage.Background = Brushes.Transparent;   // so clicks on the whole panel (not just the image) land here
            // Double-clicking the preview switches to the album, except on the crop page and when
            // no photo is open.
            stage.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount != 2 || selectedPage == PageCrop || currentFile == null) return;
                e.Handled = true;
                ShowThumbs(true);
            };
            var mainStack = new Grid();
            mainStack.Children.Add(canvasHost);
            mainStack.Children.Add(decorHost);
            mainStack.Children.Add(ThumbHost);
            Grid.SetColumn(mainStack, 1);
            Children.Add(mainStack);

            // One-shot: the timer stops itself before rendering, so it fires once per burst of
            // changes.
            previewTimer.Tick += (s, e) => { previewTimer.Stop(); RenderPreview(); };
            // Every status text is forwarded to whoever listens on StatusChanged.
            status.Changed = t => { if (StatusChanged != null) StatusChanged(t); };

            // BuildMenu creates the pages and, through SelectPage, sets the footer buttons;
            // UpdateBin then writes the bin title and empty hint.
            BuildMenu();
            UpdateBin();
        }

        /// <summary>The left column: view buttons, the tab bar, the pages, and the
        /// Apply/Cancel/Save row with the batch bin fixed at the bottom.</summary>
        private FrameworkElement BuildLeft()
        {
            // The DockPanel fills its last child (menuScroll), so the top buttons, tabs, footer
            // and title are all added before it.
            var left = new DockPanel { Background = UI.Canvas };
            var exitBtn = TopButton("M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4 M16 17l5-5-5-5 M21 12H9", L.T("편집 종료"), L.T("편집을 마치고 사진 목록으로 돌아갑니다."));
            exitBtn.Click += () => { if (ExitRequested != null) ExitRequested(); };
            listBtn = TopButton("M3 3h7v7H3z M14 3h7v7h-7z M14 14h7v7h-7z M3 14h7v7H3z", L.T("썸네일"), L.T("폴더의 사진을 보고 고릅니다. 두 번 누르면 편집 화면에 열리고, 아래 칸에 끌어다 놓으면 여러 장 변환에 추가됩니다."));
            listBtn.Click += () => ShowThumbs(true);
            canvasBtn = TopButton("M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M10 8.5a1.5 1.5 0 1 1-3 0a1.5 1.5 0 1 1 3 0z M21 15l-5-5L5 21", L.T("편집 화면"), L.T("지금 편집하는 사진을 봅니다."));
            // If the album is showing and a photo is picked there, that photo is opened fresh
            // (color reset) when it differs from the current one, or when a copy has been saved
            // since opening. Otherwise the view just switches back to editing.
            canvasBtn.Click += () =>
            {
                string picked = ThumbsShown && PickedPhoto != null ? PickedPhoto() : null;
                bool same = picked != null && string.Equals(picked, currentFile, StringComparison.OrdinalIgnoreCase);
                if (picked != null && (!same || savedSince)) { Open(picked, true); return; }
                ShowThumbs(false);
            };
            canvasBtn.Active = true;
            var top = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(4, 8, 4, 4),
            };
            listBtn.Margin = new Thickness(8, 0, 8, 0);
            top.Children.Add(canvasBtn);
            top.Children.Add(listBtn);
            top.Children.Add(exitBtn);
            DockPanel.SetDock(top, Dock.Top);
            left.Children.Add(top);
            var tabs = Look.Card(tabBar, new Thickness(10, 2, 10, 6), new Thickness(4));
            DockPanel.SetDock(tabs, Dock.Top);
            left.Children.Add(tabs);
            DockPanel.SetDock(tabTitle, Dock.Top);

            var footer = new StackPanel { Margin = new Thickness(10, 8, 10, 10) };
            // Apply and Cancel run the current page's entry from applyActs or cancelActs through
            // PageAct.
            applyBtn = ActionBtn(L.T("적용"), true, L.T("이 메뉴에서 정한 것을 오른쪽 사진에 반영합니다. 파일로 남기려면 '저장'을 누르세요."), () => PageAct(applyActs));
            cancelBtn = ActionBtn(L.T("취소"), false, L.T("이 메뉴에서 바꾼 것을 풀고 처음으로 돌립니다."), () => PageAct(cancelActs));
            // On the output page this button saves the options file. Everywhere else it saves a
            // copy of the photo, or the decoration when the decorator is open.
            saveBtn = ActionBtn(L.T("저장"), false, "", () =>
            {
                if (selectedPage == PageOutput)
                {
                    status.Text = SaveOptions() ? L.T("저장 설정을 저장했습니다.") : L.T("저장하지 못했습니다.");
                    return;
                }
                SaveCurrent();
            });
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 18),
            };
            buttons.Children.Add(applyBtn);
            buttons.Children.Add(cancelBtn);
            buttons.Children.Add(saveBtn);
            footer.Children.Add(buttons);

            var binHead = new DockPanel { Margin = new Thickness(2, 0, 0, 3) };
            var binTools = new StackPanel { Orientation = Orientation.Horizontal };
            var removeBtn = new FlatButton("M22 12a10 10 0 1 1-20 0a10 10 0 1 1 20 0z M8 12h8", null, 16, false, false)
            {
                ToolTip = L.T("선택 지우기 — 아래 칸에서 고른 사진을 뺍니다. (Delete)"),
            };
            removeBtn.Click += RemoveSelectedFromBin;
            var clearBtn = new FlatButton("M3 6h18 M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6 M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2 M10 11v6 M14 11v6", null, 16, false, false)
            {
                ToolTip = L.T("모두 지우기 — 아래 칸을 비웁니다. 사진 파일은 지워지지 않습니다."),
            };
            // Ignored while a save or batch runs; only the list is emptied, no file is touched.
            clearBtn.Click += () =>
            {
                if (running) return;
                bin.Items.Clear();
                UpdateBin();
            };
            binTools.Children.Add(removeBtn);
            binTools.Children.Add(clearBtn);
            DockPanel.SetDock(binTools, Dock.Right);
            binHead.Children.Add(binTools);
            binHead.Children.Add(binTitle);
            footer.Children.Add(binHead);

            var binGrid = new Grid();
            binGrid.Children.Add(bin);
            binGrid.Children.Add(binHint);
            var binBox = new Border
            {
                Child = binGrid, Height = 136, Background = Brushes.White,
                BorderBrush = UI.Brush("#CFCFCB"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(2), AllowDrop = true,
            };
            // A WrapPanel with horizontal scrolling disabled lays the thumbnails out in rows and
            // wraps them at the box width.
            bin.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
            ScrollViewer.SetHorizontalScrollBarVisibility(bin, ScrollBarVisibility.Disabled);
            // Selecting exactly one thumbnail opens it in the editor; extended multi-selection
            // only marks items for removal.
            bin.SelectionChanged += (s, e) =>
            {
                if (running || bin.SelectedItems.Count != 1) return;
                Open((string)((ListBoxItem)bin.SelectedItem).Tag);
            };
            bin.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Delete) { RemoveSelectedFromBin(); e.Handled = true; }
            };
            // Accepts only file drops, and only while nothing is running; the yellow background
            // shows that a drop will be taken.
            binBox.DragOver += (s, e) =>
            {
                e.Effects = running || !e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.None : DragDropEffects.Copy;
                binBox.Background = e.Effects == DragDropEffects.None ? Brushes.White : UI.Brush("#FFF4CF");
                e.Handled = true;
            };
            binBox.DragLeave += (s, e) => binBox.Background = Brushes.White;
            // The background is reset first, because DragLeave doesn't fire when the drop lands.
            // Folders are expanded and duplicates skipped in AddToBin.
            binBox.Drop += (s, e) =>
            {
                binBox.Background = Brushes.White;
                e.Handled = true;
                var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (running || dropped == null) return;
                int added = AddToBin(dropped);
                status.Text = added > 0
                    ? L.N(added, "여러 장 변환에 {0}장을 추가했습니다.")
                    : L.T("이미 추가돼 있거나 사진이 아닙니다.");
            };
            footer.Children.Add(binBox);

            runButton = new Button
            {
                Content = RunLabel, Height = 32, Style = Look.Action(false),
                FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 0),
            };
            runButton.Click += (s, e) => RunOrCancel();
            runButton.ToolTip = L.T("위 칸에 추가한 사진을 모두 왼쪽 설정대로 바꿔 '저장 설정'의 폴더에 저장합니다. 원본은 그대로 둡니다.");
            footer.Children.Add(runButton);
            footer.Children.Add(progress);
            bottomBorder = new Border { Child = footer, Background = UI.Canvas };
            // The palette height depends on menuScroll's height, so it is refitted whenever the
            // scroller is resized.
            menuScroll.SizeChanged += (s, e) => FitPalette();
            DockPanel.SetDock(bottomBorder, Dock.Bottom);
            left.Children.Add(bottomBorder);
            left.Children.Add(tabTitle);
            menuScroll.Content = menu;
            left.Children.Add(menuScroll);
            return new Border { Child = left, BorderBrush = UI.Line, BorderThickness = new Thickness(0, 0, 1, 0) };
        }

        /// <summary>Add these files (a dropped folder expands to its images).</summary>
        public int AddToBin(IEnumerable<string> paths)
        {
            // Paths are compared case-insensitively, both against the bin and within this drop, so
            // the same file can never appear twice.
            var have = new HashSet<string>(BinFiles, StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (string p in paths)
            {
                string[] add;
                try
                {
                    // A folder adds only its own files (GetFiles without a search option is not
                    // recursive), sorted by name ignoring case. An unreadable path is skipped.
                    add = Directory.Exists(p)
                        ? Directory.GetFiles(p).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray()
                        : new[] { p };
                }
                catch { continue; }
                foreach (string f in add)
                {
                    // Example: dropping a folder holding a.jpg, B.png and notes.txt, with a.jpg
                    // already in the bin, adds only B.png and returns 1, provided ImageLoader
                    // accepts .png.
                    if (!ImageLoader.IsImage(f) || !File.Exists(f) || !have.Add(f)) continue;
                    bin.Items.Add(MakeBinItem(f));
                    added++;
                }
            }
            UpdateBin();
            return added;
        }

        private ListBoxItem MakeBinItem(string file)
        {
            var img = new Image { Width = 68, Height = 51, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            var item = new ListBoxItem
            {
                Content = img, Tag = file, ToolTip = file,
                Padding = new Thickness(2), Margin = new Thickness(1),
            };
            // The setting is read here on the UI thread, before the thumbnail is decoded on the
            // thread pool.
            bool rotate = Settings.Current.AutoRotate;
            Task.Run(() =>
            {
                try
                {
                    var thumb = ImageLoader.Load(file, 150, rotate, true);
                    // The image is set back on the UI thread. A failed load leaves the tile blank
                    // without an error.
                    Dispatcher.BeginInvoke((Action)(() => img.Source = thumb));
                }
                catch { }
            });
            return item;
        }

        private void RemoveSelectedFromBin()
        {
            if (running) return;
            // The selection is copied first, because removing items changes SelectedItems while it
            // is being enumerated.
            foreach (var sel in bin.SelectedItems.Cast<object>().ToList()) bin.Items.Remove(sel);
            UpdateBin();
        }

        private void UpdateBin()
        {
            int n = bin.Items.Count;
            binTitle.Text = L.T("여러 장 변환 시 여기에 추가") + (n > 0 ? "  (" + L.N(n, "{0}장") + ")" : "");
            binHint.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Largest preview size handed to the renderer for the preview and the compare image. Saves
        /// pass no RenderInfo and render at full size.
        /// </summary>
        private const int PreviewMax = 2200;

        /// <summary>True while a save or a batch is running.</summary>
        public bool Busy { get { return running; } }
        public string CurrentFile { get { return currentFile; } }
        public List<string> BinFiles
        {
            // Builds a new list on every call, in the order the items sit in the bin.
            get { return bin.Items.Cast<ListBoxItem>().Select(i => (string)i.Tag).ToList(); }
        }

        /// <summary>Photos album ↔ editing view.</summary>
        public void ShowThumbs(bool thumbs)
        {
            // Going to the album first has to close the decorator. If the user keeps it open, the
            // editing view stays.
            if (thumbs && !EndDecorate()) thumbs = false;
            listBtn.Active = thumbs;
            canvasBtn.Active = !thumbs;
            if (ThumbsShown != thumbs)
            {
                ThumbHost.Visibility = thumbs ? Visibility.Visible : Visibility.Collapsed;
                // While a decorator is open, decorHost stands in for the preview, so canvasHost
                // stays hidden even in the editing view.
                canvasHost.Visibility = thumbs || decor != null ? Visibility.Collapsed : Visibility.Visible;
                if (ViewChanged != null) ViewChanged(thumbs);
            }
            // 꾸미기 칸이 골라진 채 편집 화면으로 돌아오면 꾸미기를 연다.
            if (!thumbs && !building && selectedPage == PageDecor && decor == null && currentFile != null)
                StartDecorate(currentFile);
        }

        private bool StartDecorate(string file)
        {
            // Nothing starts during a save or batch, for a missing file, or while a decorator is
            // already open.
            if (decor != null || running || file == null || !File.Exists(file)) return false;
            // 꾸며서 저장한 사본이면 원본을 열어 이어 꾸밀지 묻는다.
            Window owner = Window.GetWindow(this);
            try
            {
                string orig = DecorateWindow.OriginalOf(file);
                if (orig != null && Msg.Show(owner,
                    L.F("이 사진은 꾸며서 저장한 사본입니다.\n원본({0})을 열어 전에 꾸민 내용을 이어서 고칠까요?\n\n'아니요'를 누르면 이 사본 위에 새로 꾸밉니다.", Path.GetFileName(orig)),
                    L.T("꾸미기"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    file = orig;
                DecorateWindow d = new DecorateWindow(null, file);
                // The decorator's content is moved into decorHost. Its close request selects page
                // 0, which ends it through SelectPage and EndDecorate.
                decorHost.Child = d.Detach(owner);
                d.CloseRequested += () => SelectPage(0);
                decor = d;
                d.PaletteTitleChanged += UpdateTabTitle;
                AttachPalette();
                decorHost.Visibility = Visibility.Visible;
                canvasHost.Visibility = Visibility.Collapsed;
                status.Text = L.T("꾸미기") + ": " + Path.GetFileName(file);
                return true;
            }
            catch (Exception ex)
            {
                // 열리지 못할 때는 조용히 돌아가지 말고 그 까닭을 보여 준다.
                UI.Log(ex);
                Info(L.T("이 사진은 꾸미기로 열 수 없습니다.") + "\n" + ex.Message);
                return false;
            }
        }

        private bool EndDecorate()
        {
            // True means nothing is left open. False means the decorator refused to let go and the
            // caller must stay where it is.
            if (decor == null) return true;
            if (!decor.ConfirmLeave()) return false;
            DecorateWindow d = decor;
            // The field is cleared before UpdateTabTitle so the title stops showing the palette's
            // name.
            decor = null;
            d.PaletteTitleChanged -= UpdateTabTitle;
            UpdateTabTitle();
            if (paletteHost != null) paletteHost.Child = null;
            decorHost.Child = null;
            decorHost.Visibility = Visibility.Collapsed;
            status.Text = "";
            if (!ThumbsShown) canvasHost.Visibility = Visibility.Visible;
            // Both flags are read before Shutdown. After it, the album list is rebuilt if albums
            // changed, and listeners hear of new files if a copy was saved.
            bool saved = d.Saved, albumsChanged = d.AlbumsChanged;
            d.Shutdown();
            if (albumsChanged)
            {
                MainWindow mw = Window.GetWindow(this) as MainWindow;
                if (mw != null) mw.RebuildAlbumList();
            }
            if (saved) RaiseFilesChanged();
            return true;
        }

        /// <summary>Leaves the decorator (if the user agrees); false if it stays open.</summary>
        public bool LeaveDecorate()
        {
            if (!EndDecorate()) return false;
            if (selectedPage == PageDecor) SelectPage(0);
            return true;
        }

        public bool Decorating { get { return decor != null; } }

        /// <summary>Goes to the decorate page and opens this photo there.</summary>
        public void OpenDecorate(string file)
        {
            // building is raised around SelectPage so the decorator isn't started on the old
            // photo. Open then shows the requested file, and its ShowThumbs(false) starts the
            // decorator on it.
            if (running || !EndDecorate()) return;
            bool was = building;
            building = true;
            SelectPage(PageDecor);
            building = was;
            Open(file);
        }

        /// <summary>Shows this photo in the editor; "fresh" also resets its color settings.</summary>
        public void Open(string file, bool fresh = false)
        {
            // Nothing opens during a save or batch. A change of photo, or a fresh open, first
            // needs the decorator closed.
            if (running) return;
            bool changed = !string.Equals(file, currentFile, StringComparison.OrdinalIgnoreCase);
            if ((changed || fresh) && !EndDecorate()) return;
            if (changed || fresh)
            {
                // A page's readings that weren't applied don't carry over to another photo.
                bool pending = PendingChanged();
                // With unapplied readings, the options go back to the base, so only the shown
                // page's unapplied changes are lost.
                if (pending) o = CopyOf(baseO);     // only the shown page's own readings are lost
                if (fresh)
                {
                    // Collect is only safe without pending readings. After the restore above it
                    // would copy the unapplied widget values straight back into o.
                    if (!pending) Collect();
                    ResetColor(o);              // "fresh" starts the photo's color over
                    // A fresh open also turns off batch rotation and resizing, on top of the color
                    // reset.
                    o.Rotate = false; o.Resize = false;
                }
                savedSince = false;
                // Reopening the same photo fresh keeps lastSaved, so "편집한 사진으로 꾸미기" can still find
                // that copy.
                if (changed) lastSaved = null;
                currentFile = file;
                pe = new PhotoEdit();
                // Crop state and undo history belong to a single photo, so they start empty for
                // every opened photo.
                cropApplied = false; cropRatioIdx = 0; overlay.SetRatio(0);
                undo.Clear(); last = null;
                UpdateUndoLink();
                // BuildMenu rebuilds the widgets from the adjusted o. Rebuild collects the current
                // widgets first and keeps their readings.
                if (pending || fresh) BuildMenu(); else Rebuild();
                // A new base right after opening means the photo starts with nothing pending.
                MarkBase();
            }
            ShowThumbs(false);
            RenderPreview();
        }

        private static EditOptions CopyOf(EditOptions src)
        {
            var o = new EditOptions();
            // Copies src into a new instance through IniStore.Copy. It is used for the base, for
            // restores and for snapshots.
            IniStore.Copy(src, o);
            return o;
        }

        private static void ResetColor(EditOptions t)
        {
            // Only the color fields take the defaults of a new EditOptions; resize, rotate, output
            // and crop settings stay as they are.
            var d = new EditOptions();
            t.Film = d.Film; t.Grain = d.Grain;
            t.AutoContrast = d.AutoContrast; t.AutoLevel = d.AutoLevel; t.Grayscale = d.Grayscale;
            t.Brightness = d.Brightness; t.BrightnessValue = d.BrightnessValue;
            t.Contrast = d.Contrast; t.ContrastValue = d.ContrastValue;
            t.Saturation = d.Saturation; t.Temperature = d.Temperature;
            t.Shadows = d.Shadows; t.Highlights = d.Highlights;
            t.Sharpen = d.Sharpen;
        }

        private void MarkBase()
        {
            // Collect comes first so the base reflects what the widgets show, not a stale o.
            Collect();
            baseO = CopyOf(o);
            basePe = pe.Clone();
        }

        /// <summary>Do the options still have readings from a page the user hasn't applied yet?</summary>
        private bool PendingChanged()
        {
            // Only pages with an Apply action can hold pending readings. The comparison runs
            // Collect, so o is refreshed as a side effect.
            if (baseO == null || !applyActs.ContainsKey(selectedPage)) return false;
            Collect();
            return KeyOf(o, pe) != KeyOf(baseO, basePe);
        }

        /// <summary>Cancel: back to the last applied readings (photos stay loaded).</summary>
        private void RestoreBase()
        {
            // Only the data is restored; callers rebuild the menu afterwards so the widgets show
            // the restored values.
            o = CopyOf(baseO);
            pe = basePe.Clone();
        }

        private void Touch()
        {
            // Ignored while building; otherwise the debounce timer starts its 350 ms over.
            if (building) return;
            previewTimer.Stop();
            previewTimer.Start();
        }

        // ===== left menu widgets =====

        private StackPanel Section(int index, string title)
        {
            // Pages start hidden. A page's position in pages and its tab's position in tabBar must
            // equal its index, because SelectPage looks them up by that number.
            var panel = new StackPanel { Margin = new Thickness(12, 10, 8, 8), Visibility = Visibility.Collapsed };
            menu.Children.Add(panel);
            pages.Add(panel);
            pageTitles.Add(title);
            var link = new RadioButton
            {
                Content = title, GroupName = "EditPaneMenu",
                Height = 30, Margin = new Thickness(1), Focusable = false,
                Style = Look.Pill,
            };
            link.Checked += (s, e) => SelectPage(index);
            tabBar.Children.Add(link);
            return panel;
        }

        private readonly List<StackPanel> pages = new List<StackPanel>();
        private readonly List<string> pageTitles = new List<string>();

        /// <summary>The bottom bar with Apply/Cancel/Save and the batch bin — visible
        /// everywhere except 꾸미기, which has its own '꾸미기 저장'.</summary>
        private Border bottomBorder;

        private void SelectPage(int index)
        {
            // The decorator has to let go first when another page is chosen.
            if (decor != null && index != PageDecor && !EndDecorate())
            {
                ((RadioButton)tabBar.Children[PageDecor]).IsChecked = true;
                return;
            }
            bool leaving = index != selectedPage;
            // Leaving a page whose readings differ from the base throws those readings away. The
            // menu is rebuilt from the base, and the status line names the lost page.
            if (leaving && !building && PendingChanged())
            {
                // Leaving with this page's readings unapplied: they don't carry over.
                string lost = selectedPage == 0 ? L.T("크기 조절") : selectedPage == 1 ? L.T("자르기") : selectedPage == 2 ? L.T("색상") : L.T("회전·수평");
                if (selectedPage == PageCrop) { cropRatioIdx = 0; overlay.SetRatio(0); }
                RestoreBase();
                cropApplied = false;
                // Clamped to the page range. BuildMenu calls back into SelectPage with building
                // set, which only re-shows the page.
                selectedPage = Math.Max(0, Math.Min(pages.Count - 1, index));
                BuildMenu();
                RenderPreview();
                status.Text = L.F("적용하지 않은 {0} 변경은 버렸습니다.", lost);
            }
            else
            {
                // Moving to another page drops the applied-crop view, so returning to the crop
                // page shows the framing stage again.
                if (index != selectedPage) cropApplied = false;
                selectedPage = Math.Max(0, Math.Min(pages.Count - 1, index));
            }
            pages.ForEach(p => p.Visibility = Visibility.Collapsed);
            pages[selectedPage].Visibility = Visibility.Visible;
            UpdateTabTitle();
            // Pages without an Apply action (output and decorate) hide both Apply and Cancel.
            applyBtn.Visibility = cancelBtn.Visibility = applyActs.ContainsKey(selectedPage)
                ? Visibility.Visible : Visibility.Collapsed;
            if (bottomBorder != null) bottomBorder.Visibility = selectedPage == PageDecor ? Visibility.Collapsed : Visibility.Visible;
            saveBtn.Content = selectedPage == PageOutput ? L.T("설정 저장") : selectedPage == PageDecor ? L.T("꾸미기 저장") : L.T("저장");
            saveBtn.ToolTip = selectedPage == PageOutput ? L.T("여기서 정한 저장 방법을 기억해 둡니다.") : selectedPage == PageDecor ? L.T("꾸민 사진을 원본 옆에 '파일명_꾸밈' 으로 새로 저장합니다. 원본은 그대로 둡니다.") : L.T("지금 사진을 원본 옆에 '이름_편집' 으로 새로 저장합니다. 원본은 그대로 둡니다.");
            menuScroll.ScrollToTop();
            var l = (RadioButton)tabBar.Children[selectedPage];
            if (l.IsChecked != true) l.IsChecked = true;
            UpdateOverlay();
            // Re-renders only when the wanted stage differs from the shown one. Example: entering
            // the crop page from the color page with no applied crop wants the stage (true) while
            // false is shown, so it renders.
            if (!building && currentFile != null && (selectedPage == PageCrop && !cropApplied) != shownCropStage) RenderPreview();
            if (!building && selectedPage == PageDecor && decor == null && currentFile != null && !ThumbsShown)
                StartDecorate(currentFile);
            // Whatever the page shows on arrival becomes the base, so merely switching pages never
            // counts as a change.
            if (leaving && !building) MarkBase();      // clicking around isn't a pending change
        }

        /// <summary>What the overlay does about the photo right now: nothing, the crop
        /// frame (on the crop stage), or the level guide (rotate page).</summary>
        private void UpdateOverlay()
        {
            // The frame appears only once the uncropped stage has actually been rendered, and the
            // level guide only on the rotate page outside that stage.
            overlay.Mode = currentFile == null || photo.Source == null ? CropOverlay.None
                : selectedPage == PageCrop && shownCropStage ? CropOverlay.Crop
                : selectedPage == PageTurn && !shownCropStage ? CropOverlay.Guide : CropOverlay.None;
        }

        /// <summary>Shown under the photo: what cropping will cut, live.</summary>
        private void UpdateCropCaption()
        {
            if (!shownCropStage || currentFile == null) return;
            // Fractions times the shown size, at least 1 pixel. Example: CropW 0.25 on a 1600-wide
            // preview gives 400.
            string withCrop = pe.HasCrop
                ? Math.Max(1, (int)Math.Round(pe.CropW * shownW)) + " x " + Math.Max(1, (int)Math.Round(pe.CropH * shownH))
                : L.T("사진 전체");
            caption.Text = Path.GetFileName(currentFile)
                + "    " + L.F("자를 곳: {0}    (전체 {1} x {2})", withCrop, shownW, shownH);
        }

        /// <summary>Re-seat the crop frame from the chosen ratio (keeps where it is) without a re-render.</summary>
        private void ApplyCropRatio()
        {
            if (!shownCropStage || shownW <= 0 || shownH <= 0) return;
            // Index 0 stays 0, which leaves the frame free.
            double r = CropRatioValues[cropRatioIdx];
            // Example: a 3000 x 2000 shown photo gives 1.5. The custom 4 : 5 default gives 0.8.
            if (cropRatioIdx == 1) r = (double)shownW / shownH;                                  // original = shown photo
            else if (cropRatioIdx == 7) r = Math.Max(1, cropCustomW) / (double)Math.Max(1, cropCustomH);
            // Only fixed and custom ratios are turned upright, and only when wider than tall: 16 :
            // 9 becomes 0.5625, while 4 : 5 (0.8) is left alone. "Original" keeps the photo's own
            // shape.
            if (cropPortrait && cropRatioIdx >= 2 && r > 1) r = 1 / r;                            // M x N, upright
            overlay.SetRatio(r);
        }

        /// <summary>Every bit that decides what Save will do (options + photo edits), as one
        /// string: the "did anything change" test.</summary>
        private static string KeyOf(EditOptions opts, PhotoEdit e)
        {
            // Angle is compared to one decimal and crop values to four, so smaller differences
            // count as no change.
            return IniStore.Text(opts)
                + "|" + e.Turns + "|" + e.Flip + "|" + e.Angle.ToString("0.0")
                + "|" + e.HasCrop + "|" + e.CropX.ToString("0.0000") + "|" + e.CropY.ToString("0.0000")
                + "|" + e.CropW.ToString("0.0000") + "|" + e.CropH.ToString("0.0000");
        }

        /// <summary>Records a rendered state for undo when it differs from the last one
        /// (at most 60 steps back).</summary>
        private void Track(EditOptions opts, PhotoEdit e)
        {
            // Called for every render request. The previous state is pushed only when the key
            // differs, so re-rendering identical readings adds no undo step.
            string key = KeyOf(opts, e);
            if (last == null || last.Key != key)
            {
                if (last != null)
                {
                    undo.Add(last);
                    // On the 61st push the oldest entry is dropped.
                    if (undo.Count > 60) undo.RemoveAt(0);
                }
                last = new State { Options = opts, Edit = e, Key = key };
                UpdateUndoLink();
            }
        }

        private void Undo()
        {
            if (running || undo.Count == 0) return;
            State back = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            // Options are copied into a fresh instance and the edit is cloned, so later changes to
            // o and pe don't alter the stored step.
            var opts = new EditOptions();
            IniStore.Copy(back.Options, opts);
            o = opts;
            pe = back.Edit.Clone();
            // Setting last to the restored step means the render below finds an equal key and
            // pushes nothing.
            last = back;
            // The ratio choice isn't part of a state, so it falls back to free after an undo.
            cropRatioIdx = 0; overlay.SetRatio(0);
            BuildMenu();
            MarkBase();
            UpdateUndoLink();
            RenderPreview();
        }

        private void UpdateUndoLink()
        {
            undoLink.Foreground = UI.Brush(undo.Count > 0 ? "#8FD9BE" : "#666666");
        }

        private void Rebuild()
        {
            // Collect first so the current widget readings survive the rebuild.
            Collect();
            BuildMenu();
        }

        // ----- widgets -----

        private static TextBlock Lbl(string text)
        {
            return new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 6, 2) };
        }

        private static void Note(Panel parent, string text)
        {
            parent.Children.Add(new TextBlock
            {
                Text = text, Foreground = noteBrush, FontSize = 11,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            });
        }

        /// <summary>Thin divider between the sections inside a page.</summary>
        private static Border Rule(Panel parent, double top, double bottom)
        {
            var r = new Border
            {
                Height = 1, Background = UI.Brush("#DCDCDA"),
                Margin = new Thickness(0, top, 0, bottom), SnapsToDevicePixels = true,
            };
            parent.Children.Add(r);
            return r;
        }

        /// <summary>Small section title inside a page.</summary>
        private static void Sub(Panel parent, string text)
        {
            parent.Children.Add(new TextBlock
            {
                Text = text, Foreground = UI.Brush("#444444"),
                FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 6),
            });
        }

        private static WrapPanel Row(Panel parent, params UIElement[] children)
        {
            var w = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var c in children) w.Children.Add(c);
            parent.Children.Add(w);
            return w;
        }

        private CheckBox Chk(string label, bool value, Action<bool> set)
        {
            var cb = new CheckBox
            {
                Content = label, IsChecked = value,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 10, 3),
            };
            cb.Checked += (s, e) => Touch();
            cb.Unchecked += (s, e) => Touch();
            // The commit reads the box when Collect runs, not at click time.
            commits.Add(() => set(cb.IsChecked == true));
            return cb;
        }

        /// <summary>
        /// Two checkboxes that act as one pick: ticking one turns the other off, and
        /// unticking the ticked one directly is refused, so exactly one stays on.
        /// </summary>
        private void Pair(CheckBox a, CheckBox b)
        {
            // busy blocks re-entry. When ticking one box unticks its partner, the partner's
            // Unchecked handler would otherwise tick it straight back. Only ticking previews,
            // because the untick that follows is always part of it.
            bool busy = false;
            Action<CheckBox, CheckBox> wire = (keep, drop) =>
            {
                keep.Checked += (s, e) => { if (busy) return; busy = true; drop.IsChecked = false; busy = false; Touch(); };
                keep.Unchecked += (s, e) => { if (busy) return; busy = true; keep.IsChecked = true; busy = false; };
            };
            wire(a, b);
            wire(b, a);
        }

        private TextBox Num(int value, double width, Action<int> set)
        {
            var tb = new TextBox
            {
                Text = value.ToString(), Width = width, Padding = new Thickness(3, 2, 3, 2),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 6, 2),
            };
            tb.TextChanged += (s, e) => Touch();
            // Text that doesn't parse, such as "12a" or an empty box, leaves the option at its
            // previous value.
            commits.Add(() => { int n; if (int.TryParse(tb.Text.Trim(), out n)) set(n); });
            return tb;
        }

        private TextBox Txt(string value, double width, Action<string> set)
        {
            var tb = new TextBox
            {
                Text = value ?? "", Width = width, Padding = new Thickness(3, 2, 3, 2),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 6, 2),
            };
            tb.TextChanged += (s, e) => Touch();
            commits.Add(() => set(tb.Text));
            return tb;
        }

        private ComboBox Combo(string[] items, int selected, double width, Action<int> set)
        {
            var cb = new ComboBox
            {
                Width = width, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 6, 2),
            };
            foreach (string it in items) cb.Items.Add(it);
            // Stored indexes outside the list are clamped. For example, 5 in a two-item list
            // selects item 1, and -1 selects item 0.
            cb.SelectedIndex = Math.Max(0, Math.Min(items.Length - 1, selected));
            cb.SelectionChanged += (s, e) => Touch();
            commits.Add(() => set(cb.SelectedIndex));
            return cb;
        }

        /// <summary>
        /// A color: a live swatch beside an editable dropdown. The list is a handful of
        /// quick picks — any '#RRGGBB' can still be typed into the box. A text that isn't
        /// a color shows an empty swatch.
        /// </summary>
        private StackPanel ColorBox(string value, Action<string> set)
        {
            var swatch = new Border
            {
                Width = 22, Height = 22, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 4, 0),
            };
            var cb = new ComboBox
            {
                IsEditable = true, Width = 84, VerticalAlignment = VerticalAlignment.Center,
            };
            foreach (string p in ColorPresets) cb.Items.Add(p);
            cb.Text = value;

            // Holds the text last shown in the swatch. A preview is requested only when the text
            // really changed, so leaving the box untouched doesn't re-render. The first call only
            // records the text.
            string shown = null;
            Action show = () =>
            {
                string hex = (cb.Text ?? "").Trim();
                try { swatch.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
                catch { swatch.Background = Brushes.Transparent; }
                if (shown != null && shown != hex) Touch();
                shown = hex;
            };
            cb.LostFocus += (s, e) => show();
            cb.DropDownClosed += (s, e) => show();
            // The box's text follows a picked item only after SelectionChanged — read it afterwards.
            cb.SelectionChanged += (s, e) => Dispatcher.BeginInvoke(show);
            show();
            // The typed text is committed as it stands, valid color or not.
            commits.Add(() => set(cb.Text.Trim()));

            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 10, 2),
                Children = { swatch, cb },
            };
        }

        /// <summary>A slider row with the live number beside it; every tick previews.</summary>
        private StackPanel SliderBox(int value, int min, int max, Action<int> set)
        {
            var sl = new Slider
            {
                Minimum = min, Maximum = max, Value = value, Width = 150,
                IsSnapToTickEnabled = true, TickFrequency = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var label = new TextBlock
            {
                Width = 34, TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Text = value.ToString("+0;-0;0"),
            };
            // Shows a signed number, such as +5, -5 or 0.
            sl.ValueChanged += (s, e) => { label.Text = ((int)sl.Value).ToString("+0;-0;0"); Touch(); };
            commits.Add(() => set((int)sl.Value));
            return new StackPanel
            {
                Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 6, 2),
                Children = { sl, label },
            };
        }

        /// <summary>Push the visible widgets into the options.</summary>
        private void Collect()
        {
            // Commits run in the order the widgets were built; later commits writing the same
            // field win.
            foreach (var a in commits) a();
            // Things no widget edits are always off.
            o.StripExif = false;
            o.Crop = false;
            o.ImgUse = false;
            o.T1.Use = false; o.T2.Use = false;
            o.FrameKind = 0;
        }

        /// <summary>A deep copy of the menu options as of the last Collect (live widget readings).</summary>
        private EditOptions Snapshot()
        {
            Collect();
            var copy = new EditOptions();
            // Copied so a render or save on a worker thread never sees o change underneath it.
            IniStore.Copy(o, copy);
            return copy;
        }

        /// <summary>Save the applied menu options to the options file.</summary>
        public bool SaveOptions()
        {
            // Unapplied readings are dropped first: the base is restored and the widgets rebuilt
            // before collecting.
            if (PendingChanged()) { RestoreBase(); BuildMenu(); }   // only what's applied persists
            Collect();
            // A write failure is logged and reported as false instead of thrown.
            try { IniStore.Save(o, OptionsFile); return true; } catch (Exception ex) { UI.Log(ex); return false; }
        }

        private void BuildMenu()
        {
            building = true;
            // Every registry tied to the old widgets is emptied, because the closures point at
            // widgets that are about to be discarded.
            commits.Clear();
            applyActs.Clear();
            cancelActs.Clear();
            menu.Children.Clear();
            tabBar.Children.Clear();
            pages.Clear();
            pageTitles.Clear();
            BuildResize(Section(0, L.T("크기 조절")));
            BuildCrop(Section(1, L.T("자르기")));
            BuildColor(Section(2, L.T("색상")));
            BuildRotate(Section(3, L.T("회전 · 수평")));
            BuildOutput(Section(4, L.T("저장 설정")));
            BuildDecorate(Section(5, L.T("꾸미기")));
            // Re-shows the remembered page. With building still set, this neither renders nor
            // marks a base.
            SelectPage(selectedPage);
            building = false;
        }

        private void BuildResize(StackPanel g)
        {
            var use = Chk(L.T("크기 조절"), o.Resize, v => o.Resize = v);
            Row(g, use);
            var mode = Combo(new[] { L.T("픽셀로"), L.T("퍼센트로") }, o.ResizeMode, 150, v => o.ResizeMode = v);
            Row(g, Lbl(L.T("변환 방법")), mode);

            var pixel = new StackPanel();
            var axis = Combo(Axes, o.ResizeAxis, 76, v => o.ResizeAxis = v);
            var size = Num(o.ResizeSize, 60, v => o.ResizeSize = v);
            Row(pixel, axis, Lbl(L.T("의 길이를")), size, Lbl(L.T("픽셀로")));
            var presets = Row(pixel, Lbl(L.T("긴 쪽")));
            foreach (int px in new[] { 1920, 1280, 1024, 800 })
            {
                // The loop variable is copied, so each button keeps its own size.
                int value = px;
                var b = new Button
                {
                    Content = px.ToString(), Width = 50, Height = 22, Margin = new Thickness(0, 2, 4, 2),
                    ToolTip = L.F("긴 쪽을 {0} 픽셀로", px),
                };
                b.Click += (s, e) =>
                {
                    // A preset turns resizing on and sets "long side" to that many pixels.
                    use.IsChecked = true;
                    axis.SelectedIndex = 0;
                    size.Text = value.ToString();
                };
                presets.Children.Add(b);
            }
            Rule(pixel, 10, 0);
            var portraitRow = Row(pixel, Chk(L.T("세로 사진은 다른 크기로"), o.PortraitSeparate, v => o.PortraitSeparate = v));
            Row(pixel, Combo(Axes, o.PortraitAxis, 76, v => o.PortraitAxis = v), Lbl(L.T("의 길이를")),
                Num(o.PortraitSize, 60, v => o.PortraitSize = v), Lbl(L.T("픽셀로")));
            g.Children.Add(pixel);

            var percent = new StackPanel();
            Row(percent, Lbl(L.T("원본의")), Num(o.ResizePercent, 50, v => o.ResizePercent = v), Lbl(L.T("% 크기로")));
            g.Children.Add(percent);

            // Only one of the pixel and percent panels is visible, following the method combo.
            Action sync = () =>
            {
                pixel.Visibility = mode.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
                percent.Visibility = mode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            };
            mode.SelectionChanged += (s, e) => sync();
            sync();

            Rule(g, 10, 0);
            var sharpenRow = Row(g, Chk(L.T("크기 변경 시 조금 선명하게"), o.ResizeSharpen, v => o.ResizeSharpen = v));
            g.Children.Add(new TextBlock
            {
                Text = L.T("가로세로 비율은 그대로 유지합니다. 원본보다 크게 만들 수는 없습니다."),
                Foreground = noteBrush, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                LineHeight = 20, Margin = new Thickness(0, 8, 0, 8),
            });
            // Every row gets the same 12-pixel gap, then the portrait and sharpen rows get extra
            // space above.
            foreach (Panel p in new Panel[] { g, pixel, percent })
                foreach (WrapPanel r in p.Children.OfType<WrapPanel>())
                    r.Margin = new Thickness(0, 0, 0, 12);
            portraitRow.Margin = new Thickness(0, 22, 0, 12);
            sharpenRow.Margin = new Thickness(0, 22, 0, 12);

            applyActs[0] = () =>
            {
                // The box is ticked before MarkBase, so the collected base includes the resize.
                use.IsChecked = true;
                MarkBase();
                Touch();
                status.Text = L.T("크기 조절을 적용했습니다. 파일로 남기려면 '저장'을 누르세요.");
            };
            cancelActs[0] = () =>
            {
                // Unticking and then marking makes "no resize" the new base.
                use.IsChecked = false;
                MarkBase();
                Touch();
                status.Text = L.T("크기 조절을 취소했습니다. 원래 크기로 돌아갑니다.");
            };
        }

        private void BuildCrop(StackPanel g)
        {
            Note(g, L.T("사진 위에서 끌어 자를 곳을 정합니다. 모서리를 끌면 크기가 바뀌고, 안쪽을 끌면 옮겨집니다. '적용'을 누르면 자른 모습이 보입니다."));
            var ratioBox = new ComboBox
            {
                Width = 110, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 6, 2),
            };
            foreach (string n in CropRatioNames) ratioBox.Items.Add(n);
            ratioBox.SelectedIndex = cropRatioIdx;
            var tall = new CheckBox
            {
                Content = L.T("세로로 길게"), IsChecked = cropPortrait,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 10, 3),
            };
            Row(g, Lbl(L.T("비율")), ratioBox, tall);
            var cw = new TextBox
            {
                Text = cropCustomW.ToString(), Width = 40, Padding = new Thickness(3, 2, 3, 2),
                TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 2, 6, 2),
            };
            var ch = new TextBox
            {
                Text = cropCustomH.ToString(), Width = 40, Padding = new Thickness(3, 2, 3, 2),
                TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 2, 6, 2),
            };
            var custom = Row(g, Lbl(L.T("가로")), cw, Lbl(":  " + L.T("세로")), ch);
            custom.Visibility = cropRatioIdx == 7 ? Visibility.Visible : Visibility.Collapsed;

            Action apply = () =>
            {
                // A negative index is treated as 0 (free).
                cropRatioIdx = Math.Max(0, ratioBox.SelectedIndex);
                cropPortrait = tall.IsChecked == true;
                int n;
                if (int.TryParse(cw.Text.Trim(), out n) && n > 0) cropCustomW = n;
                if (int.TryParse(ch.Text.Trim(), out n) && n > 0) cropCustomH = n;
                custom.Visibility = cropRatioIdx == 7 ? Visibility.Visible : Visibility.Collapsed;
                // During building only the fields are updated; nothing is shown yet.
                if (building) return;
                if (cropApplied)
                {
                    // Back to the uncropped stage; the ratio is placed once it's shown.
                    cropApplied = false;
                    // The ratio can only be fitted once the stage's new size is known, so the
                    // render callback calls ApplyCropRatio.
                    pendingRatio = true;
                    RenderPreview();
                    return;
                }
                ApplyCropRatio();
            };
            ratioBox.SelectionChanged += (s, e) => apply();
            tall.Checked += (s, e) => apply();
            tall.Unchecked += (s, e) => apply();
            cw.LostFocus += (s, e) => apply();
            ch.LostFocus += (s, e) => apply();

            applyActs[1] = () =>
            {
                // Needs a frame dragged on the stage. The crop is then marked as base, and the
                // render shows the cut result.
                if (currentFile == null) return;
                if (!pe.HasCrop)
                {
                    status.Text = L.T("사진 위에서 끌어 자를 곳을 먼저 정해 주세요.");
                    return;
                }
                cropApplied = true;
                MarkBase();
                RenderPreview();
                status.Text = L.T("자르기를 적용했습니다. 파일로 남기려면 '저장'을 누르세요.");
            };
            cancelActs[1] = () =>
            {
                if (currentFile == null) return;
                pe.HasCrop = false;
                overlay.SetRect(false, default(Rect));
                bool wasApplied = cropApplied;
                cropApplied = false;
                // building keeps the combo's change handler from rendering while the ratio is
                // reset to free.
                building = true;
                ratioBox.SelectedIndex = 0;
                building = false;
                cropRatioIdx = 0;
                overlay.SetRatio(0);
                MarkBase();
                // A render is needed only if the cut view was showing or the stage isn't displayed
                // yet. Otherwise the frame is already gone and the caption just updates.
                if (wasApplied || !shownCropStage) RenderPreview();
                else UpdateCropCaption();
                status.Text = L.T("자르기를 취소했습니다. 사진 전체로 돌아갑니다.");
            };
        }

        private void BuildColor(StackPanel g)
        {
            Sub(g, L.T("효과"));
            // Clamped so an out-of-range stored film still ticks a valid tile.
            filmSel = Math.Max(0, Math.Min(EditOptions.FilmNames.Length - 1, o.Film));
            var films = new UniformGrid { Columns = 3, Margin = new Thickness(-4, 0, -4, 6) };
            // A new group name for each build, so tiles from an earlier build never share a radio
            // group with the new ones.
            string group = Guid.NewGuid().ToString();
            for (int i = 0; i < EditOptions.FilmNames.Length; i++)
            {
                int index = i;
                var img = new Image
                {
                    Width = 78, Height = 52, Stretch = Stretch.UniformToFill,
                    Source = filmThumbs != null ? filmThumbs[i] : null,
                };
                filmImages[i] = img;
                var tile = new StackPanel { Margin = new Thickness(0, 6, 0, 3) };
                tile.Children.Add(new Border
                {
                    Child = img, Width = 78, Height = 52, Background = UI.Brush("#CCCCCC"), ClipToBounds = true,
                });
                tile.Children.Add(new TextBlock
                {
                    Text = EditOptions.FilmNames[i], HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0), FontSize = 11.5,
                });
                var rb = new RadioButton
                {
                    Content = tile, GroupName = group, IsChecked = i == filmSel,
                    Margin = new Thickness(4), Focusable = false, Padding = new Thickness(0),
                    Style = FilmTileStyle,
                };
                rb.Checked += (s, e) => { filmSel = index; Touch(); };
                films.Children.Add(rb);
            }
            g.Children.Add(films);
            commits.Add(() => o.Film = filmSel);
            ColorSlider(g, L.T("입자"), o.Grain, 0, 100, v => o.Grain = v);

            Sub(g, L.T("보정"));
            Row(g,
                Chk(L.T("자동 보정"), o.AutoContrast, v => o.AutoContrast = v),
                Chk(L.T("색 치우침 잡기"), o.AutoLevel, v => o.AutoLevel = v),
                Chk(L.T("흑백"), o.Grayscale, v => o.Grayscale = v));
            // The slider shows 0 while brightness is off. On commit, any non-zero value turns it
            // on, and 0 turns it off.
            ColorSlider(g, L.T("밝기"), o.Brightness ? o.BrightnessValue : 0, -100, 100, v => { o.BrightnessValue = v; o.Brightness = v != 0; });
            ColorSlider(g, L.T("대비"), o.Contrast ? o.ContrastValue : 0, -100, 100, v => { o.ContrastValue = v; o.Contrast = v != 0; });
            ColorSlider(g, L.T("채도"), o.Saturation, -100, 100, v => o.Saturation = v);
            ColorSlider(g, L.T("색온도"), o.Temperature, -100, 100, v => o.Temperature = v);
            ColorSlider(g, L.T("어두운 곳 밝게"), o.Shadows, 0, 100, v => o.Shadows = v);
            ColorSlider(g, L.T("밝은 곳 어둡게"), o.Highlights, 0, 100, v => o.Highlights = v);
            // 0 turns sharpening off but keeps the last level; 1 to 9 turn it on at that level.
            ColorSlider(g, L.T("선명하게"), o.Sharpen ? o.SharpenLevel : 0, 0, 9, v =>
            {
                o.Sharpen = v > 0;
                if (v > 0) o.SharpenLevel = v;
            });
            // These effects have no widget and are forced off on every collect.
            commits.Add(() => { o.Negative = false; o.Blur = false; o.Emboss = false; });

            applyActs[2] = () =>
            {
                if (currentFile == null) return;
                // The timer is stopped so a queued debounce doesn't render the same readings a
                // second time.
                previewTimer.Stop();
                MarkBase();
                RenderPreview();
                status.Text = L.T("색상을 적용했습니다. 파일로 남기려면 '저장'을 누르세요.");
            };
            cancelActs[2] = () =>
            {
                // Collect first keeps the other pages' readings in o before only the color fields
                // are reset and the widgets rebuilt.
                Collect();
                ResetColor(o);
                BuildMenu();
                MarkBase();
                RenderPreview();
                status.Text = L.T("색상을 취소했습니다. 처음 색으로 돌아갑니다.");
            };
            Note(g, L.T("색온도는 왼쪽이 차갑게(푸르게), 오른쪽이 따뜻하게(노랗게)입니다. 슬라이더를 두 번 누르면 0 으로 돌아갑니다. 여기서 정한 색은 일괄 변환에도 그대로 쓰입니다."));
        }

        private static Style FilmTileStyle
        {
            get
            {
                // The template gives the tile a grey background, a darker grey on hover and a blue
                // tint when checked.
                if (filmTileStyle == null)
                    filmTileStyle = (Style)XamlReader.Parse("<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RadioButton'><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='RadioButton'><Border x:Name='bg' Background='#DDDDDD' SnapsToDevicePixels='True'><ContentPresenter HorizontalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bg' Property='Background' Value='#D2D2D2'/></Trigger><Trigger Property='IsChecked' Value='True'><Setter TargetName='bg' Property='Background' Value='#BCDDEE'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
                return filmTileStyle;
            }
        }

        /// <summary>A labelled color slider; a double-click puts it back to 0.</summary>
        private void ColorSlider(Panel parent, string label, int value, int min, int max, Action<int> set)
        {
            var name = new TextBlock { Text = label, Width = 92, VerticalAlignment = VerticalAlignment.Center };
            var sl = new Slider
            {
                Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Width = 158,
                IsSnapToTickEnabled = true, TickFrequency = 1,
                VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled = true,
            };
            // Signed numbers only on ranges that go below zero.
            string fmt = min < 0 ? "+0;-0;0" : "0";
            var num = new TextBlock
            {
                Width = 34, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Text = ((int)sl.Value).ToString(fmt),
            };
            sl.ValueChanged += (s, e) => { num.Text = ((int)sl.Value).ToString(fmt); Touch(); };
            // Double-clicking puts the slider back to 0 and marks the event handled.
            sl.MouseDoubleClick += (s, e) => { sl.Value = 0; e.Handled = true; };
            commits.Add(() => set((int)sl.Value));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
            row.Children.Add(name);
            row.Children.Add(sl);
            row.Children.Add(num);
            parent.Children.Add(row);
        }

        private void BuildRotate(StackPanel g)
        {
            Action<string, string, double> header = (tag, text, top) =>
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, top, 0, 12) };
                line.Children.Add(new Border
                {
                    Background = UI.Brush("#555555"), CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(7, 2, 7, 3), Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = tag, Foreground = Brushes.White, FontSize = 11.5 },
                });
                line.Children.Add(new TextBlock
                {
                    Text = text, Foreground = UI.Brush("#444444"), FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                g.Children.Add(line);
            };

            header(L.T("이 사진만"), L.T("돌리기와 뒤집기"), 4);
            var angle = new Slider
            {
                Minimum = -15, Maximum = 15, Value = pe.Angle, Width = 200,
                IsSnapToTickEnabled = true, TickFrequency = 0.1, SmallChange = 0.1, LargeChange = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Func<string, string, Action, Button> turnBtn = (text, tip, act) =>
            {
                var b = new Button
                {
                    Content = text, Width = 68, Height = 26, Margin = new Thickness(0, 2, 4, 2),
                    ToolTip = tip, FontSize = 11.5,
                };
                b.Click += (s, e) =>
                {
                    act();
                    // After a turn or flip the slider is synced to whatever angle pe holds.
                    angle.Value = pe.Angle;
                    RenderPreview();
                };
                return b;
            };
            Row(g,
                turnBtn(L.T("↺ 왼쪽"), L.T("왼쪽으로 90도 돌리기"), () => pe.TurnLeft()),
                turnBtn(L.T("↻ 오른쪽"), L.T("오른쪽으로 90도 돌리기"), () => pe.TurnRight()),
                turnBtn(L.T("좌우 뒤집기"), L.T("거울에 비친 것처럼 좌우를 바꾸기"), () => pe.FlipHorizontal()),
                turnBtn(L.T("상하 뒤집기"), L.T("위아래를 바꾸기"), () => pe.FlipVertical()));

            header(L.T("이 사진만"), L.T("수평 맞추기"), 16);
            var label = new TextBlock
            {
                Width = 46, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Text = pe.Angle.ToString("+0.0;-0.0;0.0") + "°",
            };
            angle.ValueChanged += (s, e) =>
            {
                // Rounded to one decimal, so a value like 2.30000001 from slider arithmetic is
                // stored as 2.3.
                pe.Angle = Math.Round(angle.Value, 1);
                label.Text = pe.Angle.ToString("+0.0;-0.0;0.0") + "°";
                Touch();
            };
            Row(g, angle, label);
            Func<string, Action, Button> stepBtn = (text, act) =>
            {
                var b = new Button { Content = text, Width = 50, Height = 22, Margin = new Thickness(0, 2, 4, 2) };
                b.Click += (s, e) => act();
                return b;
            };
            Row(g,
                stepBtn("-0.1°", () => angle.Value -= 0.1),
                stepBtn("+0.1°", () => angle.Value += 0.1),
                stepBtn("0°", () => angle.Value = 0));
            g.Children.Add(new TextBlock
            {
                Text = L.T("사진 위의 줄을 기준 삼아 수평선이나 건물 선을 맞추세요. 기울인 뒤 생기는 빈 모서리는 자동으로 잘라내므로 사진이 조금 작아집니다."),
                Foreground = noteBrush, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                LineHeight = 20, Margin = new Thickness(0, 2, 0, 8),
            });

            Rule(g, 14, 0);
            header(L.T("일괄 변환"), L.T("모두 돌리기"), 22);
            // These rows are batch options in o, committed like the other pages' settings.
            Row(g,
                Chk(L.T("돌리기"), o.Rotate, v => o.Rotate = v),
                Combo(new[] { L.T("오른쪽으로"), L.T("왼쪽으로"), L.T("거꾸로") }, o.RotateMode, 110, v => o.RotateMode = v));
            Row(g, Chk(L.T("사진에 기록된 방향 무시"), o.NoAutoRotate, v => o.NoAutoRotate = v));
            foreach (WrapPanel p in g.Children.OfType<WrapPanel>())
                p.Margin = new Thickness(0, 0, 0, 12);

            applyActs[3] = () =>
            {
                if (currentFile == null) return;
                previewTimer.Stop();
                MarkBase();
                RenderPreview();
                status.Text = L.T("회전·수평을 적용했습니다. 파일로 남기려면 '저장'을 누르세요.");
            };
            cancelActs[3] = () =>
            {
                // Batch rotation is turned off. When the photo has its own turn, flip or angle,
                // those are zeroed and the crop is dropped with them.
                if (currentFile == null) return;
                Collect();
                o.Rotate = false;
                if (pe.Turns != 0 || pe.Flip || pe.Angle != 0)
                {
                    pe.Turns = 0;
                    pe.Flip = false;
                    pe.Angle = 0;
                    pe.HasCrop = false;
                    cropApplied = false;
                }
                BuildMenu();
                MarkBase();
                RenderPreview();
                status.Text = L.T("회전·수평을 취소했습니다. 처음 방향으로 돌아갑니다.");
            };
        }

        private void BuildOutput(StackPanel g)
        {
            var quality = new Slider
            {
                Minimum = 1, Maximum = 100, Value = o.Quality, Width = 150,
                IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center,
            };
            var qLabel = new TextBlock
            {
                Text = o.Quality + " %", Width = 46, TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            quality.ValueChanged += (s, e) => qLabel.Text = (int)quality.Value + " %";
            // The quality label follows the slider, but changing quality doesn't preview.
            commits.Add(() => o.Quality = (int)quality.Value);

            g.Children.Add(new TextBlock
            {
                Text = L.T("사진을 일괄 변환할 때 저장 방법을 정합니다."), Foreground = UI.Brush("#333333"),
                FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            });
            // The index order JPG, PNG, BMP, TIF is the one SaveCurrent uses to pick from
            // EditOptions.Extensions and the one FormatOf returns.
            Row(g, Lbl(L.T("파일 형식")), Combo(new[] { "JPG", "PNG", "BMP", "TIF" }, o.Format, 70, v => o.Format = v));
            Row(g, Lbl(L.T("JPG 품질")), quality, qLabel);
            g.Children.Add(new Border { Height = 10 });

            Sub(g, L.T("파일 저장 장소"));
            var inSource = new CheckBox
            {
                Content = L.T("원본 폴더 안의 새 폴더"), IsChecked = o.FolderMode != 1,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 6, 3),
            };
            var chosen = new CheckBox
            {
                Content = L.T("폴더 지정"), IsChecked = o.FolderMode == 1,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 6, 3),
            };
            // Exactly one of the two stays ticked. FolderMode 1 means the chosen folder; anything
            // else means a new folder inside the source folder.
            Pair(inSource, chosen);
            commits.Add(() => o.FolderMode = chosen.IsChecked == true ? 1 : 0);
            Row(g, inSource, Txt(o.SubFolder, 80, v => o.SubFolder = v.Trim()));
            // Surrounding quotes are trimmed, so a pasted quoted path still works.
            var custom = Txt(o.CustomFolder, 150, v => o.CustomFolder = v.Trim().Trim('"'));
            var browse = new Button { Content = L.T("열기"), Width = 50, Height = 24 };
            browse.Click += (s, e) =>
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.SelectedPath = custom.Text;
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // A folder picked in the dialog also switches the mode to "폴더 지정".
                        custom.Text = dlg.SelectedPath;
                        chosen.IsChecked = true;
                    }
                }
            };
            Row(g, chosen, custom, browse);
            g.Children.Add(new Border { Height = 10 });

            Sub(g, L.T("파일 이름 바꾸기"));
            var keepName = new CheckBox
            {
                Content = L.T("원본 이름 그대로"), IsChecked = !o.Rename,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 6, 3),
            };
            var rename = new CheckBox
            {
                Content = L.T("원본 이름 뒤에 글자 붙이기 (예: 여행__편집.jpg)"), IsChecked = o.Rename,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 6, 3),
            };
            Pair(keepName, rename);
            commits.Add(() => o.Rename = rename.IsChecked == true);
            Row(g, keepName);
            Row(g, rename);
            // A blank suffix falls back to the "_편집" text, the same fallback the constructor
            // applies.
            var suffix = Txt(o.Suffix, 90, v => o.Suffix = string.IsNullOrWhiteSpace(v) ? L.T("_편집") : v);
            var postRow = Row(g, Lbl(L.T("붙일 글자")), suffix);
            postRow.Margin = new Thickness(20, 0, 0, 6);
            // The suffix row is greyed and disabled unless renaming is ticked.
            Action dim = () =>
            {
                postRow.IsEnabled = rename.IsChecked == true;
                postRow.Opacity = rename.IsChecked == true ? 1 : 0.5;
            };
            rename.Checked += (s, e) => dim();
            rename.Unchecked += (s, e) => dim();
            dim();

            BuildDateBatch(g);
        }

        private void BuildDateBatch(StackPanel g)
        {
            Rule(g, 16, 14);
            Sub(g, L.T("날짜 일괄 변경"));
            Note(g, L.T("아래 '여러 장 변환' 칸에 넣은 사진에 찍은 날짜를 한꺼번에 넣습니다. 연도만 넣으면 1월 1일, 달까지 넣으면 그달 1일이 됩니다."));
            var year = new TextBox
            {
                Width = 52, MaxLength = 4, Padding = new Thickness(3, 2, 3, 2),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 4, 2),
            };
            var month = new ComboBox { Width = 52, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 4, 2) };
            var day = new ComboBox { Width = 52, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 4, 2) };
            // Index 0 of both combos is blank, so SelectedIndex equals the month or day number,
            // and 0 means "not given".
            month.Items.Add("");
            for (int m = 1; m <= 12; m++) month.Items.Add(m.ToString());
            day.Items.Add("");
            for (int d = 1; d <= 31; d++) day.Items.Add(d.ToString());
            month.SelectedIndex = day.SelectedIndex = 0;
            Row(g, year, Lbl(L.T("년")), month, Lbl(L.T("월")), day, Lbl(L.T("일")));
            var onlyMissing = new CheckBox
            {
                Content = L.T("찍은 날짜가 없는 사진만"), IsChecked = true,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 6, 3),
            };
            Row(g, onlyMissing);
            var fromFolder = new Button
            {
                Content = L.T("폴더 이름에서 가져오기"), Height = 26, Padding = new Thickness(10, 0, 10, 0),
                Style = Look.Action(false), Margin = new Thickness(0, 2, 8, 2),
            };
            var go = new Button
            {
                Content = L.T("변경"), Width = 70, Height = 26, Style = Look.Action(true),
                Margin = new Thickness(0, 2, 0, 2),
            };
            Row(g, fromFolder, go);
            fromFolder.Click += (s, e) =>
            {
                string first = BinFiles.FirstOrDefault();
                if (first == null)
                {
                    Info(L.T("먼저 '썸네일'에서 사진을 아래 '여러 장 변환' 칸으로 끌어다 놓으세요."));
                    return;
                }
                DateTime date;
                // Only the first bin photo's folder name is read. For a folder name like the
                // example in the message below, that gives its date.
                if (!FolderDate(Path.GetFileName(Path.GetDirectoryName(first)), out date))
                {
                    Info(L.T("폴더 이름에서 날짜를 찾지 못했습니다.\n(예: '030215 (장소)'처럼 날짜로 시작하는 폴더)"));
                    return;
                }
                year.Text = date.Year.ToString();
                month.SelectedIndex = date.Month;
                day.SelectedIndex = date.Day;
            };
            dateYear = year;
            dateMonth = month;
            dateDay = day;
            dateOnlyMissing = onlyMissing;
            dateButtons = new[] { go, fromFolder };
            // The click handler asks for confirmation; TestDateBatch calls the same method without
            // asking.
            go.Click += async (s, e) => await DateBatch(true);
        }

        internal Task TestDateBatch(int y, int m, int d, bool missingOnly)
        {
            // Fills the widgets the way a user would, then runs the batch without the confirmation
            // dialog.
            dateYear.Text = y.ToString();
            dateMonth.SelectedIndex = m;
            dateDay.SelectedIndex = d;
            dateOnlyMissing.IsChecked = missingOnly;
            return DateBatch(false);
        }

        /// <summary>Writes the chosen shooting date into every bin photo, one second apart
        /// in file-name order.</summary>
        private async Task DateBatch(bool ask)
        {
            TextBox yearBox = dateYear;
            ComboBox monthBox = dateMonth;
            ComboBox dayBox = dateDay;
            CheckBox onlyMissing = dateOnlyMissing;
            Button go = dateButtons[0];
            Button fromFolder = dateButtons[1];
            Window owner = Window.GetWindow(this);
            // Missing files are dropped, and the rest are ordered by file name alone, ignoring
            // case, so the one-second steps follow name order even across folders.
            List<string> files = BinFiles.Where(File.Exists)
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
            if (files.Count == 0)
            {
                Info(L.T("날짜를 넣을 사진이 없습니다.\n'썸네일'에서 사진을 아래 '여러 장 변환' 칸으로 끌어다 놓으세요."));
                return;
            }
            int year;
            // Years from 1900 up to next year are accepted.
            if (!int.TryParse(yearBox.Text.Trim(), out year) || year < 1900 || year > DateTime.Now.Year + 1)
            {
                Info(L.T("연도를 네 자리로 넣어 주세요. (예: 2003)"));
                return;
            }
            int month = monthBox.SelectedIndex, day = dayBox.SelectedIndex;
            if (day > 0 && month == 0)
            {
                Info(L.T("날을 넣으려면 달도 골라 주세요."));
                return;
            }
            // Example: a day of 30 with month 2 is refused, since February has 28 or 29 days.
            if (day > 0 && day > DateTime.DaysInMonth(year, month))
            {
                Info(L.F("{0}년 {1}월에는 {2}일이 없습니다.", year, month, day));
                return;
            }
            // Times are set at 12:00:00. A missing month or day becomes 1, so a year alone gives
            // January 1.
            var date = new DateTime(year, Math.Max(1, month), Math.Max(1, day), 12, 0, 0);
            string when = day > 0 ? L.Date(new DateTime(year, month, day), "yyyy년 M월 d일")
                : month > 0 ? L.Date(new DateTime(year, month, 1), "yyyy년 M월")
                : year.ToString();

            // Both buttons stay disabled until the finally block, which also covers the early
            // returns inside try.
            go.IsEnabled = fromFolder.IsEnabled = false;
            try
            {
                bool missingOnly = onlyMissing.IsChecked == true;
                status.Text = L.T("찍은 날짜를 살펴보는 중...");
                // Reading each file's EXIF date runs on the thread pool; only files without one
                // are kept when the box is ticked.
                List<string> targets = missingOnly
                    ? await Task.Run(() => files.Where(f => !PhotoDate.ExifOnly(f).HasValue).ToList())
                    : files;
                status.Text = "";
                if (targets.Count == 0)
                {
                    Info(L.N(files.Count, "넣은 사진 {0}장 모두 이미 찍은 날짜가 있습니다.\n날짜가 있는 사진도 바꾸려면 '찍은 날짜가 없는 사진만'을 끄세요."));
                    return;
                }
                string question = L.N(targets.Count, "사진 {0}장에 찍은 날짜 '{1}'을(를) 넣습니다.", when)
                    + (missingOnly && targets.Count < files.Count
                        ? "\n" + L.N(files.Count - targets.Count, "(이미 날짜가 있는 {0}장은 건너뜁니다)")
                        : "")
                    + "\n\n" + L.T("· 파일 이름 순서대로 1초씩 차이를 두어 순서가 그대로 남습니다.")
                    + "\n" + L.T("· JPG 는 화질 그대로 촬영 정보만 고칩니다. 그 밖의 형식은 파일 날짜를 바꿉니다.")
                    + "\n" + L.T("· 사진 파일에 바로 씁니다.")
                    + "\n\n" + L.T("계속할까요?");
                if (ask && Msg.Show(owner, question, L.T("날짜 일괄 변경"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                int inExif = 0, inFileDate = 0, failed = 0;
                string firstError = null;
                await Task.Run(() =>
                {
                    for (int i = 0; i < targets.Count; i++)
                    {
                        try
                        {
                            // Each file gets the base time plus its position in seconds, so the
                            // third file gets 12:00:02. A return of 1 counts as an EXIF write;
                            // anything else counts as a file-date change.
                            if (DateStamp.Write(targets[i], date.AddSeconds(i)) == 1) inExif++;
                            else inFileDate++;
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            if (firstError == null) firstError = Path.GetFileName(targets[i]) + ": " + ex.Message;
                        }
                        // Progress is posted every tenth file (indexes 0, 10, 20 ...) instead of
                        // for every file.
                        if (i % 10 == 0)
                        {
                            // Copied to a local so the queued update shows this index, not a later
                            // value of the loop variable.
                            int done = i;
                            Dispatcher.BeginInvoke((Action)(() =>
                                status.Text = L.T("날짜를 넣는 중...") + "  " + done + " / " + targets.Count));
                        }
                    }
                });
                status.Text = L.N(inExif + inFileDate, "{0}장에 날짜를 넣었습니다.")
                    + (inFileDate > 0 ? " " + L.N(inFileDate, "(그중 {0}장은 파일 날짜를 바꿈)") : "")
                    + (failed > 0 ? "  " + L.N(failed, "실패 {0}장") : "");
                if (failed > 0)
                    Msg.Show(owner, L.N(failed, "{0}장은 날짜를 넣지 못했습니다.") + "\n" + firstError,
                        L.T("날짜 일괄 변경"), MessageBoxButton.OK, MessageBoxImage.Warning);
                // Listeners are told the files changed once the loop ends, whatever the counts.
                RaiseFilesChanged();
            }
            finally
            {
                go.IsEnabled = fromFolder.IsEnabled = true;
            }
        }

        /// <summary>A folder name that starts with yyyyMMdd or yyMMdd gives its date.</summary>
        private static bool FolderDate(string name, out DateTime date)
        {
            // On failure the out value is DateTime.MinValue.
            date = DateTime.MinValue;
            if (string.IsNullOrEmpty(name)) return false;
            // Eight or six leading digits with no further digit after them. A seven-digit prefix
            // matches neither form, because the lookahead rejects the six-digit match.
            Match m = Regex.Match(name, @"^(\d{8}|\d{6})(?!\d)");
            if (!m.Success) return false;
            string digits = m.Groups[1].Value;
            int year, month, day;
            if (digits.Length == 8)
            {
                year = int.Parse(digits.Substring(0, 4));
                month = int.Parse(digits.Substring(4, 2));
                day = int.Parse(digits.Substring(6, 2));
            }
            else
            {
                int yy = int.Parse(digits.Substring(0, 2));
                // Two-digit years up to the current two-digit year go to 2000 and above; higher
                // ones go to the 1900s.
                year = yy <= DateTime.Now.Year % 100 ? 2000 + yy : 1900 + yy;
                month = int.Parse(digits.Substring(2, 2));
                day = int.Parse(digits.Substring(4, 2));
            }
            // Impossible dates such as month 13, day 0 or a 31st in a 30-day month return false.
            if (year < 1900 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
            date = new DateTime(year, month, day);
            return true;
        }

        private void Info(string text)
        {
            Msg.Show(Window.GetWindow(this), text, L.T("편집"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void RaiseFilesChanged()
        {
            if (FilesChanged != null) FilesChanged();
        }

        /// <summary>Decoding and saving run on a background STA thread, never the UI thread.</summary>
        private static void RunSta(Action work)
        {
            // Every call starts a new thread. As a background thread it won't keep the process
            // alive at exit.
            var t = new Thread(() => work());
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>Renders the preview of the current photo with the live readings.</summary>
        private void RenderPreview()
        {
            string file = currentFile;
            if (file == null)
            {
                // Bumping the token makes any render still running for the previous photo drop its
                // result.
                previewToken++;
                photo.Source = null;
                caption.Text = "";
                hint.Visibility = Visibility.Visible;
                return;
            }
            hint.Visibility = Visibility.Collapsed;
            // A render is already running, so this request is folded into one follow-up render.
            if (rendering) { renderAgain = true; return; }
            rendering = true; renderAgain = false;
            int token = ++previewToken;
            // The crop stage is wanted on the crop page until a crop is applied.
            bool cropStage = selectedPage == PageCrop && !cropApplied;
            // Everything the worker needs (decode cache, options snapshot, cloned edit) is taken
            // here on the UI thread; the worker touches no field of the pane.
            EditEngine.Decoded dec = decoded;
            EditOptions opts = Snapshot();
            PhotoEdit edit = pe.Clone();
            Track(opts, edit);
            // The compare image and film samples are drawn only on the first render for a photo.
            bool needExtras = extrasFor != file;
            string name = Path.GetFileName(file);
            if (photo.Source == null) caption.Text = name + "    " + L.T("여는 중...");
            RunSta(() =>
            {
                BitmapSource bmp = null, orig = null;
                BitmapSource[] films = null;
                string error = null;
                var info = new EditEngine.RenderInfo { PreviewMax = PreviewMax };
                try
                {
                    // The cached decode is reused while it belongs to this file.
                    if (dec == null || dec.Path != file) dec = EditEngine.Decode(file);
                    bmp = EditEngine.Render(dec, opts, edit, cropStage, info);
                    if (needExtras)
                    {
                        // The compare image and the effect samples are drawn once per photo.
                        orig = EditEngine.Render(dec, new EditOptions
                        {
                            Resize = false, NoAutoRotate = opts.NoAutoRotate,
                        }, null, false, new EditEngine.RenderInfo { PreviewMax = PreviewMax });
                        // A 120-pixel rendition is the source for the film sample tiles.
                        var strip = EditEngine.Render(dec, new EditOptions
                        {
                            Resize = true, ResizeSize = 120, NoAutoRotate = opts.NoAutoRotate,
                        }, null, false, null);
                        films = EditEngine.FilmVariants(strip);
                    }
                }
                catch (Exception ex) { error = ex.Message; dec = null; }
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    rendering = false;
                    // A newer request or a cleared photo has superseded this result. It is
                    // ignored, and a fresh render starts only if one is owed or the photo changed.
                    if (token != previewToken || file != currentFile)
                    {
                        if (renderAgain || file != currentFile) RenderPreview();   // superseded, and photo left
                        return;
                    }
                    decoded = dec;
                    if (films != null)
                    {
                        extrasFor = file;
                        originalBmp = orig;
                        filmThumbs = films;
                        for (int i = 0; i < filmImages.Length; i++)
                            if (filmImages[i] != null) filmImages[i].Source = films[i];
                    }
                    // During a compare hold the new preview waits in heldBmp and appears on
                    // release.
                    if (comparing) heldBmp = bmp; else photo.Source = bmp;
                    // A failed render never counts as the crop stage.
                    shownCropStage = cropStage && bmp != null;
                    shownW = bmp == null ? 0 : info.OutW;
                    shownH = bmp == null ? 0 : info.OutH;
                    overlay.SetImageSize(bmp == null ? 0 : bmp.PixelWidth, bmp == null ? 0 : bmp.PixelHeight);
                    // On the stage the overlay shows the frame saved in pe, so a frame survives
                    // re-renders.
                    if (shownCropStage) overlay.SetRect(pe.HasCrop, new Rect(pe.CropX, pe.CropY, pe.CropW, pe.CropH));
                    // Fits a ratio chosen while the cut view was showing, now that the stage's
                    // size is known.
                    if (shownCropStage && pendingRatio) { pendingRatio = false; ApplyCropRatio(); }
                    UpdateOverlay();
                    if (bmp == null) caption.Text = name + "    " + L.T("열 수 없습니다:") + " " + error;
                    else if (shownCropStage) UpdateCropCaption();
                    else caption.Text = name + "    " + dec.W + " x " + dec.H + "  →  " + shownW + " x " + shownH;
                    // A request that came in while this render ran is served now, with the newest
                    // readings.
                    if (renderAgain || file != currentFile) RenderPreview();
                }));
            });
        }

        private void ShowExif()
        {
            if (currentFile == null) return;
            Msg.Show(Window.GetWindow(this), EditEngine.ExifSummary(currentFile), L.T("촬영 정보"));
        }

        private static int FormatOf(string file)
        {
            // Maps an extension to the format index used by the format combo (0 JPG, 1 PNG, 2 BMP,
            // 3 TIF); any other extension gives -1.
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg": return 0;
                case ".png": return 1;
                case ".bmp": return 2;
                case ".tif":
                case ".tiff": return 3;
                default: return -1;
            }
        }

        /// <summary>The last copy saved for the open photo.</summary>
        private string lastSaved;
        private Button saveBtn;
        private const int PageOutput = 4;
        /// <summary>A copy was saved since the photo was opened.</summary>
        private bool savedSince;

        /// <summary>The photo picked in the album, if any.</summary>
        public Func<string> PickedPhoto;

        /// <summary>Save writes a new '원본_편집.형식' beside the original — never over it;
        /// with the decorator open it saves the decoration instead.</summary>
        private void SaveCurrent(Action<string> then = null)
        {
            if (running) return;
            // With the decorator open, Save stores the decoration and skips the photo copy
            // entirely.
            if (decor != null)
            {
                if (decor.SaveCopy(null)) { status.Text = L.T("꾸민 사진을 저장했습니다:") + " " + Path.GetFileName(decor.OutputPath); RaiseFilesChanged(); }
                return;
            }
            string src = currentFile;
            if (src == null || !File.Exists(src)) { Info(L.T("편집 화면에 사진이 없습니다.\n'썸네일'에서 사진을 두 번 눌러 여세요.")); return; }
            EditOptions opts = Snapshot();
            // Saving counts as applying: the readings being saved become the base.
            MarkBase();      // saved readings are the applied ones
            string dir = Path.GetDirectoryName(src), stem = Path.GetFileNameWithoutExtension(src) + L.T("_편집");
            // The format index is clamped to the four known extensions.
            string ext = EditOptions.Extensions[Math.Max(0, Math.Min(3, opts.Format))], dst = Path.Combine(dir, stem + ext);
            // Example: if photo_편집.jpg exists, photo_편집2.jpg is tried next, then photo_편집3.jpg,
            // until a free name is found.
            for (int caret = 2; File.Exists(dst); caret++) dst = Path.Combine(dir, stem + caret + ext);

            SetRunning(true, false);
            status.Text = L.T("저장하는 중...");
            PhotoEdit edit = pe.Clone();
            RunSta(() =>
            {
                string error = null;
                try
                {
                    // The save decodes the file again and renders at full size with no preview
                    // limit, instead of reusing the preview's decode.
                    var work = EditEngine.Decode(src);
                    EditEngine.Save(EditEngine.Render(work, opts, edit, false, null), work.Frame, opts, dst);
                }
                catch (Exception ex) { error = ex.Message; }
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    SetRunning(false, false);
                    // On error nothing is recorded as saved; the message goes to the status line
                    // and a dialog.
                    if (error != null) { status.Text = L.T("저장하지 못했습니다."); Info(L.T("저장하지 못했습니다.") + "\n" + error); return; }
                    status.Text = L.T("저장했습니다:") + " " + Path.GetFileName(dst);
                    savedSince = true;
                    lastSaved = dst;
                    // Runs only after a successful save, with the new path.
                    if (then != null) then(dst);
                    RaiseFilesChanged();
                }));
            });
        }

        private void SetRunning(bool on, bool batch)
        {
            running = on;
            foreach (var b in actionButtons) b.IsEnabled = !on;
            menu.IsEnabled = !on;
            // During a batch the run button stays enabled as the stop button; during a single save
            // it is disabled.
            runButton.IsEnabled = !on || batch;   // while running it is the 중지 button
            runButton.Content = on && batch ? L.T("중지") : RunLabel;
            progress.Visibility = on && batch ? Visibility.Visible : Visibility.Collapsed;
        }

        public void CancelRun()
        {
            // The batch loop checks the flag before each file, so the file in progress still
            // finishes.
            cancel = true;
        }

        private void RunOrCancel()
        {
            // A second press during a run requests a stop and disables the button so the request
            // isn't repeated.
            if (running) { cancel = true; runButton.IsEnabled = false; return; }
            var files = BinFiles;
            if (files.Count == 0)
            {
                Info(L.T("여러 장 변환에 추가한 사진이 없습니다.\n'썸네일'에서 바꿀 사진을 아래 칸으로 끌어다 놓으세요."));
                return;
            }
            EditOptions opts = Snapshot();
            if (opts.FolderMode == 1 && string.IsNullOrWhiteSpace(opts.CustomFolder))
            {
                Info(L.T("'저장 설정'에서 저장할 폴더를 지정하세요."));
                return;
            }
            // The batch settings are stored before running; a failed write doesn't stop the batch.
            try { IniStore.Save(opts, OptionsFile); } catch { }
            var targets = new List<string>();
            // Seeded with every source's full path, so no output can be given a source's name.
            var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string src in files)
            {
                try { assigned.Add(Path.GetFullPath(src)); } catch { assigned.Add(src); }
            }
            bool overwriteProtection = opts.FolderMode == 1;
            int existingOutputs = 0;
            for (int i = 0; i < files.Count; i++)
            {
                string natural = EditEngine.OutputPath(files[i], opts, i + 1);
                string dst = natural;
                try { natural = dst = Path.GetFullPath(natural); }
                catch { }
                // Never reuse a source path or a path already assigned earlier in the batch;
                // in a chosen folder, existing files are not reused either.
                for (int caret = 2; !assigned.Add(dst) || (overwriteProtection && File.Exists(dst)); caret++)
                    dst = Path.Combine(Path.GetDirectoryName(natural), Path.GetFileNameWithoutExtension(natural) + "_" + caret + Path.GetExtension(natural));
                targets.Add(dst);
                // In a chosen folder existing names were already skipped, so only the subfolder
                // mode can report existing outputs here.
                if (File.Exists(dst)) existingOutputs++;
            }
            bool skipExisting = false;
            Window owner = Window.GetWindow(this);
            if (existingOutputs > 0)
            {
                var ask = Msg.Show(owner,
                    L.N(existingOutputs, "저장할 새 폴더에 전에 변환해 둔 같은 이름의 파일이 {0}개 있습니다.\n원본 사진은 덮어쓰지 않습니다.\n\n예: 덮어쓰기\n아니요: 그 파일들은 건너뛰기\n취소: 변환하지 않음"),
                    L.T("편집"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.No);
                if (ask == MessageBoxResult.Cancel) return;
                skipExisting = ask == MessageBoxResult.No;
            }
            cancel = false;
            SetRunning(true, true);
            // One progress step per bin file.
            progress.Maximum = files.Count;
            progress.Value = 0;
            RunSta(() =>
            {
                int done = 0, failed = 0, skipped = 0;
                string firstError = null, lastFolder = null;
                var watch = Stopwatch.StartNew();
                for (int i = 0; i < files.Count && !cancel; i++)
                {
                    string src = files[i];
                    int n = i + 1;
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Shows the files finished before this one: while the third file converts,
                        // the bar reads 2.
                        progress.Value = n - 1;
                        status.Text = n + " / " + files.Count + "  " + Path.GetFileName(src);
                    }));
                    try
                    {
                        string dst = targets[i];
                        // The output path is checked against the source once more just before
                        // writing.
                        if (string.Equals(Path.GetFullPath(dst), Path.GetFullPath(src), StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(L.T("저장 위치가 원본 파일과 같습니다."));
                        if (skipExisting && File.Exists(dst)) { skipped++; continue; }
                        BitmapFrame frame;
                        // The batch renders straight from the path with the snapshot options;
                        // per-photo turns, angle and crop in pe aren't passed.
                        EditEngine.Save(EditEngine.Render(src, opts, out frame), frame, opts, dst);
                        lastFolder = Path.GetDirectoryName(dst);
                        done++;
                    }
                    catch (Exception ex) { failed++; if (firstError == null) firstError = Path.GetFileName(src) + ": " + ex.Message; }
                }
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Read before SetRunning, so the summary can say whether the run was stopped.
                    bool wasCancelled = cancel;
                    SetRunning(false, true);
                    string doneText = L.N(done, "{0}개 변환 완료") +
                        (skipped > 0 ? ", " + L.N(skipped, "{0}개 건너뜀") : "") +
                        (failed > 0 ? ", " + L.N(failed, "{0}개 실패") : "") +
                        (wasCancelled ? " " + L.T("(중지됨)") : "") + "  (" + L.F("{0}초", watch.Elapsed.TotalSeconds.ToString("0.0")) + ")";
                    status.Text = doneText;
                    if (done > 0) RaiseFilesChanged();
                    string summary = doneText;
                    if (failed > 0) summary += "\n\n" + L.T("첫 오류:") + " " + firstError;
                    if (lastFolder != null) summary += "\n\n" + L.T("저장 폴더를 열까요?") + "\n" + lastFolder;
                    // The Yes/No buttons appear only when something was written; Yes opens that
                    // folder in Explorer.
                    if (Msg.Show(owner, summary, L.T("편집"),
                            lastFolder != null ? MessageBoxButton.YesNo : MessageBoxButton.OK,
                            failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information) == MessageBoxResult.Yes
                        && lastFolder != null)
                    {
                        try { Process.Start("explorer.exe", "\"" + lastFolder + "\""); } catch { }
                    }
                }));
            });
        }

        /// <summary>Test hook: drive the apply-and-save path without showing any dialog.</summary>
        internal void TestSave() { SaveCurrent(); }
        internal string StatusText { get { return status.Text; } }
        internal string CaptionText { get { return caption.Text; } }
        internal void TestExpand(int index) { SelectPage(index); }
        internal void TestScrollMenuEnd()
        {
            menuScroll.UpdateLayout();
            menuScroll.ScrollToEnd();
        }
        /// <summary>
        /// Marks the crop as applied and renders without the crop page's check that a frame was
        /// drawn.
        /// </summary>
        internal void TestCropApply() { cropApplied = true; MarkBase(); RenderPreview(); }
        internal void TestColor(int film, int grain, int temperature, int shadows)
        {
            Collect();
            o.Film = film; o.Grain = grain; o.Temperature = temperature; o.Shadows = shadows;
            BuildMenu();
            MarkBase();
            RenderPreview();
        }
        internal void TestUndo() { Undo(); }
        internal int UndoCount { get { return undo.Count; } }
        /// <summary>
        /// Sets an angle directly, keeps the other widget readings, and applies it.
        /// </summary>
        internal void TestAngle(double degrees) { pe.Angle = degrees; Rebuild(); MarkBase(); RenderPreview(); }
        internal void TestTurn() { pe.TurnRight(); MarkBase(); RenderPreview(); }
        /// <summary>
        /// Ticks a film tile without pressing Apply, leaving a pending color change.
        /// </summary>
        internal void TestPendingFilm(int film)
        {
            SelectPage(2);
            ((RadioButton)pages[2].Children.OfType<UniformGrid>().First().Children[film]).IsChecked = true;
        }
        internal void TestClickTab(int index) { ((RadioButton)tabBar.Children[index]).IsChecked = true; }
        internal string TestState
        {
            get
            {
                return "page=" + selectedPage + " film=" + o.Film + " filmSel=" + filmSel
                    + " angle=" + pe.Angle + " turns=" + pe.Turns + " resize=" + o.Resize
                    + " crop=" + pe.HasCrop + " file=" + Path.GetFileName(currentFile ?? "");
            }
        }
        /// <summary>
        /// Changes the angle with no Touch and no Apply, so the change stays pending for the rotate
        /// page.
        /// </summary>
        internal void TestPendingAngle(double degrees) { SelectPage(PageTurn); pe.Angle = degrees; }
        /// <summary>
        /// Sets the ratio fields, rebuilds the menu so the widgets show them, then fits the frame.
        /// </summary>
        internal void TestRatio(int index, bool tall) { cropRatioIdx = index; cropPortrait = tall; Rebuild(); ApplyCropRatio(); }

        /// <summary>
        /// 꾸미기: the decorator's palette docked in the menu, with buttons to decorate
        /// the last edited copy and to save the decoration.
        /// </summary>
        private StackPanel decorHead;
        private Border paletteHost;

        private void BuildDecorate(StackPanel g)
        {
            Action<string> note = t => g.Children.Add(new TextBlock
            {
                Text = t, Foreground = UI.Brush("#555555"), FontSize = 12,
                TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 0, 0, 16),
            });
            decorHead = new StackPanel();
            paletteHost = new Border();
            // The palette spot sits above the buttons. g is then pointed at decorHead, so the rows
            // below go under the palette.
            g.Children.Add(paletteHost);
            g.Children.Add(decorHead);
            g = decorHead;

            Rule(g, 30, 26);
            note(L.T("기본은 원본 사진 꾸미기입니다. 편집 후 꾸미기를 원하면 편집 후 저장하고 아래의 버튼을 누르세요."));
            var reuse = new Button
            {
                Content = L.T("편집한 사진으로 꾸미기"), Width = 168, Height = 30,
                Style = Look.Action(false), Margin = new Thickness(0, 0, 8, 0),
            };
            var create = new Button
            {
                Content = L.T("꾸미기 저장"), Width = 110, Height = 30, Style = Look.Action(true),
                ToolTip = L.T("꾸민 사진을 원본 옆에 '파일명_꾸밈' 으로 새로 저장합니다. 원본은 그대로 둡니다. (Ctrl+S)"),
            };
            create.Click += (s, e) => SaveCurrent();
            // Closes the decorator, then opens the edited copy fresh. Because this page is still
            // selected, Open's switch to the editing view starts the decorator on that copy.
            reuse.Click += (s, e) =>
            {
                string found = FindEdited();
                if (found == null) { Info(L.T("편집한 사진이 없습니다.")); return; }
                if (!EndDecorate()) return;
                Open(found, true);
            };
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 18) };
            line.Children.Add(reuse);
            line.Children.Add(create);
            g.Children.Add(line);
            note(L.T("꾸미기 저장을 누르면 원본은 보관하고 '파일명_꾸밈'으로 새로 저장됩니다."));

            // A rebuilt menu replaces the previous pair.
            actionButtons.RemoveAll(x => x.Tag as string == "decor");
            reuse.Tag = create.Tag = "decor";
            actionButtons.Add(reuse);
            actionButtons.Add(create);

            decorHead.SizeChanged += (s, e) => FitPalette();
            AttachPalette();
        }

        /// <summary>Docks the open decorator's palette into the menu (or empties the spot
        /// when no decorator is open).</summary>
        private void AttachPalette()
        {
            if (paletteHost == null) return;
            if (decor == null) { paletteHost.Child = null; return; }
            FrameworkElement p = decor.DockPalette();
            // The palette is taken from its current Border first, because a WPF element can have
            // only one parent.
            var b = p.Parent as Border;
            // Nothing to do when it already sits here.
            if (b == paletteHost) return;
            if (b != null) b.Child = null;
            paletteHost.Child = p;
            FitPalette();
            UpdateTabTitle();
        }

        /// <summary>On the decorate page the title above the menu is the palette's title.</summary>
        private void UpdateTabTitle()
        {
            // The title shows the palette's name only on the decorate page with a docked palette;
            // otherwise it is a single space.
            tabTitle.Text = selectedPage == PageDecor && decor != null && paletteHost != null && paletteHost.Child != null
                ? decor.PaletteTitle : " ";
        }

        private void FitPalette()
        {
            if (paletteHost == null || decorHead == null) return;
            // Fills the scroller's height minus the buttons below and 70 pixels of spacing, never
            // under 110. Example: a 700-pixel scroller with a 200-pixel head gives 430.
            paletteHost.Height = Math.Max(110, menuScroll.ActualHeight - decorHead.ActualHeight - 36 - 34);
        }

        /// <summary>The edited copy of the open photo: the one saved last, else the newest
        /// '이름_편집[N]' file beside it.</summary>
        private string FindEdited()
        {
            if (currentFile == null) return null;
            // The copy saved in this session wins while it still exists.
            if (lastSaved != null && File.Exists(lastSaved)) return lastSaved;
            try
            {
                string dir = Path.GetDirectoryName(currentFile), name = Path.GetFileNameWithoutExtension(currentFile);
                // Looks beside the photo for name + suffix + digits only, trying both the
                // translated suffix and the plain Korean one. Example: trip_편집.jpg and
                // trip_편집3.png qualify, trip_편집_old.jpg does not. The newest by write time is
                // returned.
                return new[] { L.T("_편집"), "_편집" }.Distinct()
                    .SelectMany(suf => Directory.GetFiles(dir, name + suf + "*")
                        .Where(f => ImageLoader.IsImage(f) && Path.GetFileNameWithoutExtension(f).Substring((name + suf).Length).All(char.IsDigit)))
                    .OrderByDescending(f => File.GetLastWriteTime(f)).FirstOrDefault();
            }
            catch { return null; }
        }

        private void PageAct(Dictionary<int, Action> acts)
        {
            Action a;
            // Ignored during a save or batch, or when the current page has no action of that kind.
            if (!running && acts.TryGetValue(selectedPage, out a)) a();
        }

        /// <summary>A button of the Apply/Cancel/Save row, registered so a running job can
        /// grey it out with the rest.</summary>
        private Button ActionBtn(string text, bool primary, string tip, Action click)
        {
            var b = new Button
            {
                Content = text, Width = 92, Height = 30, Style = Look.Action(primary), Margin = new Thickness(4, 0, 4, 0),
                ToolTip = tip,
            };
            b.Click += (s, e) => click();
            // Registered so SetRunning can disable it.
            actionButtons.Add(b);
            return b;
        }

        private static string RunLabel { get { return L.T("일괄 변환 후 저장"); } }

        private static FlatButton TopButton(string icon, string label, string tip)
        {
            // Icon size 15, with a 12-point label set just right of the icon.
            var b = new FlatButton(icon, label, 15, false, true) { Padding = new Thickness(8, 6, 9, 6), ToolTip = tip };
            b.Label.FontSize = 12;
            b.Label.Margin = new Thickness(5, 0, 0, 1);
            return b;
        }

        private sealed class StatusLine
        {
            public Action<string> Changed;
            private string text = "";

            public string Text
            {
                get { return text; }
                set
                {
                    // Null becomes an empty string. Listeners are notified on every set, even when
                    // the text is unchanged.
                    text = value ?? "";
                    if (Changed != null) Changed(text);
                }
            }
        }

        /// <summary>
        /// One undo step. Key is the KeyOf text of Options and Edit, which Track compares to skip
        /// identical steps.
        /// </summary>
        private sealed class State
        {
            public EditOptions Options;
            public PhotoEdit Edit;
            public string Key;
        }
    }
}
