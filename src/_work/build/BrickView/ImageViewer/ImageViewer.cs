#pragma warning disable 168,219,414
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.VisualBasic;

namespace ImageViewer
{
    internal sealed class StickerArt : FrameworkElement
    {
        public string Kind;
        public Color Color;
        public Color? Fill;

        protected override void OnRender(DrawingContext dc)
        {
            double w = this.ActualWidth, h = this.ActualHeight;
            if (w <= 0 || h <= 0) { return; }
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            Stickers.Draw(dc, this.Kind, w, h, this.Color, this.Fill);
        }
    }

    internal sealed class StickerItem
    {
        public string Kind;
        public Color Color;
        public Color? Fill;
        public double Cx, Cy, W, H, Angle;
        public double Opacity = 1.0;
        public bool FlipX, FlipY;
        public Grid Box;
        public StickerArt Art;
        public Rectangle Frame;
        public Thumb[] Corners;
        public Thumb[] Sides;
        public Thumb Rot;
    }
}
