/*
 * Resizes an element during a handle drag by rebuilding its geometry from a snapshot taken when
 * the drag began, plus the total pointer offset dx, dy. Because results come from the snapshot,
 * repeated calls while dragging do not compound. ApplyHandle dispatches on the element type:
 * box-like shapes edit their attributes directly, point lists are rescaled against the snapshot's
 * bounds from ElementBounds, paths only gain scale and offset values, and groups recurse into
 * their children by index. Handle names follow resize-<compass>, plus endpoint-start and
 * endpoint-end for lines.
 */
using System;
using System.Globalization;
using CylaLio.Svg.Models;

namespace CylaLio.Svg.Services;

/// <summary>
/// 元素等比例缩放 — 以元素自身属性为基准
/// </summary>
public static class ElementResize
{
    /// <summary>
    /// 以元素自身属性进行等比例缩放
    /// </summary>
    /// <param name="m">目标元素</param>
    /// <param name="handle">控制柄名（如 "resize-se"）</param>
    /// <param name="snapshot">拖拽开始时的元素副本</param>
    /// <param name="dx">X 方向位移</param>
    /// <param name="dy">Y 方向位移</param>
    /// <param name="uniform">是否等比例（角控制柄）</param>
    public static void ApplyHandle(SvgElementModel m, string handle, SvgElementModel snapshot, double dx, double dy, bool uniform = false)
    {
        // Types not listed are left unchanged. IsResizable lists the same nine types, so callers
        // can check before dragging.
        switch (m.Type)
        {
            case "rect":
                ResizeRect(m, snapshot, handle, dx, dy, uniform);
                break;
            case "circle":
                ResizeCircle(m, snapshot, handle, dx, dy);
                break;
            case "ellipse":
                ResizeEllipse(m, snapshot, handle, dx, dy, uniform);
                break;
            case "line":
                ResizeLineEndpoint(m, handle, dx, dy, snapshot);
                break;
            case "text":
                ResizeText(m, snapshot, handle, dx, dy);
                break;
            case "polygon":
            case "polyline":
                ScalePoints(m, snapshot, handle, dx, dy);
                break;
            case "path":
                ScalePath(m, snapshot, handle, dx, dy);
                break;
            case "g":
                ResizeGroupChildren(m, snapshot, handle, dx, dy, uniform);
                break;
        }
    }

    // ---- 矩形 ----
    static void ResizeRect(SvgElementModel m, SvgElementModel snap, string handle,
        double dx, double dy, bool uniform)
    {
        // A missing width or height reads as 10, and every size written below is clamped to at
        // least 4.
        double sx = snap.GetDouble("x", 0), sy = snap.GetDouble("y", 0);
        double sw = snap.GetDouble("width", 10), sh = snap.GetDouble("height", 10);

        // East and south handles only grow width or height. West and north handles move x or y by
        // the offset and shrink the size by the same amount, so the opposite edge stays put.
        // Unlisted handles change nothing.
        switch (handle)
        {
            case "resize-se":
                m.SetDouble("width", Math.Max(4, sw + dx));
                // Uniform keeps the aspect ratio by deriving the height change from dx. With sw
                // 100, sh 60 and dx 20, the width becomes 120 and the height 60 + 20·60/100 = 72.
                // Only resize-se honors uniform here.
                m.SetDouble("height", Math.Max(4, sh + (uniform ? dx * sh / sw : dy)));
                break;
            case "resize-e":
                m.SetDouble("width", Math.Max(4, sw + dx));
                break;
            case "resize-s":
                m.SetDouble("height", Math.Max(4, sh + dy));
                break;
            case "resize-sw":
                m.SetDouble("x", sx + dx);
                m.SetDouble("width", Math.Max(4, sw - dx));
                m.SetDouble("height", Math.Max(4, sh + dy));
                break;
            case "resize-w":
                m.SetDouble("x", sx + dx);
                m.SetDouble("width", Math.Max(4, sw - dx));
                break;
            case "resize-n":
                m.SetDouble("y", sy + dy);
                m.SetDouble("height", Math.Max(4, sh - dy));
                break;
            case "resize-ne":
                m.SetDouble("y", sy + dy);
                m.SetDouble("width", Math.Max(4, sw + dx));
                m.SetDouble("height", Math.Max(4, sh - dy));
                break;
            case "resize-nw":
                m.SetDouble("x", sx + dx);
                m.SetDouble("y", sy + dy);
                m.SetDouble("width", Math.Max(4, sw - dx));
                m.SetDouble("height", Math.Max(4, sh - dy));
                break;
        }
    }

    // ---- 圆 ----
    static void ResizeCircle(SvgElementModel m, SvgElementModel snap, string handle, double dx, double dy)
    {
        // The center is restored from the snapshot, so the circle grows symmetrically about it.
        // delta is the change in diameter, hence r + delta/2.
        double cx = snap.GetDouble("cx", 0), cy = snap.GetDouble("cy", 0);
        double r = snap.GetDouble("r", 10);
        // Each arm picks the offset that points outward: east grows with +dx, west with -dx. For
        // nw, -Math.Min(dx, dy) takes whichever axis moved outward further. The discard arm, which
        // covers resize-ne and any other name, takes Math.Max(dx, -dy). Example: r 40 with
        // resize-e and dx 20 gives r 50.
        double delta = handle switch
        {
            "resize-e" or "resize-se" => dx,
            "resize-w" or "resize-sw" => -dx,
            "resize-s" => dy,
            "resize-n" => -dy,
            "resize-nw" => -Math.Min(dx, dy),
            _ => Math.Max(dx, -dy)
        };
        m.SetDouble("cx", cx); m.SetDouble("cy", cy);
        m.SetDouble("r", Math.Max(2, r + delta / 2.0));
    }

    // ---- 椭圆 ----
    static void ResizeEllipse(SvgElementModel m, SvgElementModel snap, string handle,
        double dx, double dy, bool uniform)
    {
        double cx = snap.GetDouble("cx", 0), cy = snap.GetDouble("cy", 0);
        double rx = snap.GetDouble("rx", 10), ry = snap.GetDouble("ry", 10);

        // e and s keep the center and change the radius by half the offset, so the width changes
        // by dx. w and n also shift the center by half the offset, which leaves the opposite edge
        // fixed. Example: rx 50 and cx 50 with w and dx 10 give rx 45 and cx 55, so the left edge
        // moves to 10 while the right edge stays at 100.
        switch (handle)
        {
            case "resize-e":
                m.SetDouble("rx", Math.Max(2, rx + dx / 2));
                break;
            case "resize-w":
                m.SetDouble("rx", Math.Max(2, rx - dx / 2));
                m.SetDouble("cx", cx + dx / 2);
                break;
            case "resize-s":
                m.SetDouble("ry", Math.Max(2, ry + dy / 2));
                break;
            case "resize-n":
                m.SetDouble("ry", Math.Max(2, ry - dy / 2));
                m.SetDouble("cy", cy + dy / 2);
                break;
            case "resize-se":
                m.SetDouble("rx", Math.Max(2, rx + dx / 2));
                // With uniform, the ry change is scaled from dx to keep rx:ry. rx 50 and ry 30
                // with dx 20 give rx 60 and ry 30 + (20·30/50)/2 = 36.
                m.SetDouble("ry", Math.Max(2, ry + (uniform ? dx * ry / rx : dy) / 2));
                break;
            default:
                // 角控制柄：拖向外侧变大，对边不动（与 w / n 相同）
                bool west = handle.EndsWith('w'), north = handle.StartsWith("resize-n");
                m.SetDouble("rx", Math.Max(2, rx + (west ? -dx : dx) / 2));
                m.SetDouble("ry", Math.Max(2, ry + (north ? -dy : dy) / 2));
                if (west) m.SetDouble("cx", cx + dx / 2);
                if (north) m.SetDouble("cy", cy + dy / 2);
                break;
        }
    }

    // ---- 线段 ----
    static void ResizeLineEndpoint(SvgElementModel m, string handle, double dx, double dy,
        SvgElementModel snap)
    {
        // All four endpoints are first restored from the snapshot, so only the dragged end moves
        // and the other end keeps its original place.
        m.SetDouble("x1", snap.GetDouble("x1", 0));
        m.SetDouble("y1", snap.GetDouble("y1", 0));
        m.SetDouble("x2", snap.GetDouble("x2", 0));
        m.SetDouble("y2", snap.GetDouble("y2", 0));

        // StartsWith lets a handle name carry a suffix after endpoint-start or endpoint-end. Box
        // handles map onto the endpoints: se and e drag (x2, y2), while nw and w drag (x1, y1). n,
        // s, ne and sw leave the line at its snapshot.
        if (handle.StartsWith("endpoint-start"))
        {
            m.SetDouble("x1", snap.GetDouble("x1", 0) + dx);
            m.SetDouble("y1", snap.GetDouble("y1", 0) + dy);
        }
        else if (handle.StartsWith("endpoint-end"))
        {
            m.SetDouble("x2", snap.GetDouble("x2", 0) + dx);
            m.SetDouble("y2", snap.GetDouble("y2", 0) + dy);
        }
        else if (handle == "resize-se" || handle == "resize-e")
        {
            m.SetDouble("x2", snap.GetDouble("x2", 0) + dx);
            m.SetDouble("y2", snap.GetDouble("y2", 0) + dy);
        }
        else if (handle == "resize-nw" || handle == "resize-w")
        {
            m.SetDouble("x1", snap.GetDouble("x1", 0) + dx);
            m.SetDouble("y1", snap.GetDouble("y1", 0) + dy);
        }
    }

    // ---- 文字 ----
    static void ResizeText(SvgElementModel m, SvgElementModel snap, string handle,
        double dx, double dy)
    {
        // Text is resized through its font size rather than a box, at 0.15 per unit of the larger
        // offset. Font 16 with dx 40 and dy 10 becomes 22, and the size never drops below 1.
        double fs = snap.GetDouble("font-size", 16);
        if (handle == "resize-se" || handle == "resize-e" || handle == "resize-s")
        {
            m.SetDouble("font-size", Math.Max(1, fs + Math.Max(dx, dy) * 0.15));
        }
        else
        {
            // Every other handle moves the text by the offset instead of resizing it.
            m.SetDouble("x", snap.GetDouble("x", 0) + dx);
            m.SetDouble("y", snap.GetDouble("y", 0) + dy);
        }
    }

    // ---- points (polygon/polyline) ----
    static void ScalePoints(SvgElementModel m, SvgElementModel snap, string handle,
        double dx, double dy)
    {
        // An empty or blank points list leaves the element as it is.
        string pts = snap.GetAttr("points", "");
        if (string.IsNullOrWhiteSpace(pts)) return;

        // Scaling works against the snapshot's bounding box, not the current element, so each call
        // maps the original points.
        var bounds = ElementBounds.GetBounds(snap);
        bool west = handle.EndsWith('w'), north = handle.StartsWith("resize-n");

        // WPF's Rect constructor rejects negative sizes, so each width and height is clamped to at
        // least 4 before construction.
        var newBounds = handle switch
        {
            "resize-se" => new System.Windows.Rect(bounds.X, bounds.Y,
                Math.Max(4, bounds.Width + dx), Math.Max(4, bounds.Height + dy)),
            "resize-e" => new System.Windows.Rect(bounds.X, bounds.Y,
                Math.Max(4, bounds.Width + dx), bounds.Height),
            "resize-s" => new System.Windows.Rect(bounds.X, bounds.Y,
                bounds.Width, Math.Max(4, bounds.Height + dy)),
            // 被拖的边跟随指针，对边不动（与 ScalePath 相同）
            _ => new System.Windows.Rect(west ? bounds.X + dx : bounds.X, north ? bounds.Y + dy : bounds.Y,
                Math.Max(4, bounds.Width + (west ? -dx : handle == "resize-ne" ? dx : 0)),
                Math.Max(4, bounds.Height + (north ? -dy : handle == "resize-sw" ? dy : 0)))
        };

        // A box thinner than 0.01 on either axis, such as a perfectly horizontal polyline, would
        // mean dividing by almost zero, so such shapes are left unscaled.
        if (bounds.Width < 0.01 || bounds.Height < 0.01) return;
        double scaleX = newBounds.Width / bounds.Width;
        double scaleY = newBounds.Height / bounds.Height;

        var scaled = new List<string>();
        foreach (var p in pts.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var coords = p.Split(',');
            // Tokens that are not exactly two invariant-culture numbers are left out of the
            // rewritten list.
            if (coords.Length == 2 &&
                double.TryParse(coords[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var px) &&
                double.TryParse(coords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var py))
            {
                // Each point keeps its relative position in the box. With bounds X 0 and width
                // 120, resize-e with dx 60 gives scaleX 1.5, so a point at x 80 moves to 120.
                double nx = newBounds.X + (px - bounds.X) * scaleX;
                double ny = newBounds.Y + (py - bounds.Y) * scaleY;
                scaled.Add(nx.ToString(CultureInfo.InvariantCulture) + "," + ny.ToString(CultureInfo.InvariantCulture));
            }
        }
        m.SetAttr("points", string.Join(" ", scaled));
    }

    // ---- path ----
    static void ScalePath(SvgElementModel m, SvgElementModel snap, string handle,
        double dx, double dy)
    {
        System.Windows.Rect bounds;
        try
        {
            // WPF's path mini-language parser supplies the geometric bounds of d. A missing d
            // parses as M0,0 with zero-size bounds, which the size check below skips, and a parse
            // failure abandons the resize.
            var geo = System.Windows.Media.Geometry.Parse(snap.GetAttr("d", "M0,0"));
            bounds = geo.Bounds;
        }
        catch { return; }
        if (bounds.Width < 0.01 || bounds.Height < 0.01) return;

        // The target box starts as the snapshot's element bounds, and each handle moves its
        // dragged edges the same way as in ResizeRect.
        var elemBounds = ElementBounds.GetBounds(snap);
        double tx = elemBounds.X, ty = elemBounds.Y, tw = elemBounds.Width, th = elemBounds.Height;

        switch (handle)
        {
            case "resize-se":
                tw = elemBounds.Width + dx; th = elemBounds.Height + dy;
                break;
            case "resize-e":
                tw = elemBounds.Width + dx;
                break;
            case "resize-s":
                th = elemBounds.Height + dy;
                break;
            case "resize-sw":
                tx = elemBounds.X + dx; tw = elemBounds.Width - dx; th = elemBounds.Height + dy;
                break;
            case "resize-w":
                tx = elemBounds.X + dx; tw = elemBounds.Width - dx;
                break;
            case "resize-n":
                ty = elemBounds.Y + dy; th = elemBounds.Height - dy;
                break;
            case "resize-ne":
                ty = elemBounds.Y + dy; tw = elemBounds.Width + dx; th = elemBounds.Height - dy;
                break;
            case "resize-nw":
                tx = elemBounds.X + dx; ty = elemBounds.Y + dy; tw = elemBounds.Width - dx; th = elemBounds.Height - dy;
                break;
            // Unknown handles return before any scale or offset is written.
            default: return;
        }

        tw = Math.Max(4, tw); th = Math.Max(4, th);
        // The d string is never rewritten here. Instead, _sx and _sy hold the ratio of the target
        // size to the geometry size, and _ox and _oy hold the shift from the geometry's top-left
        // to the target's. Example: geometry width 80 and target width 120 give _sx 1.5.
        m.SetDouble("_sx", tw / bounds.Width);
        m.SetDouble("_sy", th / bounds.Height);
        m.SetDouble("_ox", tx - bounds.X);
        m.SetDouble("_oy", ty - bounds.Y);
    }

    // ---- g 分组：逐子元素缩放 ----
    static void ResizeGroupChildren(SvgElementModel m, SvgElementModel snap,
        string handle, double dx, double dy, bool uniform)
    {
        // Children are paired by index up to the shorter list. Each child gets the same handle and
        // offsets, applied against its own snapshot, and nested groups are handled by recursing
        // through ApplyHandle. Children therefore resize about their own geometry rather than the
        // group box: resize-e with dx 20 widens every rect child by 20.
        for (int i = 0; i < m.Children.Count && i < snap.Children.Count; i++)
            ApplyHandle(m.Children[i], handle, snap.Children[i], dx, dy, uniform);
    }

    /// <summary>判断元素是否支持自身等比例缩放</summary>
    public static bool IsResizable(string type)
    {
        // Matches the nine types that ApplyHandle dispatches on.
        return type is "rect" or "line" or "text" or "path" or "circle" or "ellipse" or "polygon" or "polyline" or "g";
    }
}
