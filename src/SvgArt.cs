/*
 * Loads an SVG file into a list of WPF geometries, each with its resolved paint, stroke and
 * transform, then draws them scaled to any size using a color chosen by the caller and an optional
 * inner fill. Load first reads the XML. Index then collects id targets and simple CSS rules. Walk
 * descends the tree carrying a cascaded Style and an accumulated Matrix, and adds one SvgShape per
 * drawable element. After the walk, Load fixes the view box and runs a recoloring pass that
 * decides which paints follow the current color. Each Draw call maps the view box onto the output
 * and clones the frozen geometries to give them a transform.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace ImageViewer
{
    /// <summary>
    /// Holds one parsed picture; Load returns either a fully built instance or null.
    /// </summary>
    internal sealed class SvgArt
    {
        /// <summary>
        /// View box in SVG user units, taken from viewBox if valid. Failing that, it comes from
        /// width/height with X and Y left at 0, and as a last resort from the union of all
        /// transformed shape bounds.
        /// </summary>
        public double X, Y, W, H;
        /// <summary>
        /// Shapes in document order, which is also the paint order in Draw, so later shapes cover
        /// earlier ones.
        /// </summary>
        public readonly List<SvgShape> Shapes = new List<SvgShape>();
        /// <summary>
        /// Null when the root has no data-bv-id attribute; only then does Load run the recoloring
        /// pass.
        /// </summary>
        public string LegacyId;
        /// <summary>
        /// True only when the root's data-bv-smart attribute is exactly "1".
        /// </summary>
        public bool Smart;
        /// <summary>
        /// Set when any shape is marked inner, either by class="inner" or by the two-color case in
        /// Tint.
        /// </summary>
        public bool HasInner;
        /// <summary>
        /// The parsed document, held only during Load and cleared right after Walk.
        /// </summary>
        private XmlDocument doc;
        /// <summary>
        /// Elements by id, used for use references and gradient lookups; the first element with a
        /// given id wins.
        /// </summary>
        private readonly Dictionary<string, XmlElement> byId = new Dictionary<string, XmlElement>();
        /// <summary>
        /// Declarations per simple selector (element name or .class), kept in stylesheet order so
        /// that later ones override earlier ones when applied.
        /// </summary>
        private readonly Dictionary<string, List<KeyValuePair<string, string>>> css = new Dictionary<string, List<KeyValuePair<string, string>>>();
        // 현재 색으로 칠하는 한 가지 색 그림(로고 등)이면 그 색. 여러 색 그림이면 null.
        public Color? OwnColor;
        // (X,Y,W,H)=그림의 뷰박스, color=현재 색 fill=안쪽 칠 색(없으면 null)
        public void Draw(DrawingContext dc, double w, double h, Color color, Color? fill)
        {
            // A zero or negative view box would divide by zero below, so nothing is drawn.
            if (W <= 0 || H <= 0) return;
            // Independent x and y scales stretch the view box onto the target; a 24x24 view box
            // drawn into 48x96 gives sx=2, sy=4 and ds=48/24=2.
            double sx = w / W, sy = h / H;
            // 선 굵기의 기준. 그림을 찌그러뜨리지 않고 키울 때 굵어지는 만큼에 맞춘다
            double ds = Math.Min(w, h) / Math.Min(W, H);
            // Moves the view box origin to (0,0) and then scales, so (X,Y) lands at (0,0) and
            // (X+W,Y+H) lands at (w,h).
            Matrix map = new Matrix(sx, 0, 0, sy, -X * sx, -Y * sy);
            foreach (SvgShape s in Shapes)
            {
                Brush fb = null; Pen pen = null;
                // An inner shape takes the caller's fill when one is given, and a fully
                // transparent fill leaves it unfilled rather than falling back to its own paint.
                // With no fill passed, it uses its own fill like any other shape.
                if (s.Inner && fill.HasValue)
                {
                    if (fill.Value.A > 0)
                        fb = new SolidColorBrush(fill.Value);
                }
                else if (s.Fill.Kind != SvgPaint.None)
                {
                    Color c = s.Fill.Kind == SvgPaint.Current ? color : s.Fill.Color;
                    // Opacity scales the alpha, so 255 × 0.5 = 127.5 rounds to 128.
                    c.A = (byte)Math.Round(c.A * s.FillOpacity);
                    if (c.A > 0) fb = new SolidColorBrush(c);
                }
                // A zero width skips the stroke entirely, which also keeps the dash division below
                // away from zero.
                if (s.Stroke.Kind != SvgPaint.None && s.StrokeWidth > 0)
                {
                    Color c = s.Stroke.Kind == SvgPaint.Current ? color : s.Stroke.Color;
                    c.A = (byte)Math.Round(c.A * s.StrokeOpacity);
                    if (c.A > 0)
                    {
                        // Pen width grows with the shape's own transform scale and with ds; width
                        // 2, Scale 1 and ds 2 give a 4-unit pen. The 0.1 floor keeps hairlines
                        // visible.
                        pen = new Pen(new SolidColorBrush(c), Math.Max(0.1, s.StrokeWidth * s.Scale * ds));
                        pen.StartLineCap = s.Cap; pen.EndLineCap = s.Cap; pen.LineJoin = s.Join; pen.MiterLimit = s.Miter;
                    }
                    if (pen != null && s.Dash != null)
                    {   // 점선은 선 굵기로 나눠 펜에 넘긴다
                        DoubleCollection dashes = new DoubleCollection();
                        // WPF dash lengths are multiples of pen thickness, so dividing user-unit
                        // dashes by the unscaled width makes them scale together with the pen.
                        foreach (double v in s.Dash) dashes.Add(v / s.StrokeWidth);
                        pen.DashStyle = new DashStyle(dashes, 0);
                        pen.DashCap = s.Cap;
                    }
                }
                // Shapes with neither brush nor pen, such as a fully transparent fill with no
                // stroke, are skipped.
                if (fb == null && pen == null) continue;
                // The stored geometry is frozen, so a clone is needed before a transform can be
                // set.
                Geometry g = s.Geo.Clone();
                // WPF multiplies row vectors, so the shape's own matrix applies first and the view
                // box mapping second.
                g.Transform = new MatrixTransform(s.M * map);
                dc.DrawGeometry(fb, pen, g);
            }
        }
        // 안쪽의 기본 칠 색(안쪽이 없거나 칠이 없으면 투명)
        public Color InnerDefault(Color color)
        {
            // Only the first inner shape in document order decides the color.
            foreach (SvgShape s in Shapes)
            {
                if (s.Inner)
                {
                    if (s.Fill.Kind == SvgPaint.None) return Colors.Transparent;
                    return s.Fill.Kind == SvgPaint.Current ? color : s.Fill.Color;
                }
            }
            return Colors.Transparent;
        }
        public static SvgArt Load(string path)
        {
            // Every failure that escapes Walk's own catch, such as unreadable XML, is logged and
            // turned into null.
            try
            {
                SvgArt a = new SvgArt();
                // DTDs are ignored and no resolver is set, so external entities and references are
                // not fetched.
                XmlReaderSettings rs = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                a.doc = new XmlDocument { XmlResolver = null };
                // ReadWrite sharing lets the file open even while another process holds it open
                // for writing.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (XmlReader r = XmlReader.Create(fs, rs)) a.doc.Load(r);
                XmlElement root = a.doc.DocumentElement;
                // A document whose root element is not named svg is rejected.
                if (root == null || root.LocalName != "svg") return null;
                a.LegacyId = Attr(root, "data-bv-id");          // 예전 그림의 기호
                a.Smart = Attr(root, "data-bv-smart") == "1";
                // Ids and style rules must be collected before Walk, because use elements and
                // url() paints may point forward in the document.
                a.Index(root);
                // The root's transform attribute is ignored, but its presentation attributes and
                // styles still seed the inherited style.
                a.Walk(root, new Style(), Matrix.Identity, 0, true);
                a.doc = null;
                // A file with no drawable shape yields null.
                if (a.Shapes.Count == 0) return null;
                double[] vb = Numbers(Attr(root, "viewBox"));
                // viewBox needs four numbers with positive width and height; "0 0 24 24" gives
                // X=0, Y=0, W=24, H=24.
                if (vb.Length == 4 && vb[2] > 0 && vb[3] > 0)
                { a.X = vb[0]; a.Y = vb[1]; a.W = vb[2]; a.H = vb[3]; }
                else
                {
                    // Length reads the leading number and drops any unit, so "100px" gives 100 and
                    // "50%" gives 50.
                    double sw = Length(Attr(root, "width")), sh = Length(Attr(root, "height"));
                    if (sw > 0 && sh > 0) { a.W = sw; a.H = sh; }
                    else
                    {
                        // Last resort: the bounds of every shape after its own transform, without
                        // stroke width.
                        Rect b = Rect.Empty;
                        foreach (SvgShape s in a.Shapes)
                        {
                            Geometry g = s.Geo.Clone(); g.Transform = new MatrixTransform(s.M);
                            b.Union(g.Bounds);
                        }
                        if (b.IsEmpty || b.Width <= 0 || b.Height <= 0) return null;
                        a.X = b.X; a.Y = b.Y; a.W = b.Width; a.H = b.Height;
                    }
                }
                // 색: 흑백뿐인 그림은 검정을 '현재 색'으로 다시 그린다. 그 밖에는 한 가지 색인지 Tint 로 살핀다
                if (a.LegacyId == null)
                {
                    // A picture counts as black-and-white when every literal fill or stroke color
                    // is near-black or near-white.
                    bool legacy = true;
                    foreach (SvgShape s in a.Shapes)
                        foreach (SvgPaint q in new[] { s.Fill, s.Stroke })
                            if (q.Kind == SvgPaint.Literal && !IsBlack(q.Color) && !IsWhite(q.Color)) legacy = false;
                    if (legacy)
                    {
                        foreach (SvgShape s in a.Shapes)
                        {
                            // Only near-black paints follow the current color; near-white ones
                            // stay white.
                            if (s.Fill.Kind == SvgPaint.Literal && IsBlack(s.Fill.Color)) s.Fill.Kind = SvgPaint.Current;
                            if (s.Stroke.Kind == SvgPaint.Literal && IsBlack(s.Stroke.Color)) s.Stroke.Kind = SvgPaint.Current;
                        }
                    }
                    else a.Tint();
                }
                // Checked after recoloring because Tint can mark shapes inner.
                foreach (SvgShape s in a.Shapes) if (s.Inner) a.HasInner = true;
                return a;
            }
            catch (Exception ex) { UI.Log(new Exception("SVG 를 읽지 못했습니다: " + path, ex)); return null; }
        }
        // 쓰인 색이 하나뿐이면 그것을 OwnColor 로 삼고 현재 색으로 그린다.
        // 칠과 선이 한 색씩이면 선을 현재 색으로 그리고 칠은 안쪽으로 삼는다.
        private void Tint()
        {
            // Distinct literal colors; a stroke color counts only where it is actually drawn
            // (width above zero).
            List<Color> fills = new List<Color>(), strokes = new List<Color>();
            foreach (SvgShape s in Shapes)
            {
                // An existing inner mark or any use of currentColor means the picture already
                // defines its color roles, so nothing is changed.
                if (s.Inner || s.Fill.Kind == SvgPaint.Current || s.Stroke.Kind == SvgPaint.Current) return;
                if (s.Fill.Kind == SvgPaint.Literal && !fills.Contains(s.Fill.Color)) fills.Add(s.Fill.Color);
                if (s.Stroke.Kind == SvgPaint.Literal && s.StrokeWidth > 0
                    && !strokes.Contains(s.Stroke.Color)) strokes.Add(s.Stroke.Color);
            }
            // Single-color case: when all fills are #336699 with no strokes, or fill and stroke
            // are both #336699, OwnColor becomes #336699. Every literal paint then follows the
            // current color, including strokes of zero width.
            if (fills.Count + strokes.Count == 1 || (fills.Count == 1 && strokes.Count == 1 && fills[0] == strokes[0]))
            {
                OwnColor = fills.Count == 1 ? fills[0] : strokes[0];
                foreach (SvgShape s in Shapes)
                {
                    if (s.Fill.Kind == SvgPaint.Literal) s.Fill.Kind = SvgPaint.Current;
                    if (s.Stroke.Kind == SvgPaint.Literal) s.Stroke.Kind = SvgPaint.Current;
                }
            }
            else if (fills.Count == 1 && strokes.Count == 1)
            {
                // Two-color case: in a light fill with a dark outline, the outline follows the
                // current color. Every literally filled shape becomes inner and takes its fill
                // from the caller. Any other mix of colors leaves the paints and OwnColor
                // untouched.
                OwnColor = strokes[0];
                foreach (SvgShape s in Shapes)
                {
                    if (s.Stroke.Kind == SvgPaint.Literal) s.Stroke.Kind = SvgPaint.Current;
                    if (s.Fill.Kind == SvgPaint.Literal) s.Inner = true;
                }
            }
        }
        /// <summary>
        /// Thresholds apply to RGB only (each channel below 40, or above 245 in IsWhite); alpha is
        /// not checked.
        /// </summary>
        private static bool IsBlack(Color c) { return c.R < 40 && c.G < 40 && c.B < 40; }
        private static bool IsWhite(Color c) { return c.R > 245 && c.G > 245 && c.B > 245; }
        /// <summary>
        /// Returns null for a missing attribute, whereas GetAttribute returns an empty string.
        /// </summary>
        private static string Attr(XmlElement e, string name) { return e.HasAttribute(name) ? e.GetAttribute(name) : null; }
        private void Index(XmlElement e)
        {
            string id = Attr(e, "id");
            // Empty ids are ignored, and the first element with a given id keeps it.
            if (!string.IsNullOrEmpty(id) && !byId.ContainsKey(id)) byId[id] = e;
            if (e.LocalName == "style")
            {   // 간단한 선택자(요소 이름·.클래스)만 줍는다
                // Comments are removed first so that braces inside them cannot break rule
                // matching; each match is one selector list plus its declaration block.
                foreach (Match m in Regex.Matches(Regex.Replace(e.InnerText, @"/\*.*?\*/", "", RegexOptions.Singleline), @"([^{}]+)\{([^{}]*)\}"))
                {
                    List<KeyValuePair<string, string>> d = Declarations(m.Groups[2].Value);
                    foreach (string sel in m.Groups[1].Value.Split(','))
                    {
                        string s = sel.Trim();
                        if (s.Length == 0) continue;
                        // Descendant, child, pseudo, attribute, id and sibling selectors are
                        // dropped. A compound selector such as path.a is stored under its whole
                        // text, while Apply looks up only an element name or a single class.
                        if (s.IndexOfAny(new[] { ' ', '>', ':', '[', '#', '+', '~' }) >= 0) continue;
                        if (!css.TryGetValue(s, out List<KeyValuePair<string, string>> l)) css[s] = l = new List<KeyValuePair<string, string>>();
                        l.AddRange(d);
                    }
                }
            }
            // Recurses into every element, including those under defs, so definitions are indexed
            // too.
            foreach (object o in e.ChildNodes) if (o is XmlElement ce) Index(ce);
        }
        private static List<KeyValuePair<string, string>> Declarations(string text)
        {
            List<KeyValuePair<string, string>> r = new List<KeyValuePair<string, string>>();
            // Splits on ';' and then on the first ':', lowercasing only the name; "Fill: Red;
            // stroke-width:2" gives (fill, Red) and (stroke-width, 2). Entries with no name before
            // a colon are skipped.
            foreach (string decl in text.Split(';'))
            {
                int c = decl.IndexOf(':');
                if (c > 0) r.Add(new KeyValuePair<string, string>(decl.Substring(0, c).Trim().ToLowerInvariant(),
                                                                  decl.Substring(c + 1).Trim()));
            }
            return r;
        }
        private Style Apply(Style parent, XmlElement e, out bool inner)
        {
            // Starts from a shallow copy of the parent so that unset properties are inherited.
            Style s = parent.Clone();
            // Remembering the parent's opacity makes opacity multiply down the tree once per
            // element. A parent at 0.5 with opacity 0.4 gives 0.2, and setting opacity twice on
            // one element does not compound.
            s.ParentOpacity = parent.Opacity;
            // Cascade order, weakest first: presentation attributes, rules for the element name,
            // class rules in class-attribute order, then the inline style. Each later Set
            // overwrites the earlier value.
            foreach (string p in presentation)
            {
                string v = Attr(e, p);
                if (v != null) Set(s, p, v);
            }
            // The inner mark comes only from this element's own class list and is not inherited by
            // its children.
            inner = false;
            if (css.TryGetValue(e.LocalName, out List<KeyValuePair<string, string>> sheet))
                foreach (KeyValuePair<string, string> d in sheet) Set(s, d.Key, d.Value);
            string classes = Attr(e, "class");
            if (classes != null)
            {
                foreach (string tok in classes.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (tok == "inner") inner = true;
                    if (css.TryGetValue("." + tok, out List<KeyValuePair<string, string>> ds))
                        foreach (KeyValuePair<string, string> d in ds) Set(s, d.Key, d.Value);
                }
            }
            string style = Attr(e, "style");
            if (style != null) foreach (KeyValuePair<string, string> d in Declarations(style)) Set(s, d.Key, d.Value);
            return s;
        }
        private void Set(Style st, string name, string v)
        {
            // Empty values and inherit leave the inherited value in place.
            v = v.Trim();
            if (v.Length == 0 || v == "inherit") return;
            switch (name)
            {
                case "fill": st.Fill = Paint(v); break;
                case "stroke": st.Stroke = Paint(v); break;
                // Lengths drop units and unparseable text yields 0, so a bad stroke-width turns
                // the stroke off; negative values clamp to 0.
                case "stroke-width": st.StrokeWidth = Math.Max(0, Length(v)); break;
                // Unrecognized values fall back to a Flat cap and a Miter join.
                case "stroke-linecap": st.Cap = v == "round" ? PenLineCap.Round : v == "square" ? PenLineCap.Square : PenLineCap.Flat; break;
                case "stroke-linejoin": st.Join = v == "round" ? PenLineJoin.Round : v == "bevel" ? PenLineJoin.Bevel : PenLineJoin.Miter; break;
                // Clamped to at least 1.
                case "stroke-miterlimit": st.Miter = Math.Max(1, Length(v)); break;
                case "stroke-dasharray":
                {   // none 이나 0 만 늘어선 것은 점선이 아니다
                    double[] d = v == "none" ? new double[0] : Numbers(v);
                    double sum = 0; foreach (double x in d) sum += Math.Max(0, x);
                    st.Dash = d.Length > 0 && sum > 0 ? d : null;
                    break;
                }
                case "fill-rule": st.EvenOdd = v == "evenodd"; break;
                case "opacity": st.Opacity = st.ParentOpacity * Unit(v); break;
                case "fill-opacity": st.FillOpacity = Unit(v); break;
                case "stroke-opacity": st.StrokeOpacity = Unit(v); break;
                // Either this flag or Hidden makes Walk skip the element and all its children.
                case "display": st.Removed = v == "none"; break;
                case "visibility": st.Hidden = v == "hidden" || v == "collapse"; break;
            }
        }
        private static double Unit(string v)
        {
            // Percent values are divided by 100 and every result is clamped to 0..1. "50%" gives
            // 0.5, "1.5" gives 1, and unparseable text gives 1 (fully opaque).
            double o; bool p = v.EndsWith("%");
            if (!double.TryParse(v.TrimEnd('%'), NumberStyles.Float, inv, out o)) return 1;
            if (p) o /= 100;
            return Math.Max(0, Math.Min(1, o));
        }
        private static double Length(string v)
        {
            if (string.IsNullOrEmpty(v)) return 0;
            Match m = numberRx.Match(v);
            // The number must begin at the first non-space character: " 3px" gives 3, while "auto"
            // or "x3" gives 0.
            if (!m.Success || m.Index != v.Length - v.TrimStart().Length) return 0;
            double d;
            return double.TryParse(m.Value, NumberStyles.Float, inv, out d) ? d : 0;
        }
        private static double[] Numbers(string v)
        {
            if (string.IsNullOrEmpty(v)) return new double[0];
            List<double> n = new List<double>();
            // Takes every number token, including ones run together, so "1-2.5.5" yields 1, -2.5
            // and 0.5.
            foreach (Match m in numberRx.Matches(v))
            {
                double d;
                if (double.TryParse(m.Value, NumberStyles.Float, inv, out d)) n.Add(d);
            }
            return n.ToArray();
        }
        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// An optional sign, then digits with an optional fraction or a leading-dot fraction, then
        /// an optional exponent.
        /// </summary>
        private static readonly Regex numberRx = new Regex(@"[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?", RegexOptions.Compiled);
        /// <summary>
        /// Attributes read as presentation attributes; style and class are handled separately in
        /// Apply.
        /// </summary>
        private static readonly string[] presentation =
        {
            "fill", "stroke", "stroke-width", "stroke-linecap", "stroke-linejoin", "stroke-miterlimit", "fill-rule",
            "opacity", "fill-opacity", "stroke-opacity", "display", "visibility", "stroke-dasharray"
        };
        private SvgPaint Paint(string v)
        {
            // Keywords match case-insensitively, but the original text is kept for color parsing
            // and id lookup.
            string s = v.ToLowerInvariant();
            switch (s)
            {
                case "none": case "transparent": return default(SvgPaint);
                case "currentcolor": return new SvgPaint { Kind = SvgPaint.Current };
            }
            if (s.StartsWith("url("))
            {   // 그라데이션 칠은 넣지 않는다. 처음 읽히는 정지점의 색 하나로 칠한다
                // The id runs from # up to a closing parenthesis, whitespace or quote, so url(#g1)
                // and url('#g1') both find g1.
                Match m = Regex.Match(v, @"#([^)\s'""]+)");
                XmlElement g;
                if (m.Success && byId.TryGetValue(m.Groups[1].Value, out g))
                    foreach (object o in g.ChildNodes)
                        if (o is XmlElement ce && ce.LocalName == "stop")
                        {
                            string c = Attr(ce, "stop-color");
                            string st = Attr(ce, "style");
                            // A stop-color in the stop's style overrides its attribute.
                            if (st != null) foreach (KeyValuePair<string, string> d in Declarations(st)) if (d.Key == "stop-color") c = d.Value;
                            Color col;
                            if (c != null && TryColor(c, out col)) return new SvgPaint { Kind = SvgPaint.Literal, Color = col };
                        }
                // A missing gradient, or one with no readable stop color, paints gray.
                return new SvgPaint { Kind = SvgPaint.Literal, Color = Colors.Gray };
            }
            Color color;
            // Unparseable colors paint black.
            if (!TryColor(v, out color)) return new SvgPaint { Kind = SvgPaint.Literal, Color = Colors.Black };
            return new SvgPaint { Kind = SvgPaint.Literal, Color = color };
        }
        private static bool TryColor(string v, out Color color)
        {
            // Black is the out value on every failure path.
            color = Colors.Black;
            v = v.Trim();
            try
            {
                if (v.StartsWith("#"))
                {
                    string h = v.Substring(1);
                    // Short forms double each digit: "#abc" becomes "aabbcc", and "#abcd" becomes
                    // "aabbccdd" with alpha last.
                    if (h.Length == 3 || h.Length == 4)
                    {
                        StringBuilder b = new StringBuilder();
                        foreach (char ch in h) b.Append(ch).Append(ch);
                        h = b.ToString();
                    }
                    if (h.Length != 6 && h.Length != 8) return false;
                    // Non-hex digits throw, and the catch turns that into false.
                    byte r = Convert.ToByte(h.Substring(0, 2), 16), g = Convert.ToByte(h.Substring(2, 2), 16);
                    byte b2 = Convert.ToByte(h.Substring(4, 2), 16);
                    // Eight digits are read as RRGGBBAA and then reordered for Color.FromArgb.
                    byte a = h.Length == 8 ? Convert.ToByte(h.Substring(6, 2), 16) : (byte)255;
                    color = Color.FromArgb(a, r, g, b2);
                    return true;
                }
                if (v.ToLowerInvariant().StartsWith("rgb"))
                {
                    int o = v.IndexOf('('), c = v.IndexOf(')');
                    if (o < 0 || c < o) return false;
                    // Commas, spaces and slashes all separate values, so both rgb(255,0,0) and
                    // rgb(255 0 0 / 50%) parse, and rgba takes the same path.
                    string[] t = v.Substring(o + 1, c - o - 1).Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (t.Length < 3) return false;
                    byte[] ch = new byte[3];
                    for (int i = 0; i < 3; i++)
                    {
                        bool pct = t[i].EndsWith("%");
                        double n = double.Parse(t[i].TrimEnd('%'), inv);
                        // Percent channels scale by 2.55, so 50% gives 127.5 and rounds to 128;
                        // all values clamp to 0..255.
                        ch[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(pct ? n * 2.55 : n)));
                    }
                    byte a = t.Length >= 4 ? (byte)Math.Round(Unit(t[3]) * 255) : (byte)255;
                    color = Color.FromArgb(a, ch[0], ch[1], ch[2]);
                    return true;
                }
                // Named colors and other WPF color strings go through ColorConverter; unknown
                // names throw, and the catch returns false.
                object conv = ColorConverter.ConvertFromString(v);
                if (conv is Color) { color = (Color)conv; return true; }
            }
            catch { }
            return false;
        }
        private static Matrix Transform(string v)
        {
            Matrix m = Matrix.Identity;
            if (string.IsNullOrEmpty(v)) return m;
            // Functions are applied one at a time, and a function with the wrong number of
            // arguments is skipped rather than failing the whole list.
            foreach (Match mt in Regex.Matches(v, @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)"))
            {
                double[] n = Numbers(mt.Groups[2].Value);
                Matrix t = Matrix.Identity;
                switch (mt.Groups[1].Value)
                {
                    case "matrix":
                        if (n.Length != 6) continue;
                        t = new Matrix(n[0], n[1], n[2], n[3], n[4], n[5]); break;
                    case "translate": if (n.Length < 1) continue; t.Translate(n[0], n.Length < 2 ? 0 : n[1]); break;
                    case "scale": if (n.Length < 1) continue; t.Scale(n[0], n.Length < 2 ? n[0] : n[1]); break;
                    case "rotate":
                        // Three arguments rotate about (cx, cy), and one or two rotate about the
                        // origin; an empty rotate() stays the identity.
                        if (n.Length >= 3) t.RotateAt(n[0], n[1], n[2]);
                        else if (n.Length >= 1) t.Rotate(n[0]);
                        break;
                    // Skew angles are in degrees.
                    case "skewX": if (n.Length < 1) continue; t = new Matrix(1, 0, Math.Tan(n[0] * Math.PI / 180), 1, 0, 0); break;
                    case "skewY": if (n.Length < 1) continue; t = new Matrix(1, Math.Tan(n[0] * Math.PI / 180), 0, 1, 0, 0); break;
                }
                // Prepending makes the rightmost function apply to points first. For
                // "translate(10,0) scale(2)", the point (1,0) scales to (2,0) and then moves to
                // (12,0).
                m = t * m;
            }
            return m;
        }
        /// <summary>
        /// Missing or unparseable attributes read as 0.
        /// </summary>
        private static double Num(XmlElement e, string name) { return Length(Attr(e, name)); }
        private void Walk(XmlElement e, Style parent, Matrix parentM, int depth, bool isRoot)
        {
            // The depth cap stops endless recursion when use elements refer back to their own
            // ancestors.
            if (depth > 24) return;
            bool inner;
            Style st = Apply(parent, e, out inner);
            // Hidden and removed elements drop their whole subtree.
            if (st.Hidden || st.Removed) return;
            // Each element's own transform applies before its parent's accumulated matrix.
            Matrix m = isRoot ? parentM : Transform(Attr(e, "transform")) * parentM;
            switch (e.LocalName)
            {
                // Containers pass their style and matrix to every child element, and switch draws
                // all of its children.
                case "svg": case "g": case "a": case "switch":
                    foreach (object o in e.ChildNodes) if (o is XmlElement c) Walk(c, st, m, depth + 1, false);
                    break;
                case "use":
                {
                    // Accepts both plain href and xlink:href, and follows only local "#id"
                    // references.
                    string href = Attr(e, "href") ?? e.GetAttribute("href", "http://www.w3.org/1999/xlink");
                    XmlElement tgt;
                    if (string.IsNullOrEmpty(href) || !href.StartsWith("#") || !byId.TryGetValue(href.Substring(1), out tgt)) break;
                    Matrix um = Matrix.Identity;
                    // The x/y offset applies before the use element's own transform, since um
                    // comes first in the product.
                    um.Translate(Num(e, "x"), Num(e, "y"));
                    // A symbol contributes only its children, styled by the use element, and the
                    // symbol's own attributes and viewBox are not applied. Any other target is
                    // walked as an element, so its own style and transform apply on top.
                    if (tgt.LocalName == "symbol")
                    {
                        foreach (object o in tgt.ChildNodes) if (o is XmlElement c) Walk(c, st, um * m, depth + 1, false);
                    }
                    else Walk(tgt, st, um * m, depth + 1, false);
                    break;
                }
                // Elements with no case here, such as defs, symbol, style and gradients, produce
                // no geometry and return, so their content appears only through use.
                default:
                    Geometry geo = null;
                    try
                    {
                        switch (e.LocalName)
                        {
                            case "path":
                            {
                                string d = Attr(e, "d");
                                if (string.IsNullOrWhiteSpace(d)) break;
                                // The F0/F1 prefix sets the WPF fill rule (even-odd or nonzero)
                                // inside the path text.
                                geo = Geometry.Parse((st.EvenOdd ? "F0 " : "F1 ") + NormalizePath(d));
                                break;
                            }
                            case "rect":
                            {
                                double w = Num(e, "width"), h = Num(e, "height");
                                if (w <= 0 || h <= 0) break;
                                string rx = Attr(e, "rx"), ry = Attr(e, "ry");
                                // Each radius defaults to the other and is then clamped to half
                                // the side; width 10, height 4 and rx 3 give radii 3 and 2.
                                double xr = Length(rx ?? ry), yr = Length(ry ?? rx);
                                geo = new RectangleGeometry(new Rect(Num(e, "x"), Num(e, "y"), w, h),
                                    Math.Min(xr, w / 2), Math.Min(yr, h / 2));
                                break;
                            }
                            case "circle":
                            {
                                // !(r > 0) also rejects NaN.
                                double r = Num(e, "r"); if (!(r > 0)) break;
                                geo = new EllipseGeometry(new Point(Num(e, "cx"), Num(e, "cy")), r, r);
                                break;
                            }
                            case "ellipse":
                            {
                                double rx = Num(e, "rx"), ry = Num(e, "ry"); if (!(rx > 0) || !(ry > 0)) break;
                                geo = new EllipseGeometry(new Point(Num(e, "cx"), Num(e, "cy")), rx, ry);
                                break;
                            }
                            case "line":
                                geo = new LineGeometry(new Point(Num(e, "x1"), Num(e, "y1")), new Point(Num(e, "x2"), Num(e, "y2")));
                                break;
                            case "polygon": case "polyline":
                            {
                                double[] n = Numbers(Attr(e, "points"));
                                // At least two points are needed, and a trailing odd number is
                                // ignored.
                                if (n.Length < 4) break;
                                StreamGeometry sg = new StreamGeometry { FillRule = st.EvenOdd ? FillRule.EvenOdd : FillRule.Nonzero };
                                using (StreamGeometryContext sc = sg.Open())
                                {
                                    // Both element types are filled, but only polygon closes its
                                    // figure.
                                    sc.BeginFigure(new Point(n[0], n[1]), true, e.LocalName == "polygon");
                                    for (int i = 2; i + 1 < n.Length; i += 2) sc.LineTo(new Point(n[i], n[i + 1]), true, true);
                                }
                                geo = sg;
                                break;
                            }
                        }
                    }
                    catch { geo = null; }
                    // A parse error or a degenerate size leaves geo null and drops only this
                    // element.
                    if (geo == null) return;
                    // Frozen geometry cannot be changed, which is why Draw and Load clone before
                    // setting a transform.
                    if (geo.CanFreeze) geo.Freeze();
                    // Scale is the square root of the matrix's area factor, giving one stroke
                    // scale per shape even under uneven scaling; scale(2,8) gives 4. Element
                    // opacity is folded into both paint opacities here.
                    SvgShape sh = new SvgShape
                    {
                        Geo = geo, M = m, Scale = Math.Sqrt(Math.Abs(m.Determinant)),
                        Fill = st.Fill, Stroke = st.Stroke, StrokeWidth = st.StrokeWidth,
                        FillOpacity = st.FillOpacity * st.Opacity, StrokeOpacity = st.StrokeOpacity * st.Opacity,
                        Miter = st.Miter, Cap = st.Cap, Join = st.Join, Inner = inner, Dash = st.Dash
                    };
                    // An inner shape is kept even without paint, because Draw can fill it with the
                    // caller's color.
                    if (sh.Fill.Kind == SvgPaint.None && sh.Stroke.Kind == SvgPaint.None && !inner) return;
                    Shapes.Add(sh);
                    break;
            }
        }   // 숫자를 다시 끊고 호의 플래그(0/1)를 떼어 Geometry.Parse 가 읽는 꼴로 맞춘다
        private static string NormalizePath(string d)
        {
            StringBuilder b = new StringBuilder(d.Length + 32);
            // arc counts the parameters since the last command letter, and modulo 7 it wraps to a
            // new segment for repeated arcs.
            int i = 0, n = d.Length, arc = 0;
            char cmd = ' ';
            while (i < n)
            {
                char ch = d[i];
                // Separators are dropped; the output separates every token with one space.
                if (char.IsWhiteSpace(ch) || ch == ',') { i++; continue; }
                // A command letter resets the parameter count.
                if (char.IsLetter(ch)) { cmd = ch; arc = 0; b.Append(ch).Append(' '); i++; continue; }
                // In each arc, parameters at indexes 3 and 4 are one-character flags that may run
                // into the next number: "a1 1 0 011 1" becomes "a 1 1 0 0 1 1 1".
                if ((cmd == 'A' || cmd == 'a') && (arc % 7 == 3 || arc % 7 == 4))
                {
                    if (ch != '0' && ch != '1') throw new FormatException("arc flag");
                    b.Append(ch).Append(' '); i++; arc++; continue;
                }
                int s = i;
                if (ch == '-' || ch == '+') i++;
                bool dot = false;
                // A number takes only one decimal point, so "0.5.5" splits into 0.5 and .5.
                while (i < n && (char.IsDigit(d[i]) || (d[i] == '.' && !dot))) { if (d[i] == '.') dot = true; i++; }
                if (i < n && (d[i] == 'e' || d[i] == 'E'))
                {
                    int k = i + 1;
                    if (k < n && (d[k] == '+' || d[k] == '-')) k++;
                    // An e counts as an exponent only when digits follow; otherwise it is left for
                    // the next token.
                    if (k < n && char.IsDigit(d[k])) { i = k; while (i < n && char.IsDigit(d[i])) i++; }
                }
                // A character that starts no number throws, and Walk catches that and drops the
                // path.
                if (i == s) throw new FormatException("path");
                // Round-trip formatting rewrites each number in the invariant culture without
                // losing precision; 1e2 becomes 100.
                b.Append(double.Parse(d.Substring(s, i - s), NumberStyles.Float, inv).ToString("R", inv)).Append(' ');
                arc++;
            }
            return b.ToString();
        }
        /// <summary>
        /// Inherited paint state cascaded by Apply, with one copy per element.
        /// </summary>
        private sealed class Style
        {
            /// <summary>
            /// Fill defaults to black and stroke to an empty paint; Cap and Join start as Flat and
            /// Miter.
            /// </summary>
            public SvgPaint Fill = new SvgPaint { Kind = SvgPaint.Literal, Color = Colors.Black };
            public SvgPaint Stroke;
            /// <summary>
            /// A stroke width of 1 and a miter limit of 4 are the SVG initial values, and every
            /// opacity starts fully opaque.
            /// </summary>
            public double StrokeWidth = 1, Opacity = 1, FillOpacity = 1, StrokeOpacity = 1, Miter = 4, ParentOpacity = 1;
            public PenLineCap Cap;
            public PenLineJoin Join;
            public bool EvenOdd, Hidden, Removed;
            public double[] Dash;   // 점선(0만 이어지면 실선과 같으므로 두지 않는다)
            /// <summary>
            /// A shallow copy, so the Dash array is shared with the parent; this holds because Set
            /// replaces Dash instead of editing it.
            /// </summary>
            public Style Clone() { return (Style)MemberwiseClone(); }
        }
    }
}
