/*
 * Computes world-coordinate bounding boxes for SVG element models and provides helpers to walk,
 * search and move the element tree. GetBounds takes a per-type unrotated box and, when "_rot" is
 * set, rotates the box's four corners about its centre and boxes the result again. Group bounds
 * come from recursing through GetBounds on every child and then applying the group's own
 * "_transform". Paths use their parsed geometry plus the offset "_ox"/"_oy" and scale "_sx"/"_sy",
 * and MoveElement shifts that offset instead of rewriting "d".
 */
using System.Windows;
using System.Windows.Media;
using CylaLio.Svg.Models;

namespace CylaLio.Svg.Services
{
    /// <summary>计算单个元素的包围盒（世界坐标）。</summary>
    public static class ElementBounds
    {
        public static Rect GetBounds(SvgElementModel m)
        {
            var b = GetUnrotatedBounds(m);
            double rot = m.GetDouble("_rot", 0);
            // Rotations under 0.0001 degrees count as none, and an empty box is returned as is
            // because it has no corners to rotate.
            if (Math.Abs(rot) < 0.0001 || b.IsEmpty) return b;
            // 包围盒绕中心旋转后的新包围盒
            double cx = b.X + b.Width / 2, cy = b.Y + b.Height / 2;
            // "_rot" is in degrees. Example: a 10x20 box at (0,0) rotated by 90 has centre (5,10),
            // and its corners land between x -5..15 and y 5..15, giving Rect(-5,5,20,10).
            double rad = rot * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            // Starting at the extremes lets the first corner set all four limits.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var (ox, oy) in new[]{(b.Left,b.Top),(b.Right,b.Top),(b.Right,b.Bottom),(b.Left,b.Bottom)})
            {
                double nx = cx + (ox - cx) * cos - (oy - cy) * sin;
                double ny = cy + (ox - cx) * sin + (oy - cy) * cos;
                minX = Math.Min(minX, nx); minY = Math.Min(minY, ny);
                maxX = Math.Max(maxX, nx); maxY = Math.Max(maxY, ny);
            }
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>旋转前的本地包围盒（世界坐标）。</summary>
        public static Rect GetUnrotatedBounds(SvgElementModel m)
        {
            // Rect width and height default to 10, circle and ellipse span centre ± radius, and
            // any unlisted type gets a fixed 10x10 box at the origin.
            return m.Type switch
            {
                "rect" => new Rect(
                    m.GetDouble("x"), m.GetDouble("y"),
                    m.GetDouble("width", 10), m.GetDouble("height", 10)),
                "circle" => new Rect(
                    m.GetDouble("cx") - m.GetDouble("r"),
                    m.GetDouble("cy") - m.GetDouble("r"),
                    m.GetDouble("r") * 2, m.GetDouble("r") * 2),
                "ellipse" => new Rect(
                    m.GetDouble("cx") - m.GetDouble("rx"),
                    m.GetDouble("cy") - m.GetDouble("ry"),
                    m.GetDouble("rx") * 2, m.GetDouble("ry") * 2),
                "line" => UnionLine(m),
                "text" => TextBounds(m),
                "g" => UnionChildren(m),
                "polygon" or "polyline" => UnionPoints(m.GetAttr("points")),
                "path" => PathBounds(m),
                _ => new Rect(0, 0, 10, 10)
            };
        }


        /// <summary>path 本体 bounds + 编辑偏移/缩放。</summary>
        public static Rect PathBounds(SvgElementModel m)
        {
            Rect b;
            // A missing "d" parses as "M0,0". If parsing throws, the result is an 80x80 box placed
            // at the edit offset.
            try { b = Geometry.Parse(m.GetAttr("d", "M0,0")).Bounds; }
            catch { return new Rect(m.GetDouble("_ox", 0), m.GetDouble("_oy", 0), 80, 80); }
            // Empty geometry bounds are replaced with a 1x1 box at the origin so the result still
            // has a size.
            if (b.IsEmpty) b = new Rect(0, 0, 1, 1);
            double sx = m.GetDouble("_sx", 1), sy = m.GetDouble("_sy", 1);
            // The scale multiplies only the size, not the origin. Example: geometry (10,10,20,20)
            // with _sx=2 and _ox=5 gives (15,10,40,20).
            return new Rect(b.X + m.GetDouble("_ox", 0), b.Y + m.GetDouble("_oy", 0),
                            b.Width * sx, b.Height * sy);
        }

        private static Rect TextBounds(SvgElementModel m)
        {
            double fs = m.GetDouble("font-size", 16);
            // When attributes are missing, the placeholder text and SimSun are measured. inkOff is
            // subtracted from y below, so the box top sits that far above the y attribute.
            var (w, h, inkOff) = SvgRenderer.MeasureText(m.GetAttr("_text", "文字"), fs,
                m.GetAttr("font-family", "SimSun"), m.GetAttr("font-weight"));
            // 根据 text-anchor 把 bounds 算到真正的左上角.
            var anchor = m.GetAttr("text-anchor", "").Trim().ToLowerInvariant();
            // The anchor is compared after trimming and lower-casing. Example: width 60 with
            // anchor "middle" at x=100 puts the left edge at 70.
            double ox = anchor switch
            {
                "middle" => w / 2,
                "end" => w,              // right-aligned: aligned AT x, extends LEFT by full width
                _ => 0
            };
            // Width and height are clamped to at least 1 so empty text still has a hit area.
            return new Rect(m.GetDouble("x") - ox, m.GetDouble("y") - inkOff, Math.Max(1, w), Math.Max(1, h));
        }

        private static Rect UnionLine(SvgElementModel m)
        {
            double x1 = m.GetDouble("x1"), y1 = m.GetDouble("y1");
            double x2 = m.GetDouble("x2"), y2 = m.GetDouble("y2");
            // Four units of padding on each side keep horizontal or vertical lines from being
            // zero-thin. Example: (0,0)-(10,0) gives Rect(-4,-4,18,8).
            return new Rect(Math.Min(x1, x2) - 4, Math.Min(y1, y2) - 4,
                            Math.Abs(x2 - x1) + 8, Math.Abs(y2 - y1) + 8);
        }

        private static Rect UnionChildren(SvgElementModel g)
        {
            // An empty group yields a zero-size box at the origin.
            if (g.Children.Count == 0) return new Rect(0, 0, 0, 0);
            // Each child's box already includes its own rotation, and nested groups recurse here.
            // Rect is a struct, so Union updates the local r in place.
            var r = GetBounds(g.Children[0]);
            for (int i = 1; i < g.Children.Count; i++)
                r.Union(GetBounds(g.Children[i]));
            // 应用组自身的 transform 属性
            string gt = g.GetAttr("_transform", "");
            if (!string.IsNullOrWhiteSpace(gt) && !r.IsEmpty)
            {
                // Rect.Transform returns the axis-aligned box around the transformed rectangle.
                // Identity matrices are skipped.
                var m = SvgTransform.Parse(gt);
                if (!m.IsIdentity) r = Rect.Transform(r, m);
            }
            return r;
        }

        private static Rect UnionPoints(string points)
        {
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            // Points must be space-separated "x,y" pairs in invariant culture. A token without
            // exactly one comma or with a non-number is skipped.
            foreach (var tok in points.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var xy = tok.Split(',');
                if (xy.Length == 2 &&
                    double.TryParse(xy[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
                    double.TryParse(xy[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
                {
                    minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                }
            }
            // If no pair parsed, a 10x10 box at the origin stands in.
            if (minX == double.MaxValue) return new Rect(0, 0, 10, 10);
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>展开所有顶层元素（含子元素），返回平面列表。</summary>
        public static IEnumerable<SvgElementModel> Flatten(SvgDocumentModel doc)
        {
            // Only one level deep: top-level elements and the direct children of top-level groups.
            // Use FlattenAll for deeper nesting.
            foreach (var el in doc.Elements)
            {
                yield return el;
                if (el.Type == "g")
                    foreach (var c in el.Children)
                        yield return c;
            }
        }

        /// <summary>祖先链 transform 累积矩阵（从根到父，不含自身）。</summary>
        public static Matrix GetAncestorTransform(SvgDocumentModel doc, string id)
        {
            // An id that is not found gives the identity matrix.
            return TryAncestorTransform(doc.Elements, Matrix.Identity, id, out var r) ? r : Matrix.Identity;
        }

        private static bool TryAncestorTransform(IEnumerable<SvgElementModel> els, Matrix parent, string id, out Matrix result)
        {
            foreach (var el in els)
            {
                // The matching element's own transform is not included; only the accumulated
                // parent chain is returned.
                if (el.Id == id) { result = parent; return true; }
                if (el.Children.Count > 0)
                {
                    // This runs for any element with children, not only "g". Appending the parent
                    // applies the child-level transform first and the outer ones after, mapping
                    // local coordinates up to the root.
                    var gt = SvgTransform.Parse(el.GetAttr("_transform", ""));
                    gt.Append(parent);
                    if (TryAncestorTransform(el.Children, gt, id, out result)) return true;
                }
            }
            result = Matrix.Identity;
            return false;
        }

        /// <summary>按 ID 查找元素（递归搜索子元素）。</summary>
        public static SvgElementModel? FindById(SvgDocumentModel doc, string id)
        {
            return FindInList(doc.Elements, id);
        }

        private static SvgElementModel? FindInList(IEnumerable<SvgElementModel> list, string id)
        {
            foreach (var el in list)
            {
                // Depth-first pre-order search; the first element with a matching id wins.
                if (el.Id == id) return el;
                if (el.Children.Count > 0)
                {
                    var found = FindInList(el.Children, id);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>递归展开所有元素（包括深层嵌套的子元素）。</summary>
        public static IEnumerable<SvgElementModel> FlattenAll(SvgDocumentModel doc)
        {
            foreach (var el in doc.Elements)
            {
                yield return el;
                // Pre-order at every depth: each parent comes before its descendants.
                foreach (var c in FlattenChildren(el))
                    yield return c;
            }
        }

        private static IEnumerable<SvgElementModel> FlattenChildren(SvgElementModel el)
        {
            foreach (var c in el.Children)
            {
                yield return c;
                foreach (var sub in FlattenChildren(c))
                    yield return sub;
            }
        }

        /// <summary>按δ偏移元素位置。</summary>
        public static void MoveElement(SvgElementModel m, double dx, double dy)
        {
            // Unlisted types are left unchanged. Groups move each descendant rather than their own
            // transform, and paths only shift "_ox"/"_oy".
            switch (m.Type)
            {
                case "rect": m.SetDouble("x", m.GetDouble("x") + dx); m.SetDouble("y", m.GetDouble("y") + dy); break;
                case "circle": m.SetDouble("cx", m.GetDouble("cx") + dx); m.SetDouble("cy", m.GetDouble("cy") + dy); break;
                case "ellipse": m.SetDouble("cx", m.GetDouble("cx") + dx); m.SetDouble("cy", m.GetDouble("cy") + dy); break;
                case "line":
                    m.SetDouble("x1", m.GetDouble("x1") + dx); m.SetDouble("y1", m.GetDouble("y1") + dy);
                    m.SetDouble("x2", m.GetDouble("x2") + dx); m.SetDouble("y2", m.GetDouble("y2") + dy);
                    break;
                case "text": m.SetDouble("x", m.GetDouble("x") + dx); m.SetDouble("y", m.GetDouble("y") + dy); break;
                case "polygon" or "polyline": TranslatePoints(m, dx, dy); break;
                case "path": m.SetDouble("_ox", m.GetDouble("_ox") + dx); m.SetDouble("_oy", m.GetDouble("_oy") + dy); break;
                case "g":
                    foreach (var c in m.Children) MoveElement(c, dx, dy);
                    break;
            }
        }

        private static void TranslatePoints(SvgElementModel m, double dx, double dy)
        {
            var pts = m.GetAttr("points", "");
            // A blank points list is left untouched.
            if (string.IsNullOrWhiteSpace(pts)) return;
            var list = new List<string>();
            foreach (var tok in pts.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var xy = tok.Split(',');
                if (xy.Length == 2 &&
                    double.TryParse(xy[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
                    double.TryParse(xy[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
                {
                    // Shifted pairs are written back in invariant culture. Unparsable tokens are
                    // kept verbatim, and tokens are rejoined with single spaces.
                    list.Add((x + dx).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                             (y + dy).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else list.Add(tok);
            }
            m.SetAttr("points", string.Join(" ", list));
        }
    }
}
