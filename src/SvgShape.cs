/*
 * Holds one SVG shape's geometry together with its paint, opacity, line style and transform.
 * SvgPaint stores its kind as one of three constants, alongside a Color.
 */
using System.Windows.Media;

namespace ImageViewer
{
    internal struct SvgPaint
    {
        public const int None = 0, Current = 1, Literal = 2;
        public int Kind;
        public Color Color;
    }

    internal sealed class SvgShape
    {
        public Geometry Geo;
        public double Scale = 1.0;
        public double StrokeWidth = 1.0;
        public SvgPaint Fill;
        public SvgPaint Stroke;
        public double FillOpacity = 1.0;
        public double StrokeOpacity = 1.0;
        public PenLineCap Cap;
        public PenLineJoin Join = PenLineJoin.Miter;
        /// <summary>
        /// The default of 4 matches the SVG stroke-miterlimit default.
        /// </summary>
        public double Miter = 4.0;
        public double[] Dash;
        public bool Inner;
        public Matrix M = Matrix.Identity;
    }
}
