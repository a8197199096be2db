/*
 * Shows one picture at a time from a list of file items. The picture sits on an absolutely
 * positioned canvas layer that can be zoomed, panned and rotated for viewing only. Show picks the
 * image from a three-entry cache, or shows the thumbnail and then the full image loaded on a
 * background task. SetBitmap installs it, optionally cross-fading during a slideshow, and Relayout
 * derives the zoom and clamps the pan whenever the bitmap, size, zoom or pan changes. Keyboard,
 * wheel, mouse and context-menu input all route into Step, ZoomTo, RotateView and the slideshow
 * and fullscreen toggles, which share the index, zoom, pan and autoFit fields.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ImageViewer
{
    /// <summary>
    /// Image viewer window: shows one picture at a time, with zoom, panning,
    /// view-only rotation, slideshow and fullscreen.
    /// </summary>
    public sealed class ViewerWindow : Window
    {
        /// <summary>
        /// Owner window; deletions go through it so the file is removed there before this viewer
        /// updates its own list.
        /// </summary>
        readonly MainWindow main;
        /// <summary>
        /// Same list object the caller passed in, so DeleteCurrent's removals are visible to any
        /// other holder of that list.
        /// </summary>
        readonly List<FileItem> items;
        int index;
        /// <summary>
        /// Incremented by every Show; a finished background load whose captured token no longer
        /// matches belongs to a picture the user has already left.
        /// </summary>
        int loadToken;

        /// <summary>
        /// ClipToBounds keeps a zoomed image from drawing outside the canvas area.
        /// </summary>
        readonly Canvas canvas = new Canvas { ClipToBounds = true };
        readonly Image image = new Image { Stretch = Stretch.Fill };        // we size it in DIPs
        /// <summary>
        /// Holds the previous picture while it fades out under the new one during a slideshow.
        /// </summary>
        readonly Image ghost = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        readonly TextBlock overlay = new TextBlock { Margin = new Thickness(12, 8, 12, 8), FontSize = 14, IsHitTestVisible = false };
        readonly TextBlock message = new TextBlock { FontSize = 14, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        readonly DispatcherTimer slideTimer = new DispatcherTimer();
        /// <summary>
        /// Ordered oldest first, at most three entries, keyed by path compared case-insensitively.
        /// </summary>
        readonly List<KeyValuePair<string, BitmapSource>> cache = new List<KeyValuePair<string, BitmapSource>>();

        BitmapSource bitmap;            // current, bitmap unit == physical pixels
        /// <summary>
        /// True while a thumbnail stands in for the full image; zooming and rotating are ignored
        /// and fitting to the window is forced.
        /// </summary>
        bool placeholder;
        /// <summary>
        /// When true, Relayout recomputes zoom from the fit mode; any manual zoom clears it.
        /// </summary>
        bool autoFit = true;
        double zoom = 1.0;              // DIP per image pixel
        double panX, panY;              // canvas coordinates in DIP
        bool fullscreen;
        WindowState stateBeforeFullscreen;
        /// <summary>
        /// Set by the caller before the window loads; it also makes Esc, Enter and F11 close the
        /// window.
        /// </summary>
        public bool StartFullscreen;
        bool dragging;
        /// <summary>
        /// Press position in window coordinates and the pan at that moment; each move recomputes
        /// pan from these, so clamping never accumulates.
        /// </summary>
        Point dragStart;
        double dragPanX, dragPanY;
        /// <summary>
        /// Path of the single preload in flight, or null; a second preload is skipped rather than
        /// queued.
        /// </summary>
        string preloading;

        /// <summary>
        /// Null when the index is out of range, for example after the list has become empty.
        /// </summary>
        public FileItem Current { get { return index >= 0 && index < items.Count ? items[index] : null; } }

        public ViewerWindow(MainWindow main, List<FileItem> items, int start, bool slideshow)
        {
            this.main = main;
            this.items = items;
            index = start;
            Settings s = Settings.Current;
            FontFamily = UI.Text;
            Topmost = s.AlwaysOnTop;
            Brush back;
            // An unreadable background setting falls back to black.
            try { back = UI.Brush(s.ViewerBackground); } catch { back = Brushes.Black; }
            Background = back;
            Color bg = ((SolidColorBrush)back).Color;
            // Weighted luma picks the text colour: background (200,200,200) gives 200 > 128, so
            // black text; black gives 0, so white text.
            Brush fore = (bg.R * 299 + bg.G * 587 + bg.B * 114) / 1000 > 128 ? Brushes.Black : Brushes.White;
            overlay.Foreground = fore;
            message.Foreground = fore;

            // the image + ghost live in their own layer (absolutely placed), so zooming
            // and panning move only this layer and never the overlay or the grid below
            RenderOptions.SetBitmapScalingMode(image, s.SmoothScaling ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            canvas.Background = Brushes.Transparent;
            RenderOptions.SetBitmapScalingMode(ghost, s.SmoothScaling ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            // The ghost is added before the image, so the new picture draws on top of the fading
            // one.
            canvas.Children.Add(ghost);
            canvas.Children.Add(image);
            Grid root = new Grid();
            root.Children.Add(canvas);
            root.Children.Add(message);
            root.Children.Add(overlay);
            Content = root;

            // A resize re-runs fitting and pan clamping.
            canvas.SizeChanged += (o, e) => Relayout();
            slideTimer.Tick += (o, e) => SlideTick();
            ContextMenu = BuildMenu();
            // Fullscreen is applied before the first Show, so the first layout already uses the
            // final canvas size.
            Loaded += (o, e) =>
            {
                if (StartFullscreen) ToggleFullscreen();
                Show(index, 1);
                if (slideshow) ToggleSlideshow();
            };
            // Stops ticks from stepping a closed window.
            Closed += (o, e) => slideTimer.Stop();
        }

        /// <summary>
        /// Context menu listing the viewer commands with their keyboard shortcuts.
        /// </summary>
        ContextMenu BuildMenu()
        {
            ContextMenu m = new ContextMenu();
            Action<string, string, Action> item = (text, gesture, act) =>
            {
                MenuItem i = new MenuItem { Header = text, InputGestureText = gesture };
                i.Click += (o, e) => act();
                m.Items.Add(i);
            };
            item(L.T("다음 사진"), "→", () => Step(1));
            item(L.T("이전 사진"), "←", () => Step(-1));
            m.Items.Add(new Separator());
            item(L.T("화면에 맞게"), "0", () => { autoFit = true; Relayout(); });
            item(L.T("원래 크기"), "1", () => ZoomTo(1.0, Center()));
            item(L.T("오른쪽으로 회전 (보기만)"), "R", () => RotateView(90));
            item(L.T("왼쪽으로 회전 (보기만)"), "L", () => RotateView(-90));
            m.Items.Add(new Separator());
            item(L.T("전체 화면"), "F11", ToggleFullscreen);
            item(L.T("슬라이드 시작/정지"), "S", ToggleSlideshow);
            m.Items.Add(new Separator());
            // The slideshow is paused around the decorate call and restarted only if it was
            // running before.
            item(L.T("꾸미기 (그리기·글 넣기)..."), "", () =>
            {
                FileItem f = Current;
                if (f == null) return;
                bool running = slideTimer.IsEnabled;
                slideTimer.Stop();
                DecorateWindow.Open(this, f.FullPath);
                if (running) slideTimer.Start();
            });
            item(L.T("삭제"), "Del", DeleteCurrent);
            item(L.T("닫기"), "Esc", Close);
            return m;
        }

        /// <summary>
        /// Clamps the requested index, so -1 becomes 0. Direction is the way the user moved and
        /// picks which neighbour to preload.
        /// </summary>
        async void Show(int i, int direction)
        {
            if (items.Count == 0) { Close(); return; }
            index = Math.Max(0, Math.Min(items.Count - 1, i));
            FileItem it = items[index];
            int token = ++loadToken;
            message.Text = "";
            // Each new picture starts fitted, discarding the previous manual zoom.
            autoFit = true;
            UpdateTitle();

            BitmapSource cached = CacheGet(it.FullPath);
            // A cache hit is shown at once, with no thumbnail stage and no await.
            if (cached != null) { SetBitmap(cached, false); }
            else
            {
                BitmapSource thumb = it.Thumb;      // instant stand-in
                if (thumb != null) SetBitmap(thumb, true);

                // Settings and path are read on the UI thread before the background load starts.
                bool rotate = Settings.Current.AutoRotate;
                string path = it.FullPath;
                BitmapSource full = null;
                string error = null;
                try { full = await System.Threading.Tasks.Task.Run(() => ImageLoader.Load(path, 0, rotate, false)); }
                catch (Exception ex) { error = ex.Message; }
                // The result is cached even when stale, so returning to that picture finds it
                // ready.
                if (full != null) CachePut(path, full);
                if (token != loadToken) return;     // user already moved on
                if (full == null)
                {
                    // Clears the thumbnail and shows the load error in its place; preloading is
                    // skipped.
                    SetBitmap(null, false);
                    message.Text = L.T("사진을 열 수 없습니다") + "\n" + error;
                    return;
                }
                SetBitmap(full, false);
            }
            // Moving backward preloads index - 1; at the ends the range check in Preload does
            // nothing.
            Preload(index + direction);
        }

        /// <summary>
        /// Loads a neighbour into the cache in the background. Loader exceptions become null. The
        /// continuation runs on the UI context, so preloading and cache are touched only on the UI
        /// thread.
        /// </summary>
        void Preload(int i)
        {
            if (!Settings.Current.UseImageCache || i < 0 || i >= items.Count) return;
            string path = items[i].FullPath;
            if (CacheGet(path) != null || preloading != null) return;
            preloading = path;
            bool rotate = Settings.Current.AutoRotate;
            System.Threading.Tasks.Task.Run(() =>
            {
                try { return ImageLoader.Load(path, 0, rotate, false); } catch { return null; }
            }).ContinueWith(t =>
            {
                preloading = null;
                if (t.Result != null) CachePut(path, t.Result);
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Linear scan, which is cheap because the cache never holds more than three entries.
        /// </summary>
        BitmapSource CacheGet(string path)
        {
            foreach (KeyValuePair<string, BitmapSource> kv in cache)
                if (string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
        /// <summary>
        /// Duplicates are ignored. Lookups do not reorder entries, so eviction is first-in
        /// first-out: adding a fourth path drops the oldest.
        /// </summary>
        void CachePut(string path, BitmapSource bmp)
        {
            if (!Settings.Current.UseImageCache || CacheGet(path) != null) return;
            cache.Add(new KeyValuePair<string, BitmapSource>(path, bmp));
            while (cache.Count > 3) cache.RemoveAt(0);
        }

        void SetBitmap(BitmapSource bmp, bool isPlaceholder)
        {
            bool fade = bmp != null && slideTimer.IsEnabled && Settings.Current.SlideFade;
            // When the full image replaces a thumbnail that is already fading in, the running fade
            // and ghost are left alone rather than started again.
            bool keepOld = fade && placeholder && !isPlaceholder;   // wait for the full image
            bool fadeNow = fade && !keepOld;
            // The old picture is copied to the ghost only if it has a laid-out size and position
            // to copy.
            if (fadeNow && image.Source != null && image.Width > 0)
            {
                ghost.Source = image.Source;
                ghost.Width = image.Width;
                ghost.Height = image.Height;
                Canvas.SetLeft(ghost, Canvas.GetLeft(image));
                Canvas.SetTop(ghost, Canvas.GetTop(image));
            }
            else if (!keepOld) ghost.Source = null;
            bitmap = bmp;
            placeholder = isPlaceholder;
            image.Source = bmp;
            // Pan is reset; Relayout then centres the image or clamps it to the canvas edge.
            panX = panY = 0;
            Relayout();
            UpdateTitle();

            if (fadeNow)
            {
                // Fade length is 300 ms per fade level, capped at 90% of the slide interval: level
                // 2 with a 3-second interval gives min(600, 2700) = 600 ms.
                double ms = Math.Min(300 * Settings.Current.SlideFadeLevel, Settings.Current.SlideInterval * 900);
                SineEase ease = new SineEase { EasingMode = EasingMode.EaseInOut };
                TimeSpan t = TimeSpan.FromMilliseconds(ms);
                image.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, t) { EasingFunction = ease });
                if (ghost.Source != null)
                {
                    var d = new DoubleAnimation(1, 0, t) { EasingFunction = ease };
                    object shown = ghost.Source;
                    // The ghost is cleared only if a later SetBitmap has not already put another
                    // picture in it.
                    d.Completed += (o, e) => { if (ghost.Source == shown) ghost.Source = null; };
                    ghost.BeginAnimation(OpacityProperty, d);
                }
            }
            else if (!keepOld)
            {
                // Passing null removes any running fade, so opacity returns to its base value.
                image.BeginAnimation(OpacityProperty, null);
                ghost.BeginAnimation(OpacityProperty, null);
            }
        }

        /// <summary>
        /// Only the horizontal scale is read; Relayout divides both axes by it.
        /// </summary>
        double DpiScale { get { return VisualTreeHelper.GetDpi(this).DpiScaleX; } }

        /// <summary>zoom factor (DIP per image pixel) for one fit mode.</summary>
        internal static double FitZoom(double iw, double ih, double vw, double vh, int mode)
        {
            // Degenerate sizes yield 1 rather than a division by zero or a negative zoom.
            if (iw <= 0 || ih <= 0 || vw <= 0 || vh <= 0) return 1;
            // A 4000x3000 image in a 1000x800 view gives min(0.25, 0.267) = 0.25. A 400x300 image
            // gives 2.5, which mode 1 keeps and the default mode caps at 1.
            double both = Math.Min(vw / iw, vh / ih);
            switch (mode)
            {
                case 1: return both;              // fit whole image (can enlarge)
                case 2: return vw / iw;           // fit to width
                case 3: return vh / ih;           // fit to height
                case 4: return 1.0;               // original size
                default: return Math.Min(1.0, both);  // fit, never larger than original
            }
        }

        /// <summary>
        /// Turns the bitmap size into DIPs, chooses the zoom, sizes the image and places it at the
        /// clamped pan.
        /// </summary>
        void Relayout()
        {
            if (bitmap == null) { image.Width = image.Height = 0; return; }
            double vw = canvas.ActualWidth, vh = canvas.ActualHeight;
            double dpi = DpiScale;
            // Dividing by the DPI scale makes zoom 1 show one image pixel per physical pixel: 1920
            // pixels at scale 1.5 gives 1280 DIPs.
            double iw = bitmap.PixelWidth / dpi, ih = bitmap.PixelHeight / dpi;
            // A small thumbnail is enlarged to fill the window, roughly where the full image will
            // appear.
            if (placeholder) zoom = FitZoom(iw, ih, vw, vh, 1);     // always fit the window
            else if (autoFit) zoom = FitZoom(iw, ih, vw, vh, Settings.Current.FitMode);
            double width = iw * zoom, height = ih * zoom;
            image.Width = width;
            image.Height = height;

            // keep the image reachable: while it is larger than the canvas its edges may
            // not separate from the window; while it is smaller it stays centered
            if (width <= vw) panX = (vw - width) / 2;
            else panX = Math.Max(vw - width, Math.Min(0, panX));
            // With height 1500 in a view of 1000, panY is clamped to [-500, 0], so 100 becomes 0
            // and -700 becomes -500.
            if (height <= vh) panY = (vh - height) / 2;
            else panY = Math.Max(vh - height, Math.Min(0, panY));
            // Only the placement is rounded; panX and panY keep fractions so repeated zoom steps
            // do not drift.
            Canvas.SetLeft(image, Math.Round(panX));
            Canvas.SetTop(image, Math.Round(panY));
            UpdateTitle();
        }

        Point Center() { return new Point(canvas.ActualWidth / 2, canvas.ActualHeight / 2); }

        /// <summary>zoom keeping the viewer point `at` fixed.</summary>
        void ZoomTo(double newZoom, Point at)
        {
            // Does nothing without a bitmap or while the thumbnail is shown.
            if (bitmap == null || placeholder) return;
            // Zoom is limited to 2%–3200%.
            newZoom = Math.Max(0.02, Math.Min(32.0, newZoom));
            double old = zoom;
            autoFit = false;
            zoom = newZoom;
            // Scales the distance from the image edge to `at`: at.X = 500, panX = 100, zoom 1 to 2
            // gives 500 - 400 * 2 = -300, before Relayout clamps it.
            panX = at.X - (at.X - panX) * newZoom / old;
            panY = at.Y - (at.Y - panY) * newZoom / old;
            Relayout();
        }

        /// <summary>Rotate what is shown right now (this window only, never the file).</summary>
        void RotateView(int degrees)
        {
            if (bitmap == null || placeholder) return;
            try
            {
                // The rotated bitmap replaces only the field and image source; the cache keeps the
                // loaded bitmap, so Show brings back the unrotated picture.
                bitmap = ImageLoader.Rotated(bitmap, degrees);
                image.Source = bitmap;
                // Fitting is re-enabled because a quarter turn swaps width and height.
                autoFit = true;
                Relayout();
            }
            catch (Exception ex) { UI.Log(ex); }
        }

        void UpdateTitle()
        {
            FileItem it = Current;
            if (it == null) return;
            // Builds, for example, "a.jpg  (3/10)", followed by "  4000 x 3000  25%" once the full
            // image is shown.
            string t = it.Name + "  (" + (index + 1) + "/" + items.Count + ")";
            if (bitmap != null && !placeholder)
                t += "  " + bitmap.PixelWidth + " x " + bitmap.PixelHeight + "  " + Math.Round(zoom * 100) + "%";
            Title = t + (slideTimer.IsEnabled ? "  - " + L.T("슬라이드") : "");
            overlay.Text = t;
            // The overlay repeats the title, shown only in fullscreen and only when the name
            // setting is on.
            overlay.Visibility = fullscreen && Settings.Current.ShowNameInFullscreen ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Wraps at the ends only when looping is on and there are at least two items: index 0 with
        /// d = -1 goes to the last item. Otherwise it returns false without moving.
        /// </summary>
        bool Step(int d)
        {
            if (items.Count == 0) return false;
            int next = index + d;
            if (next < 0 || next >= items.Count)
            {
                if (!Settings.Current.LoopAtEnds || items.Count == 1) return false;
                next = next < 0 ? items.Count - 1 : 0;
            }
            Show(next, d);
            return true;
        }

        void SlideTick()
        {
            // Reaching the end without looping stops the slideshow.
            if (!Step(1)) ToggleSlideshow();
        }

        void ToggleSlideshow()
        {
            if (slideTimer.IsEnabled) slideTimer.Stop();
            else { slideTimer.Interval = TimeSpan.FromSeconds(Settings.Current.SlideInterval); slideTimer.Start(); }
            UpdateTitle();
        }

        void ToggleFullscreen()
        {
            if (!fullscreen)
            {
                // Remembered so that leaving fullscreen restores a maximized or normal window as
                // it was.
                stateBeforeFullscreen = WindowState;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Normal;   // avoid remembered-size glitches
                WindowState = WindowState.Maximized;
                fullscreen = true;
            }
            else
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                WindowState = stateBeforeFullscreen;
                fullscreen = false;
            }
            UpdateTitle();
        }

        void DeleteCurrent()
        {
            FileItem it = Current;
            if (it == null) return;
            bool wasRunning = slideTimer.IsEnabled;
            slideTimer.Stop();
            // The list and cache change only when the owner reports the deletion succeeded.
            if (main.DeleteItems(new List<FileItem> { it }, this))
            {
                items.Remove(it);
                cache.RemoveAll(kv => string.Equals(kv.Key, it.FullPath, StringComparison.OrdinalIgnoreCase));
                if (items.Count == 0) { Close(); return; }
                // The same index now holds the following item; deleting the last of 5 at index 4
                // shows index 3.
                Show(Math.Min(index, items.Count - 1), 1);
            }
            // The slideshow resumes even if the deletion was declined.
            if (wasRunning) slideTimer.Start();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Marked handled up front; the default branch clears it for keys not used here.
            e.Handled = true;
            switch (e.Key)
            {
                // A viewer opened in fullscreen closes on Esc instead of dropping to a window.
                case Key.Escape: if (fullscreen && !StartFullscreen) ToggleFullscreen(); else Close(); break;
                case Key.Space: case Key.Next: case Key.Right: case Key.Down: Step(1); break;
                case Key.Back: case Key.Prior: case Key.Left: case Key.Up: Step(-1); break;
                case Key.Home: Show(0, 1); break;
                // Direction -1 makes the preload look backward from the last item.
                case Key.End: Show(items.Count - 1, -1); break;
                case Key.Return: case Key.F11: if (StartFullscreen) Close(); else ToggleFullscreen(); break;
                case Key.Add: case Key.OemPlus: ZoomTo(zoom * 1.25, Center()); break;
                case Key.Subtract: case Key.OemMinus: ZoomTo(zoom / 1.25, Center()); break;
                case Key.D0: case Key.NumPad0: autoFit = true; Relayout(); break;
                case Key.D1: case Key.NumPad1: ZoomTo(1.0, Center()); break;
                case Key.R: RotateView(90); break;
                case Key.L: RotateView(-90); break;
                case Key.S: ToggleSlideshow(); break;
                case Key.Delete: DeleteCurrent(); break;
                default: e.Handled = false; break;
            }
            base.OnKeyDown(e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            bool zoomWheel = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // Zooms around the cursor when wheel zoom is set or Ctrl is held; one notch scales by
            // 1.15 up or about 0.87 down. Otherwise wheel up goes to the previous picture.
            if (Settings.Current.WheelZoom || zoomWheel)
                ZoomTo(zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), e.GetPosition(canvas));
            else
                Step(e.Delta > 0 ? -1 : 1);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A double click closes; the first click of the pair has already started a drag.
            if (e.ClickCount == 2) { Close(); return; }
            dragging = true;
            dragStart = e.GetPosition(this);
            dragPanX = panX;
            dragPanY = panY;
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!dragging) return;
            Point p = e.GetPosition(this);
            // Pointer travel since the press is added to the pan saved at the press; Relayout then
            // clamps it.
            panX = dragPanX + p.X - dragStart.X;
            panY = dragPanY + p.Y - dragStart.Y;
            Relayout();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            // Ends the capture taken at the press so other elements receive the mouse again.
            ReleaseMouseCapture();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            // XButton1 steps back and XButton2 steps forward.
            if (e.ChangedButton == MouseButton.XButton1) Step(-1);
            else if (e.ChangedButton == MouseButton.XButton2) Step(1);
        }
    }
}
