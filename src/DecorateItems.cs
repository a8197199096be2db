/*
 * Holds the drawing elements and per-item records for decorations placed over an image: strokes,
 * text boxes and stickers. StickerArt draws one sticker by handing its current size and colours to
 * Stickers.Draw. VisualLayer hosts stroke visuals without taking input. StrokeItem, TextItem and
 * StickerItem each keep an item's settings together with the WPF parts that show it and the thumbs
 * that adjust it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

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
            // Before layout the size is zero, so drawing is skipped and Stickers.Draw never gets
            // an empty area.
            if (w <= 0 || h <= 0) { return; }
            // A transparent fill over the full bounds makes the whole box respond to the pointer,
            // not only the drawn lines.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            Stickers.Draw(dc, this.Kind, w, h, this.Color, this.Fill);
        }
    }

    // 선 그림들을 담는 판. 선은 모양으로 골라 지우므로 눌림은 아래 장식으로 넘긴다.
    internal sealed class VisualLayer : FrameworkElement
    {
        private readonly VisualCollection children;

        public VisualLayer()
        {
            // Passing this element makes it the parent of every added visual. The two overrides
            // below expose those visuals for rendering.
            this.children = new VisualCollection(this);
            this.IsHitTestVisible = false;
        }

        public void Add(Visual v) { this.children.Add(v); }
        /// <summary>
        /// The index sets drawing order: visuals at lower indexes are drawn beneath those that come
        /// later.
        /// </summary>
        public void Insert(int index, Visual v) { this.children.Insert(index, v); }
        public void Remove(Visual v) { this.children.Remove(v); }

        protected override int VisualChildrenCount { get { return this.children.Count; } }
        protected override Visual GetVisualChild(int index) { return this.children[index]; }
    }

    internal sealed class StrokeItem
    {
        public int Tool;
        public Color Color;
        public double Width;
        public List<Point> Pts;
        public Geometry Geo;
        /// <summary>
        /// Each stroke owns a separate DrawingVisual, so it can be added to or removed from the
        /// layer on its own.
        /// </summary>
        public DrawingVisual Visual = new DrawingVisual();
    }

    internal sealed class TextItem
    {
        public Grid Box;
        public TextBox Edit;
        public double Angle;
        public Rectangle Frame;
        public Thumb[] Sides;
        public Thumb Rot;
        public Thumb Move;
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
