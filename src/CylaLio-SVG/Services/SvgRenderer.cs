/*
 * Draws an SVG-like element model onto a WPF Canvas and reads edited shape geometry back into that
 * model. RenderToCanvas passes each visible element to CreateVisual, which uses the element's type
 * string to build a Shape or a Canvas host, then layers the element's transforms on top. Each
 * visual carries its element Id in Tag so callers can map it back to its model. SyncFromVisual
 * reverses the geometry mapping for rectangles, ellipses, lines and text hosts, using the same
 * text measurement and anchor rules as rendering so that a round trip keeps positions.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CylaLio.Svg.Models;

namespace CylaLio.Svg.Services
{
    /// <summary>
    /// SVG model -> WPF Canvas rendering, and WPF -> model synchronization.
    /// </summary>
    public static class SvgRenderer
    {
        /// <summary>Renders the entire document model onto the canvas.</summary>
        public static void RenderToCanvas(Canvas canvas, SvgDocumentModel doc)
        {
            // Clearing first makes each call a full rebuild, so visuals from an earlier render
            // never linger.
            canvas.Children.Clear();
            foreach (var el in doc.Elements)
            {
                // Hidden elements produce no visual at all, so no Tag lookup will ever find them.
                if (!el.Visible) continue;
                var vis = CreateVisual(el);
                // This overwrites any Tag set by a creator; for text and group hosts it is the
                // same Id, so nothing changes.
                if (vis is FrameworkElement fe) fe.Tag = el.Id;
                if (vis != null) canvas.Children.Add(vis);
            }
        }

        /// <summary>Creates the WPF visual corresponding to one SVG element.</summary>
        public static UIElement CreateVisual(SvgElementModel model)
        {
            // Unknown type strings fall back to a rectangle, so any element still gets a visible,
            // selectable visual.
            UIElement vis = model.Type switch
            {
                "rect" => CreateRect(model),
                "circle" => CreateCircle(model),
                "ellipse" => CreateEllipse(model),
                "line" => CreateLine(model),
                "polyline" => CreatePolyline(model),
                "polygon" => CreatePolygon(model),
                "path" => CreatePath(model),
                "text" => CreateText(model),
                "g" => CreateGroup(model),
                _ => CreateRect(model)
            };

            if (vis != null)
            {
                // Order matters: the base transform must join any path scale/offset group first,
                // so that ApplyRotation wraps the combined result and the rotation is applied
                // last.
                ApplyBaseTransform(vis, model);
                ApplyRotation(vis, model);
            }
            return vis;
        }

        private static void ApplyBaseTransform(UIElement v, SvgElementModel m)
        {
            // An empty or whitespace transform string means no model transform, and the visual is
            // left unchanged.
            string raw = m.GetAttr("_transform", "");
            if (string.IsNullOrWhiteSpace(raw)) return;
            var mat = SvgTransform.Parse(raw);
            // An identity matrix is skipped so the visual does not gain a redundant transform that
            // ApplyRotation would then have to wrap.
            if (mat.IsIdentity) return;
            // 路径自己的缩放/偏移（ApplyPathTransform）已在 RenderTransform 里：保留它，transform 接在后面
            if (v.RenderTransform is TransformGroup group) group.Children.Add(new MatrixTransform(mat));
            else v.RenderTransform = new MatrixTransform(mat);
        }

        /// <summary>Applies the degree-formatted _rot rotation about the element's visual center (independent of _transform/_opacity).</summary>
        private static void ApplyRotation(UIElement v, SvgElementModel m)
        {
            double rot = m.GetDouble("_rot", 0);
            // Near-zero angles are treated as no rotation, which avoids adding a transform for
            // rounding noise.
            if (Math.Abs(rot) < 0.0001) return;
            // Pivot on the element's unrotated bounds.
            var rectangle = ElementBounds.GetUnrotatedBounds(m);
            // Center of the unrotated bounds in canvas coordinates, for example bounds
            // (100,50,40,20) give a center of (120,60).
            double cx = rectangle.X + rectangle.Width / 2.0;
            double cy = rectangle.Y + rectangle.Height / 2.0;
            // Rotate at the element-center pivot (SVG rotate(deg cx cy)), relative to the element's canvas position.
            double left = Canvas.GetLeft(v);
            // Paths, lines, polylines, polygons and hosts never get Canvas.Left, so NaN becomes 0
            // and the pivot stays in canvas coordinates.
            if (double.IsNaN(left)) left = 0;
            double top = Canvas.GetTop(v);
            if (double.IsNaN(top)) top = 0;
            // RenderTransform works in the element's own coordinates, so the pivot is shifted by
            // the element's canvas offset; with left=100 and top=50 the center (120,60) becomes
            // the pivot (20,10).
            var rotateTransform = new RotateTransform(rot, cx - left, cy - top);
            // Compose: keep the existing model transform; rotation appended last.
            var existing = v.RenderTransform;
            if (existing != null && existing != Transform.Identity)
            {
                // An identity MatrixTransform adds nothing, so it is dropped and the rotation
                // below replaces it.
                if (existing is MatrixTransform mt && mt.Matrix.IsIdentity) { /* treat as identity */ }
                else
                {
                    // Wrap so the existing model transform is preserved.
                    var group = new TransformGroup();
                    // The existing transform goes first so the rotation acts on the already scaled
                    // or moved shape.
                    group.Children.Add(existing);
                    group.Children.Add(rotateTransform);
                    v.RenderTransform = group;
                    return;
                }
            }
            v.RenderTransform = rotateTransform;
        }

        // ---------- Per-type creation ----------

        private static Rectangle CreateRect(SvgElementModel m)
        {
            // Missing width or height defaults to 10, so a rectangle without size still shows as a
            // 10x10 box.
            var r = new Rectangle
            {
                Width = m.GetDouble("width", 10),
                Height = m.GetDouble("height", 10),
                RadiusX = m.GetDouble("rx", 0),
                RadiusY = m.GetDouble("ry", 0)
            };
            Canvas.SetLeft(r, m.GetDouble("x", 0));
            Canvas.SetTop(r, m.GetDouble("y", 0));
            ApplyPaint(r, m);
            return r;
        }

        /// <summary>
        /// An SVG circle is centered on (cx,cy), but a WPF Ellipse is placed by its top-left
        /// corner; the defaults r=10 and cx=cy=0 give a 20x20 box at (-10,-10).
        /// </summary>
        private static Ellipse CreateCircle(SvgElementModel m)
        {
            var e = new Ellipse
            {
                Width = m.GetDouble("r", 10) * 2,
                Height = m.GetDouble("r", 10) * 2
            };
            // Left and top must be set before ApplyPaint, which subtracts them to make gradient
            // bounds local to the shape.
            Canvas.SetLeft(e, m.GetDouble("cx", 0) - m.GetDouble("r", 10));
            Canvas.SetTop(e, m.GetDouble("cy", 0) - m.GetDouble("r", 10));
            ApplyPaint(e, m);
            return e;
        }

        private static Ellipse CreateEllipse(SvgElementModel m)
        {
            var e = new Ellipse
            {
                Width = m.GetDouble("rx", 10) * 2,
                Height = m.GetDouble("ry", 10) * 2
            };
            // With cx=50 and rx=20, the ellipse is 40 wide and its left edge sits at 30.
            Canvas.SetLeft(e, m.GetDouble("cx", 0) - m.GetDouble("rx", 10));
            Canvas.SetTop(e, m.GetDouble("cy", 0) - m.GetDouble("ry", 10));
            ApplyPaint(e, m);
            return e;
        }

        private static Line CreateLine(SvgElementModel m)
        {
            // Lines default to a black stroke of width 1 rather than ApplyPaint's empty stroke,
            // because a line has no fill and would otherwise be invisible.
            var l = new Line
            {
                X1 = m.GetDouble("x1", 0),
                Y1 = m.GetDouble("y1", 0),
                X2 = m.GetDouble("x2", 0),
                Y2 = m.GetDouble("y2", 0),
                Stroke = ParseBrush(m.GetAttr("stroke", "#000")),
                StrokeThickness = m.GetDouble("stroke-width", 1)
            };
            ApplyDash(l, m);
            return l;
        }

        private static Polyline CreatePolyline(SvgElementModel m)
        {
            // The transparent fill lets clicks land inside the polyline's area, while keeping it
            // unpainted.
            var pl = new Polyline
            {
                Points = ParsePoints(m.GetAttr("points", "")),
                Stroke = ParseBrush(m.GetAttr("stroke", "#000")),
                StrokeThickness = m.GetDouble("stroke-width", 1),
                Fill = Brushes.Transparent
            };
            ApplyDash(pl, m);
            return pl;
        }

        private static Polygon CreatePolygon(SvgElementModel m)
        {
            // A polygon has no Canvas.Left or Canvas.Top, so ApplyPaint uses its bounds unchanged
            // for gradients.
            var pg = new Polygon { Points = ParsePoints(m.GetAttr("points", "")) };
            ApplyPaint(pg, m);
            return pg;
        }

        private static System.Windows.Shapes.Path CreatePath(SvgElementModel m)
        {
            Geometry geo;
            // A missing "d" becomes a single move command, which parses to a geometry with nothing
            // to draw.
            try { geo = Geometry.Parse(m.GetAttr("d", "M0,0")); }
            catch { geo = Geometry.Empty; } // 读不懂的 d：画成空路径，不中断整张画布
            var p = new System.Windows.Shapes.Path { Data = geo };
            p.Stroke = ParseBrush(m.GetAttr("stroke", "#000"));
            p.StrokeThickness = m.GetDouble("stroke-width", 1);
            // Paths default to no fill, so an open outline is not filled unless the model asks for
            // it.
            p.Fill = ParseBrush(m.GetAttr("fill", "none"));
            ApplyDash(p, m);
            // This may set RenderTransform to a TransformGroup, which ApplyBaseTransform later
            // extends instead of replacing.
            ApplyPathTransform(p, geo, m);
            FilterHelper.ApplyEffects(p, m);
            return p;
        }

        /// <summary>Applies the persisted scale/offset (_sx,_sy,_ox,_oy) to a path, anchored at its bbox top-left.</summary>
        private static void ApplyPathTransform(System.Windows.Shapes.Path p, Geometry geo, SvgElementModel m)
        {
            double sx = m.GetDouble("_sx", 1), sy = m.GetDouble("_sy", 1);
            double ox = m.GetDouble("_ox", 0), oy = m.GetDouble("_oy", 0);
            // Exact comparison: any stored value other than the defaults, however small the
            // change, adds a transform.
            if (sx == 1 && sy == 1 && ox == 0 && oy == 0) return;
            var b = geo.Bounds;
            var group = new TransformGroup();
            // Scaling about the geometry's top-left keeps that corner fixed; with bounds at
            // (10,20) and sx=2, the point (30,20) maps to (50,20), and ox=5 then moves it to
            // (55,20).
            group.Children.Add(new ScaleTransform(sx, sy, b.X, b.Y));
            group.Children.Add(new TranslateTransform(ox, oy));
            p.RenderTransform = group;
        }

        // ---------- Text: FormattedText geometry + transparent hit area ----------

        private static UIElement CreateText(SvgElementModel m)
        {
            string content = m.GetAttr("_text", "文字");
            // The size is clamped to at least 1, because a zero or negative font size cannot be
            // laid out.
            double fs = Math.Max(1, m.GetDouble("font-size", 16));
            string family = m.GetAttr("font-family", "SimSun");
            Brush brush = ParseBrush(m.GetAttr("fill", "#000"));
            var weight = ParseFontWeight(m.GetAttr("font-weight", ""));

            // The same builder is used by MeasureText, so the sizes measured for editing match the
            // rendered glyphs.
            var ft = BuildFormattedText(content, fs, family, brush, weight);

            double baseX = m.GetDouble("x", 0);
            double baseY = m.GetDouble("y", 0);
            // The model x is the anchor point; for "middle" with a width of 80, the left edge is
            // x-40.
            double x = baseX - AnchorOffset(m.GetAttr("text-anchor", ""), ft.WidthIncludingTrailingWhitespace);
            // SVG y is the baseline, so subtracting the font's baseline gives the top edge; y=100
            // with a baseline of 13 puts the top at 87.
            double y = baseY - ft.Baseline;

            // A Path can take Brush Fill (unlike TextBlock). Tag on the outer Canvas ensures Tag survives.
            var textPath = new System.Windows.Shapes.Path
            {
                Data = ft.BuildGeometry(new Point(x, y)),
                Fill = brush
            };

            // Hit surface: Canvas has no Background, requires Transparent brush
            var hitRect = new Rectangle
            {
                Width = Math.Max(1, ft.WidthIncludingTrailingWhitespace),
                Height = Math.Max(1, ft.Height),
                Fill = Brushes.Transparent
            };
            // The hit rectangle shares the glyph geometry's top-left, so it covers the text's
            // layout box.
            Canvas.SetLeft(hitRect, x);
            Canvas.SetTop(hitRect, y);

            // The hit rectangle must stay the first child: SyncFromVisual's text case matches a
            // Canvas whose first child is a Rectangle.
            var host = new Canvas { Tag = m.Id };
            host.Children.Add(hitRect); // Hit
            host.Children.Add(textPath); // Visual
            return host;
        }

        private static FormattedText BuildFormattedText(string text, double fontSize, string family,
                                                        Brush brush, FontWeight? weight = null)
        {
            var ff = new FontFamily(family);
            // Only the weight varies; style and stretch are always Normal, so italic or condensed
            // attributes have no effect here.
            var typeface = new Typeface(ff, FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal);
            return new FormattedText(
                string.IsNullOrEmpty(text) ? " " : text,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                brush,
                1.0);
        }

        private static FontWeight ParseFontWeight(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return FontWeights.Normal;
            s = s.Trim().ToLowerInvariant();
            // Relative weights are mapped to fixed ones: "bolder" becomes Bold and "lighter"
            // becomes Normal, whatever the parent weight.
            if (s == "bold" || s == "bolder") return FontWeights.Bold;
            if (s == "normal" || s == "lighter") return FontWeights.Normal;
            // Numeric weights are clamped to the OpenType range, so "1200" becomes 999 and "0"
            // becomes 1.
            if (int.TryParse(s, out int n)) return FontWeight.FromOpenTypeWeight(Math.Clamp(n, 1, 999));
            return FontWeights.Normal;
        }

        /// <summary>Calculates the text horizontal offset amount (start=0 / middle=width/2 / end=width).</summary>
        public static double AnchorOffset(string anchor, double width)
        {
            // A null anchor gives a null switch input, which falls to the default case, so it
            // behaves like "start".
            return (anchor?.Trim().ToLowerInvariant()) switch
            {
                "middle" => width / 2.0,
                "end" => width,
                _ => 0
            };
        }

        /// <summary>Returns the text bbox consumed by UI text measurement (width, height, baseline) using same FormattedText basis.</summary>
        public static (double Width, double Height, double Baseline) MeasureText(string text, double fontSize, string family, string fontWeight = null)
        {
            // A null fontWeight becomes Normal through ParseFontWeight, and the brush color does
            // not affect the measured sizes.
            var ft = BuildFormattedText(text, Math.Max(1, fontSize), family, Brushes.Black, ParseFontWeight(fontWeight));
            return (ft.WidthIncludingTrailingWhitespace, ft.Height, ft.Baseline);
        }

        private static Canvas CreateGroup(SvgElementModel m)
        {
            // Host the group in a Canvas so children keep their Canvas positioning.
            var host = new Canvas();
            // The Id here lets the group be found by Tag even when it is nested inside another
            // group's host.
            host.Tag = m.Id;
            foreach (var child in m.Children)
            {
                if (!child.Visible) continue;
                // Recursion builds nested groups, and each child gets its own base transform and
                // rotation inside the host's coordinate space.
                var v = CreateVisual(child);
                if (v != null)
                {
                    if (v is FrameworkElement fe) fe.Tag = child.Id;
                    host.Children.Add(v);
                }
            }
            return host;
        }

        /// <summary>Applies fill/stroke/width/opacity/dash to the Shape.</summary>
        private static void ApplyPaint(Shape s, SvgElementModel m)
        {
            // Gradients are defined against the element's model bounds, which are then made
            // relative to the shape below.
            var rect = ElementBounds.GetUnrotatedBounds(m);
            // 渐变画刷是 Absolute 的，坐标相对形状自身；用 Canvas.SetLeft/SetTop 放置的形状要减去它的位置
            double left = Canvas.GetLeft(s), top = Canvas.GetTop(s);
            // With bounds x=100 and Canvas.Left=100, the gradient rectangle starts at 0, which is
            // the shape's own left edge.
            if (!double.IsNaN(left)) rect.X -= left;
            if (!double.IsNaN(top)) rect.Y -= top;
            // Any fill mode other than "solid" goes to the gradient helper, which gets the
            // shape-relative bounds.
            s.Fill = GradientHelper.FillMode(m) != "solid"
                ? GradientHelper.ParseFill(m, rect)
                : ParseBrush(m.GetAttr("fill", "none"));
            s.Stroke = ParseBrush(m.GetAttr("stroke", "none"));
            // The default stroke width is 0, so filled shapes have no outline unless one is set.
            s.StrokeThickness = m.GetDouble("stroke-width", 0);
            s.Opacity = m.GetDouble("opacity", 1);
            ApplyDash(s, m);
            FilterHelper.ApplyEffects(s, m);
        }

        /// <summary>Applies dashes using stroke-dasharray "a,b" (Shape.StrokeDashArray unit = stroke-width unit input).</summary>
        private static void ApplyDash(Shape s, SvgElementModel m)
        {
            string da = m.GetAttr("stroke-dasharray", "");
            if (string.IsNullOrWhiteSpace(da)) return;
            // Commas and spaces both separate values, so "5,3" and "5 3" give the same pattern.
            var parts = da.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first two values are used: "5 3 2" gives {5,3}, and a single value leaves
            // the line solid.
            if (parts.Length >= 2 &&
                double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double a) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double b))
            {
                // WPF dash lengths are multiples of StrokeThickness, so "5,3" with stroke-width 2
                // draws 10-unit dashes and 6-unit gaps.
                s.StrokeDashArray = new DoubleCollection { a, b };
            }
        }

        /// <summary>Converts polyline/polygon points string to PointCollection.</summary>
        private static PointCollection ParsePoints(string s)
        {
            var pc = new PointCollection();
            if (string.IsNullOrWhiteSpace(s)) return pc;
            // Only space separates pairs, and each pair must be "x,y"; "10,20 30,40" gives two
            // points, while "10 20 30 40" gives none.
            foreach (var part in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split(',');
                // Malformed pairs are skipped, not fatal, so one bad pair only drops that point.
                if (kv.Length == 2 &&
                    double.TryParse(kv[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                    pc.Add(new Point(x, y));
            }
            return pc;
        }

        /// <summary>
        /// Parses an SVG paint value into a brush. "none"/empty string gives invisible Brushes.Transparent;
        /// unparsable values give Brushes.Black.
        /// </summary>
        public static Brush ParseBrush(string s)
        {
            // The "none" check ignores case, so "None" and "NONE" are also transparent.
            if (string.IsNullOrWhiteSpace(s) ||
                s.Equals("none", StringComparison.OrdinalIgnoreCase))
                return Brushes.Transparent;
            try
            {
                // ColorConverter accepts named colors and hex forms such as "#000" or "#RRGGBB";
                // anything else throws and lands in the fallback.
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(s));
            }
            catch
            {
                return Brushes.Black;
            }
        }

        // ---------- Visual -> Model sync ----------

        /// <summary>Synchronizes the user-edited WPF visual geometry back into the model attribute dictionary.</summary>
        public static void SyncFromVisual(SvgElementModel model, UIElement visual)
        {
            switch (visual)
            {
                // Rectangle must come before the Canvas case, because a text host's hit box is
                // also a Rectangle, but only as a child.
                case Rectangle r:
                    model.SetDouble("x", Canvas.GetLeft(r));
                    model.SetDouble("y", Canvas.GetTop(r));
                    model.SetDouble("width", r.Width);
                    model.SetDouble("height", r.Height);
                    break;
                case Ellipse e:
                    // Width and height are turned back into center and radii; a 40-wide ellipse at
                    // left 80 gives cx=100 and r=20.
                    double rx = e.Width / 2, ry = e.Height / 2;
                    model.SetDouble("cx", Canvas.GetLeft(e) + rx);
                    model.SetDouble("cy", Canvas.GetTop(e) + ry);
                    // A circle stores a single radius taken from the width, so a stretched circle
                    // keeps only its horizontal size.
                    if (model.Type == "circle") model.SetDouble("r", rx);
                    else { model.SetDouble("rx", rx); model.SetDouble("ry", ry); }
                    break;
                case Line l:
                    model.SetDouble("x1", l.X1);
                    model.SetDouble("y1", l.Y1);
                    model.SetDouble("x2", l.X2);
                    model.SetDouble("y2", l.Y2);
                    break;
                // The when clause limits this case to text; group hosts also match the Canvas
                // shape but fall through and change nothing.
                case Canvas { Children: [Rectangle hit, ..] } host when model.Type == "text":
                    // 文字画成 Canvas 宿主（见 CreateText）：由命中矩形的位置反推锚点 x 和基线 y
                    var (_, _, baseline) = MeasureText(model.GetAttr("_text", "文字"), model.GetDouble("font-size", 16),
                        model.GetAttr("font-family", "SimSun"), model.GetAttr("font-weight", ""));
                    // The host itself is moved by Canvas.Left and Canvas.Top while the hit box
                    // keeps its offset inside, so both are added, and an unset host position
                    // counts as 0.
                    double left = Canvas.GetLeft(host), top = Canvas.GetTop(host);
                    // This undoes CreateText's anchor shift: a hit box at 60 that is 80 wide with
                    // "middle" gives x=100.
                    model.SetDouble("x", (double.IsNaN(left) ? 0 : left) + Canvas.GetLeft(hit) + AnchorOffset(model.GetAttr("text-anchor", ""), hit.Width));
                    // The baseline is measured again from the model's attributes, which matches
                    // rendering as long as the font settings were not changed.
                    model.SetDouble("y", (double.IsNaN(top) ? 0 : top) + Canvas.GetTop(hit) + baseline);
                    break;
                case TextBlock tb:
                    model.SetDouble("x", Canvas.GetLeft(tb));
                    // For a TextBlock, top plus font size is used as the baseline y.
                    model.SetDouble("y", Canvas.GetTop(tb) + tb.FontSize);
                    model.SetAttr("_text", tb.Text);
                    model.SetDouble("font-size", tb.FontSize);
                    break;
            }
        }
    }
}
