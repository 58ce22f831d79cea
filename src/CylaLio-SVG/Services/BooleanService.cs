/*
 * Combines several shapes into a single SVG path element. Each shape is converted to a WPF
 * Geometry, with its rotation and, for paths, its offset and scale baked in. The geometries are
 * folded together in list order with the chosen mode. The result is flattened to straight segments
 * and written back as a "d" string using only M, L and Z. Fill, stroke and gradient settings are
 * taken from the first shape in the list.
 */
using System.Windows;
using System.Windows.Media;
using CylaLio.Svg.Models;

namespace CylaLio.Svg.Services
{
    /// <summary>布尔运算（基于 WPF Geometry.Combine）。先把形状转为几何再合并。</summary>
    public static class BooleanService
    {
        public static bool TryCombine(IReadOnlyList<SvgElementModel> shapes, GeometryCombineMode mode, out SvgElementModel result)
        {
            // The out parameter must be assigned before any return. On a false result the caller
            // gets a path that has only a display name.
            result = new SvgElementModel { Type = "path", DisplayName = mode switch
            {
                GeometryCombineMode.Union => "并集",
                GeometryCombineMode.Exclude => "差集",
                GeometryCombineMode.Intersect => "交集",
                GeometryCombineMode.Xor => "异或",
                _ => "布尔结果"
            } };

            Geometry? acc = null;
            foreach (var m in shapes)
            {
                // Shapes that fail to convert are skipped. For example, with Union over [rect,
                // line, circle], only the rect and the circle are combined.
                if (!TryToGeometry(m, out var g) || g == null) continue;
                // The fold runs left to right, so with Exclude and shapes A, B, C the result is (A
                // minus B) minus C: the first shape minus all the others.
                acc = acc == null ? g : Geometry.Combine(acc, g, mode, null!);
            }
            if (acc == null) return false;

            // Flattening with an absolute tolerance of 0.5 turns arcs and curves into polylines,
            // which GeometryToPathData can write.
            var pathData = GeometryToPathData(acc.GetFlattenedPathGeometry(0.5, ToleranceType.Absolute));
            // Two disjoint shapes under Intersect give a geometry with no figures, which produces
            // an empty string and a false result.
            if (string.IsNullOrWhiteSpace(pathData)) return false;
            result.SetAttr("d", pathData);
            // Style comes from shapes[0] even if that shape was skipped during conversion.
            result.SetAttr("fill", shapes[0].GetAttr("fill", "#cce5ff"));
            result.SetAttr("stroke", shapes[0].GetAttr("stroke", "#333333"));
            result.SetDouble("stroke-width", shapes[0].GetDouble("stroke-width", 1));
            // Gradient attributes are copied only when the first shape's fill mode is not solid.
            if (GradientHelper.FillMode(shapes[0]) != "solid")
            {
                result.SetAttr("_fillMode", GradientHelper.FillMode(shapes[0]));
                result.SetAttr("_gradC1", shapes[0].GetAttr("_gradC1", "#cce5ff"));
                result.SetAttr("_gradC2", shapes[0].GetAttr("_gradC2", "#0066cc"));
                result.SetDouble("_gradAngle", shapes[0].GetDouble("_gradAngle", 0));
            }
            return true;
        }

        /// <summary>
        /// Lists the same types that TryToGeometry can convert.
        /// </summary>
        public static bool CanBoolean(SvgElementModel m)
            => m.Type is "rect" or "circle" or "ellipse" or "polygon" or "path";

        private static bool TryToGeometry(SvgElementModel m, out Geometry? geo)
        {
            geo = null;
            try
            {
                // A missing rect width or height, or a missing circle or ellipse radius, defaults
                // to 10.
                geo = m.Type switch
                {
                    "rect" => new RectangleGeometry(new Rect(
                        m.GetDouble("x", 0), m.GetDouble("y", 0),
                        m.GetDouble("width", 10), m.GetDouble("height", 10))),
                    "circle" => new EllipseGeometry(new Point(m.GetDouble("cx"), m.GetDouble("cy")),
                        m.GetDouble("r", 10), m.GetDouble("r", 10)),
                    "ellipse" => new EllipseGeometry(new Point(m.GetDouble("cx"), m.GetDouble("cy")),
                        m.GetDouble("rx", 10), m.GetDouble("ry", 10)),
                    "polygon" => new PathGeometry(new[] { PointsToFigure(ParsePoints(m.GetAttr("points", "")), true) }),
                    "path" => Geometry.Parse(m.GetAttr("d", "M0,0")).Clone(),
                    _ => null
                };
                // Any other element type maps to null and is reported as not convertible.
                if (geo == null) return false;
                // Apply rotation
                double rot = m.GetDouble("_rot", 0);
                if (Math.Abs(rot) > 0.0001)
                {
                    var gb = geo.Bounds;
                    // Rotates about the centre of the bounds. For a rect at 0,0 with size 100×50,
                    // the pivot is (50,25).
                    var rt = new RotateTransform(rot, gb.X + gb.Width / 2, gb.Y + gb.Height / 2);
                    // Combining with Geometry.Empty under Union bakes the transform into the
                    // coordinates of a new geometry.
                    geo = Geometry.Combine(geo, Geometry.Empty, GeometryCombineMode.Union, rt.Clone());
                }
                // Apply scale for path
                if (m.Type == "path")
                {
                    double ox = m.GetDouble("_ox", 0), oy = m.GetDouble("_oy", 0);
                    double sx = m.GetDouble("_sx", 1), sy = m.GetDouble("_sy", 1);
                    // The transform is skipped when offset and scale are the identity.
                    if (ox != 0 || oy != 0 || sx != 1 || sy != 1)
                    {
                        var gb = geo.Bounds;
                        var tg = new TransformGroup();
                        // Scaling is anchored at the top-left of the bounds, after any rotation,
                        // and the offset is then added. With bounds at (10,10) and sx=2, the point
                        // (10,10) stays fixed before the shift by (ox, oy).
                        tg.Children.Add(new ScaleTransform(sx, sy, gb.X, gb.Y));
                        tg.Children.Add(new TranslateTransform(ox, oy));
                        geo = Geometry.Combine(geo, Geometry.Empty, GeometryCombineMode.Union, tg.Clone());
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The first point becomes the start point, and the rest go into one PolyLineSegment. An
        /// empty collection gives a figure with no segments.
        /// </summary>
        private static PathFigure PointsToFigure(PointCollection pc, bool closed)
        {
            var fig = new PathFigure { IsClosed = closed };
            if (pc.Count == 0) return fig;
            fig.StartPoint = pc[0];
            if (pc.Count > 1)
            {
                var seg = new PolyLineSegment();
                for (int i = 1; i < pc.Count; i++) seg.Points.Add(pc[i]);
                fig.Segments.Add(seg);
            }
            return fig;
        }

        /// <summary>
        /// Expects space-separated "x,y" pairs. Tokens that do not fit are dropped, so "0,0 10,0
        /// bad 10,10" gives three points, and "0 0 10 10" gives none.
        /// </summary>
        private static PointCollection ParsePoints(string s)
        {
            var pc = new PointCollection();
            foreach (var tok in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var xy = tok.Split(',');
                if (xy.Length == 2 &&
                    double.TryParse(xy[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
                    double.TryParse(xy[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
                    pc.Add(new Point(x, y));
            }
            return pc;
        }

        /// <summary>
        /// Writes only line and polyline segments, which is all a flattened geometry needs.
        /// Coordinates use invariant culture and up to two decimals, so 3.14159 becomes "3.14".
        /// </summary>
        private static string GeometryToPathData(PathGeometry pg)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var fig in pg.Figures)
            {
                sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                    $"M {fig.StartPoint.X:0.##} {fig.StartPoint.Y:0.##} ");
                foreach (var seg in fig.Segments)
                {
                    if (seg is LineSegment ls)
                        sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                            $"L {ls.Point.X:0.##} {ls.Point.Y:0.##} ");
                    else if (seg is PolyLineSegment pl)
                        foreach (var p in pl.Points)
                            sb.Append(System.Globalization.CultureInfo.InvariantCulture,
                                $"L {p.X:0.##} {p.Y:0.##} ");
                }
                if (fig.IsClosed) sb.Append("Z ");
            }
            // Trim removes the trailing space left after the last command.
            return sb.ToString().Trim();
        }
    }
}
