using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageViewer
{
    /// <summary>
    /// 메인 창 안에서 한 장씩 보기 (확대·이동·보기 회전). 슬라이드와 전체 화면은 ViewerWindow 가 맡는다.
    /// </summary>
    internal sealed class ViewPane : Grid
    {
        List<FileItem> items = new List<FileItem>();
        int index;
        int loadToken;

        readonly Canvas canvas = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
        readonly Image image = new Image { Stretch = Stretch.Fill };
        readonly TextBlock message = new TextBlock { FontSize = 14, IsHitTestVisible = false, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        readonly List<KeyValuePair<string, BitmapSource>> cache = new List<KeyValuePair<string, BitmapSource>>();

        BitmapSource bitmap;
        bool placeholder;
        bool autoFit = true;
        double zoom = 1.0;
        double panX, panY;
        bool dragging;
        Point dragStart;
        double dragPanX, dragPanY;
        string preloading;

        public event Action CurrentChanged, InfoChanged, CloseRequested, DeleteRequested, EditRequested, DecorateRequested;
        public event Action<bool> WindowRequested;

        public FileItem Current { get { return index >= 0 && index < items.Count ? items[index] : null; } }
        public string Info { get; private set; }

        public ViewPane()
        {
            Focusable = true;
            FocusVisualStyle = null;
            Background = Brushes.Black;
            canvas.Children.Add(image);
            Children.Add(canvas);
            Children.Add(message);
            canvas.SizeChanged += (o, e) => Relayout();
            ContextMenu = BuildMenu();
            IsVisibleChanged += (o, e) =>
            {
                if (IsVisible) return;
                loadToken++;                // 목록으로 돌아가면 큰 그림을 놓아 준다
                cache.Clear();
                bitmap = null;
                image.Source = null;
            };
        }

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
            item(L.T("화면에 맞게"), "0", ZoomFit);
            item(L.T("원래 크기"), "1", ZoomActual);
            item(L.T("오른쪽으로 회전 (보기만)"), "R", () => RotateView(90));
            item(L.T("왼쪽으로 회전 (보기만)"), "L", () => RotateView(-90));
            m.Items.Add(new Separator());
            item(L.T("전체 화면"), "F11", () => Raise(WindowRequested, false));
            item(L.T("슬라이드"), "S", () => Raise(WindowRequested, true));
            m.Items.Add(new Separator());
            item(L.T("편집"), "", () => Raise(EditRequested));
            item(L.T("꾸미기 (그리기·글 넣기)..."), "", () => Raise(DecorateRequested));
            item(L.T("삭제"), "Del", () => Raise(DeleteRequested));
            item(L.T("닫기"), "Esc", () => Raise(CloseRequested));
            return m;
        }

        static void Raise(Action h) { if (h != null) h(); }
        static void Raise(Action<bool> h, bool v) { if (h != null) h(v); }

        /// <summary>사진 목록과 보여 줄 사진을 건넨다 (목록을 새로 읽을 때마다 다시 부른다).</summary>
        public void Show(List<FileItem> items, int index)
        {
            this.items = items;
            cache.Clear();              // 돌리기·변환으로 파일이 바뀌었을 수 있다
            Settings s = Settings.Current;
            Brush back;
            try { back = UI.Brush(s.ViewerBackground); } catch { back = Brushes.Black; }
            Background = back;
            Color bg = ((SolidColorBrush)back).Color;
            message.Foreground = (bg.R * 299 + bg.G * 587 + bg.B * 114) / 1000 > 128 ? Brushes.Black : Brushes.White;
            RenderOptions.SetBitmapScalingMode(image, s.SmoothScaling ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            Info = null;                // 메인 창이 제목·상태 줄을 바꿔 두었을 수 있으니 InfoChanged 를 다시 낸다
            Show(index, 1);
        }

        async void Show(int i, int direction)
        {
            if (items.Count == 0) { loadToken++; index = 0; SetBitmap(null, false); return; }
            index = Math.Max(0, Math.Min(items.Count - 1, i));
            FileItem it = items[index];
            int token = ++loadToken;
            message.Text = "";
            autoFit = true;
            Raise(CurrentChanged);

            BitmapSource cached = CacheGet(it.FullPath);
            if (cached != null) { SetBitmap(cached, false); }
            else
            {
                SetBitmap(it.Thumb, it.Thumb != null);      // 썸네일을 먼저 보여 준다

                bool rotate = Settings.Current.AutoRotate;
                string path = it.FullPath;
                BitmapSource full = null;
                string error = null;
                try { full = await System.Threading.Tasks.Task.Run(() => ImageLoader.Load(path, 0, rotate, false)); }
                catch (Exception ex) { error = ex.Message; }
                if (token != loadToken) return;
                if (full == null)
                {
                    SetBitmap(null, false);
                    message.Text = L.T("사진을 열 수 없습니다") + "\n" + error;
                    return;
                }
                CachePut(path, full);
                SetBitmap(full, false);
            }
            Preload(index + direction);
        }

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
                if (t.Result != null && IsVisible) CachePut(path, t.Result);
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        BitmapSource CacheGet(string path)
        {
            foreach (KeyValuePair<string, BitmapSource> kv in cache)
                if (string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }
        void CachePut(string path, BitmapSource bmp)
        {
            if (!Settings.Current.UseImageCache || CacheGet(path) != null) return;
            cache.Add(new KeyValuePair<string, BitmapSource>(path, bmp));
            while (cache.Count > 3) cache.RemoveAt(0);
        }

        void SetBitmap(BitmapSource bmp, bool isPlaceholder)
        {
            bitmap = bmp;
            placeholder = isPlaceholder;
            image.Source = bmp;
            panX = panY = 0;
            Relayout();
        }

        void Relayout()
        {
            if (bitmap == null) { image.Width = image.Height = 0; UpdateInfo(); return; }
            double vw = canvas.ActualWidth, vh = canvas.ActualHeight;
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
            double iw = bitmap.PixelWidth / dpi, ih = bitmap.PixelHeight / dpi;
            if (placeholder) zoom = ViewerWindow.FitZoom(iw, ih, vw, vh, 1);
            else if (autoFit) zoom = ViewerWindow.FitZoom(iw, ih, vw, vh, Settings.Current.FitMode);
            double width = iw * zoom, height = ih * zoom;
            image.Width = width;
            image.Height = height;

            if (width <= vw) panX = (vw - width) / 2;
            else panX = Math.Max(vw - width, Math.Min(0, panX));
            if (height <= vh) panY = (vh - height) / 2;
            else panY = Math.Max(vh - height, Math.Min(0, panY));
            Canvas.SetLeft(image, Math.Round(panX));
            Canvas.SetTop(image, Math.Round(panY));
            UpdateInfo();
        }

        Point Center() { return new Point(canvas.ActualWidth / 2, canvas.ActualHeight / 2); }

        void ZoomTo(double newZoom, Point at)
        {
            if (bitmap == null || placeholder) return;
            newZoom = Math.Max(0.02, Math.Min(32.0, newZoom));
            double old = zoom;
            autoFit = false;
            zoom = newZoom;
            panX = at.X - (at.X - panX) * newZoom / old;
            panY = at.Y - (at.Y - panY) * newZoom / old;
            Relayout();
        }

        public void ZoomIn() { ZoomTo(zoom * 1.25, Center()); }
        public void ZoomOut() { ZoomTo(zoom / 1.25, Center()); }
        public void ZoomActual() { ZoomTo(1.0, Center()); }
        public void ZoomFit() { autoFit = true; Relayout(); }
        public void FocusView() { Focus(); }

        /// <summary>보이는 그림만 돌린다 (파일은 그대로).</summary>
        void RotateView(int degrees)
        {
            if (bitmap == null || placeholder) return;
            try
            {
                bitmap = ImageLoader.Rotated(bitmap, degrees);
                image.Source = bitmap;
                autoFit = true;
                Relayout();
            }
            catch (Exception ex) { UI.Log(ex); }
        }

        void UpdateInfo()
        {
            FileItem it = Current;
            string t = "";
            if (it != null)
            {
                t = it.Name + "  (" + (index + 1) + "/" + items.Count + ")";
                if (bitmap != null && !placeholder)
                    t += "  " + bitmap.PixelWidth + " x " + bitmap.PixelHeight + "  " + Math.Round(zoom * 100) + "%";
            }
            if (t == Info) return;
            Info = t;
            Raise(InfoChanged);
        }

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

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != 0) { base.OnKeyDown(e); return; }   // 메인 창의 단축키
            e.Handled = true;
            switch (e.Key)
            {
                case Key.Escape: Raise(CloseRequested); break;
                case Key.Space: case Key.Next: case Key.Right: case Key.Down: Step(1); break;
                case Key.Back: case Key.Prior: case Key.Left: case Key.Up: Step(-1); break;
                case Key.Home: Show(0, 1); break;
                case Key.End: Show(items.Count - 1, -1); break;
                case Key.Return: case Key.F11: Raise(WindowRequested, false); break;
                case Key.Add: case Key.OemPlus: ZoomIn(); break;
                case Key.Subtract: case Key.OemMinus: ZoomOut(); break;
                case Key.D0: case Key.NumPad0: ZoomFit(); break;
                case Key.D1: case Key.NumPad1: ZoomActual(); break;
                case Key.R: RotateView(90); break;
                case Key.L: RotateView(-90); break;
                case Key.S: Raise(WindowRequested, true); break;
                case Key.Delete: Raise(DeleteRequested); break;
                default: e.Handled = false; break;
            }
            base.OnKeyDown(e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            bool zoomWheel = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (Settings.Current.WheelZoom || zoomWheel)
                ZoomTo(zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), e.GetPosition(canvas));
            else
                Step(e.Delta > 0 ? -1 : 1);
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            Focus();
            if (e.ClickCount == 2) { Raise(CloseRequested); return; }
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
            panX = dragPanX + p.X - dragStart.X;
            panY = dragPanY + p.Y - dragStart.Y;
            Relayout();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (!dragging) return;
            dragging = false;
            ReleaseMouseCapture();
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.ChangedButton == MouseButton.XButton1) Step(-1);
            else if (e.ChangedButton == MouseButton.XButton2) Step(1);
        }
    }
}
