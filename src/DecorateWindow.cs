/*
 * Hosts a photo-decorating editor: the constructor loads the image, fixes the page size to the
 * file's full pixel size, stacks the skin, photo, sticker, stroke, text and overlay layers on one
 * canvas, builds the toolbar and footer, and wires mouse, wheel, key and closing handlers before
 * loading the sidecar and choosing the pencil. Static OriginalOf and Open decide whether a
 * decorated copy should reopen its source instead, then run the window modally. Detach and
 * DockPalette let a host window take over the editor's content and the sticker/skin palette, so
 * input handlers and dialog ownership move with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
 sealed partial class DecorateWindow : Window
 {
  /// <summary>
  /// Tool ids double as indexes into the colors and widths arrays, so both arrays must keep one
  /// entry per id from 0 to 9.
  /// </summary>
  const int Pencil = 0, Marker = 1, Highlighter = 2, Eraser = 3, TextTool = 4, StickerTool = 5, FrameTool = 6, Dropper = 7, Bucket = 8, LineTool = 9;
  const int LineSolid = 9, LineDot = 10, LineBar = 11;
  /// <summary>
  /// Static, so the two grain bitmaps are built once and shared by every window; each window only
  /// scales its own mask brushes from them.
  /// </summary>
  static BitmapSource grainBitmap, roughBitmap;
  static string Suffix { get { return L.T("_꾸밈"); } }
  readonly string path;
  /// <summary>
  /// Page size in the file's full pixel coordinates, which can be larger than the loaded bitmap;
  /// all layers draw in this space.
  /// </summary>
  readonly int W, H;
  /// <summary>
  /// Size factor relative to a 1600-pixel long side, e.g. a 4000×3000 photo gives 2.5, so textures
  /// scale with the image.
  /// </summary>
  readonly double unit;
  readonly Brush grainMask, roughMask;
  int PW, PH;
  double fx, fy;
  Skin skin;
  Drawing skinUnderDrawing, skinOverDrawing;
  StickerItem selectedSticker;
  int lineKind;
  bool lineFree;
  bool liveStraight;
  FontFamily textFont;
  bool textBold;
  static Color C(string hex) { return (Color)ColorConverter.ConvertFromString(hex); }

  readonly Canvas viewport = new Canvas { ClipToBounds = true, Background = UI.Brush("#E6E6E6"), Focusable = true };
  readonly Canvas holder = new Canvas();
  readonly Canvas page = new Canvas();
  readonly Image photo = new Image { Stretch = Stretch.Fill };
  readonly VisualLayer strokeLayer = new VisualLayer { ClipToBounds = true },
                       liveLayer = new VisualLayer { ClipToBounds = true };
  readonly Canvas textLayer = new Canvas(), stickerLayer = new Canvas();
  readonly Rectangle band = new Rectangle { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
  readonly List<StrokeItem> strokes = new List<StrokeItem>();
  readonly List<TextItem> texts = new List<TextItem>();
  readonly List<StickerItem> stickers = new List<StickerItem>();
  readonly Image skinUnder = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false },
                 skinOver  = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };

  /// <summary>
  /// Each entry pairs two actions; the two lists are kept as stacks of such pairs.
  /// </summary>
  readonly List<KeyValuePair<Action, Action>> undo = new List<KeyValuePair<Action, Action>>();
  readonly List<KeyValuePair<Action, Action>> redo = new List<KeyValuePair<Action, Action>>();

  /// <summary>
  /// Default color per tool id, in the same order as the tool constants.
  /// </summary>
  readonly Color[] colors = new Color[]
  {
   C("#D8362B"), C("#222222"), C("#FFD60A"), C("#000000"),
   C("#222222"), C("#D8362B"), C("#222222"), C("#222222"),
   C("#D8362B"), C("#222222"),
  };
  readonly double[] widths = { 5, 4, 22, 0, 0, 0, 0, 0, 0, 4 };
  /// <summary>
  /// Starting smoothing level, inside the 0–5 integer range that smoothSlider snaps to.
  /// </summary>
  int smooth = 3;
  double textSize = 56, scale = 1;
  bool autoFit = true;

  readonly ToolChip[] chips = new ToolChip[6];
  readonly StackPanel stickerOptions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
  readonly Border lineBox = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(4),
   BorderThickness = new Thickness(3.5), Background = Brushes.White };
  readonly Border fillBox = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
  readonly TextBlock skinHint = new TextBlock { Text = L.T("왼쪽 목록에서 스킨을 고르세요."), Foreground = UI.Sub,
   VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
  /// <summary>
  /// Opacity is chosen in percent from 10 to 100, shown as text like "100%" beside the slider.
  /// </summary>
  readonly Slider opacitySlider = new Slider { Minimum = 10, Maximum = 100, Value = 100, Width = 110,
   VerticalAlignment = VerticalAlignment.Center, Style = Look.SlimSlider, IsMoveToPointEnabled = true };
  readonly TextBlock opacityText = new TextBlock { Width = 40, Text = "100%", VerticalAlignment = VerticalAlignment.Center,
   Margin = new Thickness(4, 0, 0, 0) };
  Border lineWrap, fillWrap, skinBtn;
  bool opacityHooked;
  ToolChip frameChip, dropperChip, bucketChip, lineChip;
  FlatButton undoBtn, redoBtn;
  readonly StackPanel lineOptions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed },
                      lineDrawGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center },
                      smoothGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
  readonly List<RadioButton> lineKindPills = new List<RadioButton>(), lineDrawPills = new List<RadioButton>();
  readonly Border currentBox = new Border { Width = 18, Height = 18, BorderBrush = UI.Ink, BorderThickness = new Thickness(1.6),
   Margin = new Thickness(1, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = L.T("현재 색상") };
  readonly StackPanel frameOptions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
  readonly TextBlock skinName = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 };
  readonly TextBlock dropperHint = new TextBlock { Text = L.T("사진 위를 누르면 그 자리의 색을 뽑아, 쓰던 도구의 색으로 삼습니다."), VerticalAlignment = VerticalAlignment.Center, Foreground = UI.Brush("#555555") };
  readonly TextBlock bucketHint = new TextBlock { Text = L.T("색을 고른 뒤 장식을 누르면 그 색으로 칠합니다. 테두리가 따로 있는 장식은 안쪽이 칠해집니다."), VerticalAlignment = VerticalAlignment.Center, Foreground = UI.Brush("#555555"), Visibility = Visibility.Collapsed };
  readonly List<Border> swatches = new List<Border>();
  readonly StackPanel penOptions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
  readonly StackPanel textOptions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
  readonly TextBlock eraserHint = new TextBlock { Text = L.T("선 위를 문지르면 그 선이 지워집니다."), VerticalAlignment = VerticalAlignment.Center, Foreground = UI.Brush("#555555") };
  readonly StackPanel eraserOptions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
  /// <summary>
  /// Range 6–80 with a start value of 14, matching eraserSize and eraserText so slider, field and
  /// label agree before the first change.
  /// </summary>
  readonly Slider eraserSlider = new Slider { Minimum = 6, Maximum = 80, Value = 14, Width = 120,
   VerticalAlignment = VerticalAlignment.Center, Style = Look.SlimSlider, IsMoveToPointEnabled = true };
  readonly TextBlock eraserText = new TextBlock { Text = "14", Width = 22, VerticalAlignment = VerticalAlignment.Center,
   Margin = new Thickness(4, 0, 0, 0) };
  readonly Ellipse eraserRing = new Ellipse { Visibility = Visibility.Collapsed, IsHitTestVisible = false,
   Stroke = UI.Ink, Fill = UI.Brush("#40FFFFFF") };
  double eraserSize = 14;
  readonly Slider widthSlider = new Slider { Minimum = 1, Maximum = 60, Width = 120, VerticalAlignment = VerticalAlignment.Center, Style = Look.SlimSlider, IsMoveToPointEnabled = true };
  readonly Slider smoothSlider = new Slider { Minimum = 0, Maximum = 5, Width = 110, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center, Style = Look.SlimSlider, IsMoveToPointEnabled = true };
  readonly Slider sizeSlider = new Slider { Minimum = 10, Maximum = 200, Width = 120, VerticalAlignment = VerticalAlignment.Center, Style = Look.SlimSlider, IsMoveToPointEnabled = true };
  readonly TextBlock widthText = new TextBlock { Width = 22, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
  readonly TextBlock smoothText = new TextBlock { Width = 64, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
  readonly TextBlock sizeText = new TextBlock { Width = 26, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
  readonly ComboBox fontBox = new ComboBox { Width = 170, VerticalAlignment = VerticalAlignment.Center };
  readonly CheckBox boldBox = new CheckBox { Content = L.T("굵게"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
  readonly List<FontFamily> fonts = new List<FontFamily>();
  readonly TextBlock status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
  readonly TextBlock zoomText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = UI.Sub, Margin = new Thickness(10, 0, 4, 0) };

  int tool = Pencil, backTool = Pencil;
  /// <summary>
  /// ox and oy are the current pan offset; panOx and panOy snapshot it when a middle-button pan
  /// starts, so moves apply relative to that start.
  /// </summary>
  double ox, oy, panOx, panOy;
  bool dirty, syncing, closingConfirmed;
  /// <summary>
  /// Non-null only while a stroke is being drawn; the lost-capture handler checks it to finish a
  /// stroke cut short.
  /// </summary>
  List<Point> livePts;
  StrokeItem liveStroke;
  bool erasing, panning, banding;
  List<KeyValuePair<int, StrokeItem>> erased;
  Point panStart, bandStart;
  TextItem selectedText;
  bool fillTarget;
  readonly UniformGrid paletteTabs = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 6) };
  readonly UniformGrid paletteGrid = new UniformGrid { Columns = 3, VerticalAlignment = VerticalAlignment.Top };
  /// <summary>
  /// Set by Detach to the window now hosting the content; null while the editor shows in its own
  /// window.
  /// </summary>
  Window embeddedIn;
  bool paletteDocked;
  bool paletteSkins;
  string paletteGroup;
  FrameworkElement palette;

  Popup openMenu;
  FrameworkElement openAnchor;
  Window menuWindow;

  const double CursorScale = 1.2, CursorOffset = 1.5;

  const string MoveIcon = "M12 2v20 M2 12h20 M9 5l3-3 3 3 M9 19l3 3 3-3 M5 9l-3 3 3 3 M19 9l3 3-3 3";

  bool fitGrow;

  public DecorateWindow(Window owner, string file)
  {
   path = file;
   Owner = owner;
   Title = L.T("꾸미기") + " - " + Path.GetFileName(file);
   this.FontFamily = UI.Text; FontSize = 12;
   Width = 1280; Height = 860; MinWidth = 900; MinHeight = 500;
   WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
   // Opens maximized when the owner is maximized, so the editor fills the same space.
   if (owner != null && owner.WindowState == WindowState.Maximized) WindowState = WindowState.Maximized;
   Background = Brushes.White;

   Settings settings = Settings.Current;
   BitmapSource bmp = ImageLoader.Load(file, 2600, settings.AutoRotate, false);
   int w, h, bpp;
   // Prefers the size reported from the file; if that read fails, the loaded bitmap's own size is
   // used.
   if (!ImageLoader.ReadInfo(file, out w, out h, out bpp)) { w = bmp.PixelWidth; h = bmp.PixelHeight; }
   // If the bitmap and the file info disagree on landscape versus portrait (for example after
   // auto-rotation), width and height are swapped so the page matches what is shown.
   if (bmp.PixelWidth > bmp.PixelHeight != w > h) { int t = w; w = h; h = t; }
   W = w; H = h;
   unit = Math.Max(W, H) / 1600.0;
   // Only the first window builds the shared grain bitmaps; later windows reuse them.
   if (grainBitmap == null)
   {
    grainBitmap = MakeGrain(0.46, 0.95);
    roughBitmap = MakeGrain(0.34, 1.7);
   }
   grainMask = GrainBrush(grainBitmap, 2.7 * unit);
   roughMask = GrainBrush(roughBitmap, 1.5 * unit);

   photo.Source = bmp;
   // The photo is stretched to the full W×H page, so a smaller loaded bitmap still fills the page
   // that strokes and stickers are placed on.
   photo.Width = W; photo.Height = H;
   RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.HighQuality);
   band.Stroke = chromeBrush;
   band.StrokeDashArray = new DoubleCollection { 4, 3 };
   // Children are added bottom to top: skinUnder sits behind the photo, skinOver over it, then
   // stickers, saved strokes, the live stroke, texts, the selection band and the eraser ring on
   // top.
   page.Children.Add(skinUnder);
   page.Children.Add(photo);
   page.Children.Add(skinOver);
   page.Children.Add(stickerLayer);
   page.Children.Add(strokeLayer);
   page.Children.Add(liveLayer);
   page.Children.Add(textLayer);
   page.Children.Add(band);
   page.Children.Add(eraserRing);
   holder.Children.Add(page);
   viewport.Children.Add(holder);
   LayoutPage();

   Stickers.Reload();
   Skins.Reload();
   LoadFonts();

   DockPanel root = new DockPanel();
   Border toolbar = BuildToolbar();
   DockPanel.SetDock(toolbar, Dock.Top);
   root.Children.Add(toolbar);

   DockPanel foot = new DockPanel();
   StackPanel zoom = new StackPanel { Orientation = Orientation.Horizontal };
   zoom.Children.Add(zoomText);
   zoom.Children.Add(FootButton(L.T("원래 크기"), L.T("사진을 원래 크기(100%)로 봅니다"), Actual));
   // Turning autoFit back on also lets later viewport resizes refit; fitGrow is set before Fit
   // runs.
   zoom.Children.Add(FootButton(L.T("화면 맞춤"), L.T("사진 전체가 보이게 맞춥니다"), () => { autoFit = true; fitGrow = true; Fit(); }));
   DockPanel.SetDock(zoom, Dock.Right);
   foot.Children.Add(zoom);
   status.TextTrimming = TextTrimming.CharacterEllipsis;
   foot.Children.Add(status);
   Border footBar = new Border { Child = foot, Padding = new Thickness(10, 3, 8, 3), BorderBrush = lineBrush,
    BorderThickness = new Thickness(0, 1, 0, 0), Background = UI.Brush("#FAFAFA") };
   DockPanel.SetDock(footBar, Dock.Bottom);
   root.Children.Add(footBar);
   root.Children.Add(viewport);
   Content = root;
   SetStatus(null);

   // While autoFit is on, every resize of the viewport refits the page.
   viewport.SizeChanged += (o, e) => { if (autoFit) Fit(); };
   viewport.MouseLeftButtonDown += StageDown;
   viewport.MouseMove += StageMove;
   viewport.MouseLeftButtonUp += StageUp;
   viewport.MouseLeave += (o, e) => { eraserRing.Visibility = Visibility.Collapsed; };
   // The middle button pans in any tool: it records the start point and current offsets, captures
   // the mouse and marks the event handled.
   viewport.MouseDown += (o, e) =>
   {
    if (e.ChangedButton != MouseButton.Middle) return;
    panning = true;
    panStart = e.GetPosition(viewport);
    panOx = ox; panOy = oy;
    viewport.CaptureMouse();
    viewport.Cursor = Cursors.SizeAll;
    e.Handled = true;
   };
   viewport.MouseUp += (o, e) =>
   {
    if (e.ChangedButton != MouseButton.Middle || !panning) return;
    panning = false;
    viewport.ReleaseMouseCapture();
    SetCursor();
   };
   // If capture is lost mid-gesture, an unfinished stroke is ended and erasing and panning stop,
   // so no drag stays stuck on.
   viewport.LostMouseCapture += (o, e) =>
   {
    if (livePts != null) EndStroke();
    erasing = false; panning = false;
   };
   PreviewMouseWheel += OnWheel;
   PreviewKeyDown += OnKey;
   Closing += OnClosing;

   // The sidecar is read before the first SetTool and RefreshUndo, so the tool state and undo
   // buttons start from what it loaded.
   LoadSidecar();
   SetTool(Pencil);
   RefreshUndo();
  }

  public bool Saved { get; private set; }

  // 이어서 고치려고 연 그림이 꾸밈 사본이면 원본 경로를, 아니면 null을 돌려준다.
  public static string OriginalOf(string file)
  {
   // Example: "trip_꾸밈.png" gives the base name "trip", so "trip.jpg" is returned if it is an
   // image and its sidecar exists.
   string name = Path.GetFileNameWithoutExtension(file);
   // Accepts either the value of Suffix or the literal "_꾸밈" at the end of the name.
   string suffix = name.EndsWith(Suffix, StringComparison.Ordinal) ? Suffix
                 : name.EndsWith("_꾸밈", StringComparison.Ordinal) ? "_꾸밈" : null;  // 예전에 만든 이름도
   if (suffix == null) return null;
   string dir = Path.GetDirectoryName(file);
   string baseName = name.Substring(0, name.Length - suffix.Length);
   try
   {
    // The wildcard also matches names like "trip.old.jpg", so the exact base name is compared
    // again, ignoring case; the first image that also has a sidecar wins.
    foreach (string p in Directory.GetFiles(dir, baseName + ".*"))
     if (ImageLoader.IsImage(p) && string.Equals(Path.GetFileNameWithoutExtension(p), baseName, StringComparison.OrdinalIgnoreCase)
         && File.Exists(SidecarOf(p))) return p;
   }
   catch { }
   return null;
  }

  /// <summary>
  /// Returns whether the editor saved; false on cancel or on any failure while opening.
  /// </summary>
  public static bool Open(Window owner, string file)
  {
   try
   {
    // 원본이 있다면 어느 쪽에서 이어갈지 고른다.
    string orig = OriginalOf(file);
    if (orig != null)
    {
     MessageBoxResult m = Msg.Show(owner,
      L.F("이 사진은 꾸며서 저장한 사본입니다.\n원본({0})을 열어 전에 꾸민 내용을 이어서 고칠까요?\n\n'아니요'를 누르면 이 사본 위에 새로 꾸밉니다.", Path.GetFileName(orig)),
      L.T("꾸미기"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.None);
     if (m == MessageBoxResult.Cancel) return false;
     // Yes edits the original instead; No keeps the copy as the file to decorate; Cancel returns
     // before any window is made.
     if (m == MessageBoxResult.Yes) file = orig;
    }
    var w = new DecorateWindow(owner, file);
    w.ShowDialog();
    MainWindow mw = owner as MainWindow;
    // Only a MainWindow owner gets its album list rebuilt, and only when the editor reports album
    // changes.
    if (w.AlbumsChanged && mw != null) mw.RebuildAlbumList();
    return w.Saved;
   }
   catch (Exception ex)
   { UI.Log(ex); Msg.Show(owner, L.T("이 사진은 꾸미기로 열 수 없습니다.") + "\n" + ex.Message,
     L.T("꾸미기"), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None); return false; }
  }

  public event Action CloseRequested;

  /// <summary>
  /// Window used as owner for dialogs: the host window once embedded, otherwise the editor itself.
  /// </summary>
  Window Dlg { get { return embeddedIn ?? this; } }

        /// <summary>
        /// Hands the editor's content to a host window and returns it for the host to place.
        /// </summary>
        public FrameworkElement Detach(Window host)
        {
            embeddedIn = host;

            FrameworkElement root = (FrameworkElement)Content;
            Content = null;
            // The wheel and key handlers move from this window to the detached root, because this
            // window no longer contains that content.
            PreviewMouseWheel -= OnWheel;
            PreviewKeyDown -= OnKey;
            root.PreviewMouseWheel += OnWheel;
            root.PreviewKeyDown += OnKey;
            // A press on the viewport takes focus unless focus is already inside the editor, so
            // the root's key handler keeps getting keys.
            viewport.PreviewMouseDown += (o, ev) => { if (!root.IsKeyboardFocusWithin) viewport.Focus(); };
            return root;
        }

        public string PaletteTitle { get { return paletteSkins ? L.T("스킨") : L.T("장식"); } }
        public event Action PaletteTitleChanged;

        /// <summary>
        /// Returns the same palette on every call after the first; the first call builds it.
        /// </summary>
        public FrameworkElement DockPalette()
        {
            if (palette != null) return palette;
            paletteDocked = true;
            DockPanel dock = new DockPanel();
            DockPanel.SetDock(paletteTabs, Dock.Top);
            dock.Children.Add(paletteTabs);
            dock.Children.Add(new ScrollViewer { Content = paletteGrid,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false });
            palette = new Border { Child = dock, Background = Brushes.White, CornerRadius = new CornerRadius(10),
                Padding = new Thickness(7, 8, 5, 6) };
            BuildStickerMenus();
            // Once the palette is docked, the skin button is hidden and a hint is shown in its
            // place.
            skinBtn.Visibility = Visibility.Collapsed;   // 스킨은 그 이름표에 있다
            skinHint.Visibility = Visibility.Visible;
            // The palette starts on skins when the frame tool is active and on stickers otherwise.
            paletteSkins = (tool == FrameTool);
            FillPalette();
            return palette;
        }
 }
}
