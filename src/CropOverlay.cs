using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ImageViewer
{
    // 자르기 뷰 오버레이.
    //   Mode 0 = 없음, 1 = 자르기(드래그로 사각형 조정), 2 = 가이드선
    // 사각형은 이미지(비트맵) 비율의 0~1 값으로 다룸. 비율 잠금은 SetRatio 로.
    internal sealed class CropOverlay : FrameworkElement
    {
        public const int None = 0, Crop = 1, Guide = 2;

        // 이 오버레이 전용 팔레트. 어떤 바탕에서도 보이도록 무채색(검정 가장자리 + 흰 선) 위주.
        static readonly Brush dim = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
        // 가장자리: 검정으로 감싸고 그 위에 흰 선을 얹음 — 흰 영역·검은 영역 양쪽 위에서 항상 보임.
        static readonly Pen edgeDark = new Pen(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), 3);
        static readonly Pen edgeLight = new Pen(Brushes.White, 1);
        static readonly Pen third = new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), 1);
        static readonly Pen guide = new Pen(new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)), 1);
        static readonly Pen guideMid = new Pen(new SolidColorBrush(Color.FromArgb(200, 255, 235, 120)), 1);
        static readonly Pen edgeDarkThin = new Pen(new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), 1);

        const double Inset = 16;     // 이미지 여백.
        const double Grip = 9;       // 손잡이 히트 허용 반경.

        int mode;
        double imageW, imageH;       // 이미지 픽셀 크기(가로세로 비율 계산용).
        bool hasRect;
        Rect rect;                   // 이미지 비율 0~1.
        double ratio;                // 0 = 자유 비율.

        public event Action Changed;

        public int Mode
        {
            get { return mode; }
            set
            {
                mode = value;
                // 자르기 모드일 때만 마우스를 받음. 가이드선·닫힘 때는 통과시킴.
                IsHitTestVisible = mode == Crop;
                if (mode != Crop) { drag = -1; ReleaseMouseCapture(); Cursor = null; }
                InvalidateVisual();
            }
        }

        public bool HasRect { get { return hasRect; } }
        public Rect Rect { get { return rect; } }
        public double Ratio { get { return ratio; } }

        public CropOverlay()
        {
            IsHitTestVisible = false;
            SnapsToDevicePixels = true;
        }

        public void SetImageSize(double w, double h)
        {
            imageW = w;
            imageH = h;
            InvalidateVisual();
        }

        public void SetRect(bool has, Rect r)
        {
            hasRect = has;
            rect = r;
            InvalidateVisual();
        }

        // UI에서 비율 버튼을 눌렀을 때 사각형을 그 비율로 맞춤.
        public void SetRatio(double value)
        {
            ratio = value;
            if (ratio > 0 && imageW > 0 && imageH > 0)
            {
                double w = imageW, h = w / ratio;
                if (h > imageH) { h = imageH; w = h * ratio; }
                rect = new Rect((1 - w / imageW) / 2, (1 - h / imageH) / 2, w / imageW, h / imageH);
                hasRect = true;
                Raise();
            }
            InvalidateVisual();
        }

        void Raise() { if (Changed != null) Changed(); }

        // 화면 안에 이미지가 들어가는 Rect (오버레이 좌표계).
        Rect ImageRect()
        {
            if (imageW <= 0 || imageH <= 0) return Rect.Empty;
            double aw = Math.Max(1, ActualWidth - Inset * 2), ah = Math.Max(1, ActualHeight - Inset * 2);
            double s = Math.Min(1.0, Math.Min(aw / imageW, ah / imageH));
            double w = imageW * s, h = imageH * s;
            return new Rect(Inset + (aw - w) / 2, Inset + (ah - h) / 2, w, h);
        }

        Rect ScreenRect(Rect img)
        {
            return new Rect(img.X + rect.X * img.Width, img.Y + rect.Y * img.Height,
                            rect.Width * img.Width, rect.Height * img.Height);
        }

        // 손잡이 8개의 화면 위치 (0 TL,1 T,2 TR,3 R,4 BR,5 B,6 BL,7 L).
        static Point GripPoint(Rect r, int i)
        {
            double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            switch (i)
            {
                case 0: return r.TopLeft;
                case 1: return new Point(cx, r.Top);
                case 2: return r.TopRight;
                case 3: return new Point(r.Right, cy);
                case 4: return r.BottomRight;
                case 5: return new Point(cx, r.Bottom);
                case 6: return r.BottomLeft;
                default: return new Point(r.Left, cy);
            }
        }

        // 자유 비율일 땐 손잡이 8개 모두. 비율 잠금 중이면 모서리(짝수)만.
        bool GripUsed(int i) { return ratio <= 0 || (i & 1) == 0; }

        protected override void OnRender(DrawingContext dc)
        {
            if (mode == None) return;
            Rect img = ImageRect();
            if (img.IsEmpty) return;

            if (mode == Guide)
            {
                // 이미지를 8x8 칸으로 나누는 선.
                // 0.5 오프셋으로 선 중심을 픽셀 경계에 맞춰 앤티앨리어싱을 없앰.
                for (int i = 1; i < 8; i++)
                {
                    double x = Math.Round(img.X + img.Width * i / 8.0) + 0.5;
                    double y = Math.Round(img.Y + img.Height * i / 8.0) + 0.5;
                    Pen p = (i == 4) ? guideMid : guide;     // 가운데 선(4칸과 4칸 사이) 강조.
                    dc.DrawLine(p, new Point(x, img.Top), new Point(x, img.Bottom));
                    dc.DrawLine(p, new Point(img.Left, y), new Point(img.Right, y));
                }
                return;
            }

            // 창 전체를 투명하게 칠해 어디서든 마우스를 받음.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (!hasRect) return;
            Rect r = ScreenRect(img);

            // 사각형 밖을 어둡게.
            dc.DrawRectangle(dim, null, new Rect(img.X, img.Y, img.Width, Math.Max(0, r.Y - img.Y)));
            dc.DrawRectangle(dim, null, new Rect(img.X, r.Bottom, img.Width, Math.Max(0, img.Bottom - r.Bottom)));
            dc.DrawRectangle(dim, null, new Rect(img.X, r.Y, Math.Max(0, r.X - img.X), r.Height));
            dc.DrawRectangle(dim, null, new Rect(r.Right, r.Y, Math.Max(0, img.Right - r.Right), r.Height));
            // 3분할선 (픽셀 경계에 맞춰 또렷하게).
            for (int i = 1; i < 3; i++)
            {
                double x3 = Math.Round(r.X + r.Width * i / 3.0) + 0.5;
                double y3 = Math.Round(r.Y + r.Height * i / 3.0) + 0.5;
                dc.DrawLine(third, new Point(x3, r.Top), new Point(x3, r.Bottom));
                dc.DrawLine(third, new Point(r.Left, y3), new Point(r.Right, y3));
            }
            // 사각형 테두리: 검은 바탕선 + 흰 선 두 겹.
            Rect frame = new Rect(Math.Round(r.X) + 0.5, Math.Round(r.Y) + 0.5,
                                  Math.Max(1, Math.Round(r.Width) - 1), Math.Max(1, Math.Round(r.Height) - 1));
            dc.DrawRectangle(null, edgeDark, frame);
            dc.DrawRectangle(null, edgeLight, frame);

            // 손잡이: 흰 바탕 + 검은 테두리.
            for (int gi = 0; gi < 8; gi++)
            {
                if (!GripUsed(gi)) continue;
                Point p = GripPoint(r, gi);
                dc.DrawRectangle(Brushes.White, edgeDarkThin,
                    new Rect(Math.Round(p.X - 4.5) + 0.5, Math.Round(p.Y - 4.5) + 0.5, 9, 9));
            }
        }

        // 화면 좌표 p 가 어느 손잡이 근처인지. 없으면 -1.
        int HitGrip(Point p, Rect r)
        {
            for (int i = 0; i < 8; i++)
            {
                if (!GripUsed(i)) continue;
                Point g = GripPoint(r, i);
                if (Math.Abs(p.X - g.X) <= Grip && Math.Abs(p.Y - g.Y) <= Grip) return i;
            }
            return -1;
        }

        static Cursor CursorFor(int grip)
        {
            switch (grip)
            {
                case 0: case 4: return Cursors.SizeNWSE;   // TL, BR
                case 2: case 6: return Cursors.SizeNESW;   // TR, BL
                case 1: case 5: return Cursors.SizeNS;     // T, B
                case 3: case 7: return Cursors.SizeWE;     // R, L
                case 8: return Cursors.SizeAll;            // 이동
                default: return Cursors.Cross;
            }
        }

        static Point Norm(Point p, Rect img)
        {
            return new Point(Math.Max(0, Math.Min(1, (p.X - img.X) / img.Width)),
                             Math.Max(0, Math.Min(1, (p.Y - img.Y) / img.Height)));
        }

        // 드래그. 0~7 = 손잡이로 크기 조정, 8 = 사각형 이동, 9 = 새로 만들기.
        int drag = -1;
        bool dragMoved;
        Point anchor;      // 이동: 이동 시작점과 사각형 사이의 차이(점 = 차이). 새로 만들기: 고정할 모서리.

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (mode != Crop) return;
            Rect img = ImageRect();
            if (img.IsEmpty) return;
            Point p = e.GetPosition(this);
            Point n = Norm(p, img);
            dragMoved = false;

            int grip = hasRect ? HitGrip(p, ScreenRect(img)) : -1;
            if (grip >= 0)
            {
                drag = grip;
                // 잡은 손잡이에 따라 고정할 쪽: 왼쪽을 잡으면 오른쪽 변이, 위를 잡으면 아래쪽 변이 고정.
                double ax = (grip == 0 || grip == 6 || grip == 7) ? rect.Right : rect.Left;
                double ay = (grip == 0 || grip == 1 || grip == 2) ? rect.Bottom : rect.Top;
                anchor = new Point(ax, ay);
            }
            else if (hasRect && ScreenRect(img).Contains(p))
            {
                // 사각형 안을 잡고 끌면 통째로 이동.
                drag = 8;
                anchor = new Point(n.X - rect.X, n.Y - rect.Y);   // 잡은 점 - 사각형 좌상단
            }
            else
            {
                drag = 9;
                anchor = n;       // 새로 만들기: 고정 모서리(시작점).
            }
            CaptureMouse();
            e.Handled = true;
        }

        // 드래그 중이 아닐 때는 커서만 맞춤: 손잡이·사각형 안은 이동/조정 표시, 밖은 십자.
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (mode != Crop) return;
            Rect img = ImageRect();
            if (img.IsEmpty) return;
            Point p = e.GetPosition(this);
            if (drag < 0)   // 누르지 않은 상태 — 커서만 맞춤.
            {
                int g = hasRect ? HitGrip(p, ScreenRect(img)) : -1;
                int code = g < 0 ? (hasRect && ScreenRect(img).Contains(p) ? 8 : 9) : g;
                Cursor = CursorFor(code);
                return;
            }
            Point n = Norm(p, img);
            dragMoved = true;
            if (drag == 8)   // 통째로 이동.
            {
                double x = Math.Max(0, Math.Min(1 - rect.Width, n.X - anchor.X));
                double y = Math.Max(0, Math.Min(1 - rect.Height, n.Y - anchor.Y));
                rect = new Rect(x, y, rect.Width, rect.Height);
            }
            else if (drag == 1 || drag == 5)   // 위/아래 변 — 세로만 바꿈.
            {
                double y1 = Math.Min(anchor.Y, n.Y), y2 = Math.Max(anchor.Y, n.Y);
                rect = new Rect(rect.X, y1, rect.Width, Math.Max(0.004, y2 - y1));
            }
            else if (drag == 3 || drag == 7)   // 왼/오른쪽 변 — 가로만 바꿈.
            {
                double x1 = Math.Min(anchor.X, n.X), x2 = Math.Max(anchor.X, n.X);
                rect = new Rect(x1, rect.Y, Math.Max(0.004, x2 - x1), rect.Height);
            }
            else
            {
                double dx = Math.Abs(n.X - anchor.X), dy = Math.Abs(n.Y - anchor.Y);   // 정규화 0~1.
                bool right = n.X >= anchor.X, down = n.Y >= anchor.Y;
                if (ratio > 0)
                {
                    // 비율 잠금: 큰 쪽에 맞춰 다른 쪽을 정하고, 이미지 밖으로 나가지 않게 다시 줄임.
                    double PW = dx * imageW, PH = dy * imageH;
                    PW = Math.Max(PW, PH * ratio);
                    PH = PW / ratio;
                    double maxW = (right ? 1 - anchor.X : anchor.X) * imageW;
                    double maxH = (down ? 1 - anchor.Y : anchor.Y) * imageH;
                    if (PW > maxW) { PW = maxW; PH = PW / ratio; }
                    if (PH > maxH) { PH = maxH; PW = PH * ratio; }
                    dx = PW / imageW; dy = PH / imageH;
                }
                rect = new Rect(right ? anchor.X : anchor.X - dx, down ? anchor.Y : anchor.Y - dy, dx, dy);
                hasRect = true;
            }
            InvalidateVisual();
            Raise();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (drag < 0) return;
            int d = drag;
            drag = -1;
            ReleaseMouseCapture();
            if (d == 9 && !dragMoved) hasRect = false;      // 그냥 클릭: 자르기 없음.
            if (hasRect && (rect.Width * imageW < 8 || rect.Height * imageH < 8)) hasRect = false;
            InvalidateVisual();
            Raise();
            e.Handled = true;
        }

        // 버튼을 놓기 전에 캡처를 잃으면(창 전환 등) 끌기를 끝낸다.
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            drag = -1;
        }
    }
}
