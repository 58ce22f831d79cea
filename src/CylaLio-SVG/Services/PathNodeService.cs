/*
 * Turns an SVG path's d attribute into a flat list of draggable points and writes node edits back
 * into that attribute, plus a pen-tool session that builds new paths point by point. Every edit
 * reparses the current d. ParseNodes, RebuildFromNodes, InsertLineAfterAnchorOrdinal and
 * RemoveNodeFromTokens each step through the tokens command by command with the same argument
 * counts per command, so node indices and token positions stay aligned. Insert and delete first
 * rebuild d with uppercase absolute M, L, H, V and C, so their token walkers need not handle
 * relative coordinates. Q, S, T and A produce no nodes.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using CylaLio.Svg.Models;

namespace CylaLio.Svg.Services;

public static class PathNodeService
{
    /// <summary>
    /// A single editable point: Role is "anchor" for on-path points and "control1" or "control2"
    /// for the two handles of a C segment.
    /// </summary>
    public sealed class Node
    {
        public string Role { get; set; } = "anchor";
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Count of command letters read so far, including this node's own command, so nodes of the
        /// first command get 1.
        /// </summary>
        public int CommandIndex { get; set; }
    }

    /// <summary>
    /// Walks the tokens keeping the current point (cx, cy) and the subpath start (sx, sy). Relative
    /// coordinates are added to the current point as it was before the segment, so after "M 10 10",
    /// "l 5 0" gives an anchor at (15, 10).
    /// </summary>
    public static IReadOnlyList<Node> ParseNodes(SvgElementModel path)
    {
        var result = new List<Node>();
        if (path.Type != "path") return result;
        var tokens = Tokenize(path.GetAttr("d", ""));
        var ci = 0;
        char? cmd = null;
        double cx = 0, cy = 0, sx = 0, sy = 0;
        for (var i = 0; i < tokens.Count;)
        {
            if (char.IsLetter(tokens[i][0]))
            {
                cmd = tokens[i][0];
                // 闭合后当前点回到子路径起点（后面紧跟相对 m 时也一样）
                if (cmd is 'Z' or 'z') { cx = sx; cy = sy; }
                i++;
                ci++;
                continue;
            }

            // Numbers before any command letter are skipped.
            if (cmd == null)
            {
                i++;
                continue;
            }

            var rel = char.IsLower(cmd.Value);
            var C = char.ToUpperInvariant(cmd.Value);
            if (C is 'M' or 'L')
            {
                // An incomplete trailing pair ends parsing instead of throwing.
                if (i + 1 >= tokens.Count) break;
                var x1 = Parse(tokens[i], cx, rel);
                var y1 = Parse(tokens[i + 1], cy, rel);
                result.Add(new Node { X = x1, Y = y1, Role = "anchor", CommandIndex = ci });
                cx = x1;
                cy = y1;
                if (C == 'M')
                {
                    sx = x1;
                    sy = y1;
                    // Extra pairs after a moveto are implicit linetos, so "M 0 0 10 10" yields
                    // anchors (0,0) and (10,10), and the second pair does not reset the subpath
                    // start.
                    cmd = rel ? 'l' : 'L';
                }

                i += 2;
            }
            else if (C == 'H')
            {
                var x = Parse(tokens[i], cx, rel);
                result.Add(new Node { X = x, Y = cy, Role = "anchor", CommandIndex = ci });
                cx = x;
                i++;
            }
            else if (C == 'V')
            {
                var y = Parse(tokens[i], cy, rel);
                result.Add(new Node { X = cx, Y = y, Role = "anchor", CommandIndex = ci });
                cy = y;
                i++;
            }
            else if (C == 'C')
            {
                if (i + 5 >= tokens.Count) break;
                var x1 = Parse(tokens[i], cx, rel);
                var y1 = Parse(tokens[i + 1], cy, rel);
                var x2 = Parse(tokens[i + 2], cx, rel);
                var y2 = Parse(tokens[i + 3], cy, rel);
                var x = Parse(tokens[i + 4], cx, rel);
                var y = Parse(tokens[i + 5], cy, rel);
                // All six C coordinates are relative to the segment's starting point, which is why
                // cx and cy are only updated after all of them are read.
                result.Add(new Node { X = x1, Y = y1, Role = "control1", CommandIndex = ci });
                result.Add(new Node { X = x2, Y = y2, Role = "control2", CommandIndex = ci });
                result.Add(new Node { X = x, Y = y, Role = "anchor", CommandIndex = ci });
                cx = x;
                cy = y;
                i += 6;
            }
            else if (C == 'Z')
            {
                result.Add(new Node { X = sx, Y = sy, Role = "anchor", CommandIndex = ci });
                cx = sx;
                cy = sy;
                cmd = null;
            }
            else
            {
                // Q / S / T / A 不出结点，但当前点要移到该段终点
                var n = C switch { 'Q' or 'S' => 4, 'T' => 2, 'A' => 7, _ => 1 };
                if (n > 1 && i + n - 1 < tokens.Count)
                {
                    cx = Parse(tokens[i + n - 2], cx, rel);
                    cy = Parse(tokens[i + n - 1], cy, rel);
                }

                i += n;
            }
        }

        return result;
    }

    public static void UpdateNode(SvgElementModel path, int nodeIndex, double x, double y)
    {
        // Parses the path, moves one node and rewrites the whole d, so every M/L/H/V/C coordinate
        // comes out absolute; an out-of-range index leaves the path untouched.
        var nodes = ParseNodes(path).ToList();
        if (nodeIndex < 0 || nodeIndex >= nodes.Count) return;
        nodes[nodeIndex].X = x;
        nodes[nodeIndex].Y = y;
        path.SetAttr("d", RebuildFromNodes(nodes, path.GetAttr("d", "")));
    }

    public static bool InsertAnchorNear(SvgElementModel path, Point pos)
    {
        var nodes = ParseNodes(path).ToList();
        // Pairs each anchor with its index in the full node list, so control points are left out
        // when measuring segments.
        var anchorIndices = nodes.Select((n, i) => (n, i)).Where(t => t.n.Role == "anchor").ToList();
        if (anchorIndices.Count < 2) return false;
        var best = (idx: -1, dist: double.MaxValue, x: 0.0, y: 0.0);
        // Treats each pair of consecutive anchors as a straight segment, even when a curve joins
        // them, and keeps the closest one.
        for (var a = 0; a < anchorIndices.Count - 1; a++)
        {
            var p1 = anchorIndices[a].n;
            var p2 = anchorIndices[a + 1].n;
            // With anchors (0,0) and (100,0) and a click at (50,5), the projection is (50,0) and
            // the distance is 5.
            var (dist, px, py) = DistToSegment(pos.X, pos.Y, p1.X, p1.Y, p2.X, p2.Y);
            if (dist < best.dist) best = (a, dist, px, py);
        }

        // A click more than 20 units from every segment inserts nothing.
        if (best.dist > 20) return false;
        var tokens = Tokenize(RebuildFromNodes(nodes, path.GetAttr("d", "")));
        var nodeIndex = anchorIndices[best.idx].i;
        // Converts the node index into a count of anchors before it, because the token walker
        // counts anchors and not control points.
        var anchorOrdinal = nodes.Take(nodeIndex).Count(n => n.Role == "anchor");
        InsertLineAfterAnchorOrdinal(tokens, anchorOrdinal, best.x, best.y);
        path.SetAttr("d", string.Join(" ", tokens).Trim());
        return true;
    }

    public static bool DeleteNode(SvgElementModel path, int nodeIndex)
    {
        var nodes = ParseNodes(path).ToList();
        if (nodeIndex < 0 || nodeIndex >= nodes.Count) return false;
        // Deletion is refused when the path has two or fewer anchors.
        if (nodes.Count(n => n.Role == "anchor") <= 2) return false;
        var tokens = Tokenize(RebuildFromNodes(nodes, path.GetAttr("d", "")));
        RemoveNodeFromTokens(tokens, nodeIndex, nodes);
        path.SetAttr("d", string.Join(" ", tokens).Trim());
        return true;
    }

    /// <summary>
    /// Returns the first node within the radius in list order, so where points overlap the earlier
    /// node wins; null means nothing was hit.
    /// </summary>
    public static int? HitTestNode(IReadOnlyList<Node> nodes, Point pos, double radius = 8)
    {
        for (var i = 0; i < nodes.Count; i++)
            if ((new Point(nodes[i].X, nodes[i].Y) - pos).Length <= radius)
                return i;
        return null;
    }

    /// <summary>
    /// Counts anchors in absolute tokens (one per M or L pair, per H or V number, per C sextet)
    /// until it reaches the requested ordinal, then inserts "L x y" right after that anchor's
    /// arguments; an ordinal past the end appends at the end.
    /// </summary>
    static void InsertLineAfterAnchorOrdinal(List<string> tokens, int anchorOrdinal, double x, double y)
    {
        int ord = 0;
        char? cmd = null;
        int i = 0, insertAt = -1;
        while (i < tokens.Count)
        {
            if (char.IsLetter(tokens[i][0]))
            {
                cmd = tokens[i][0];
                i++;
                continue;
            }

            if (cmd == null)
            {
                i++;
                continue;
            }

            var C = char.ToUpperInvariant(cmd.Value);
            if (C is 'M' or 'L' or 'H' or 'V')
            {
                if (C is 'M' or 'L')
                {
                    if (ord == anchorOrdinal)
                    {
                        insertAt = i + 2;
                        break;
                    }

                    ord++;
                    i += 2;
                }
                else if (C == 'H')
                {
                    if (ord == anchorOrdinal)
                    {
                        insertAt = i + 1;
                        break;
                    }

                    ord++;
                    i++;
                }
                else
                {
                    if (ord == anchorOrdinal)
                    {
                        insertAt = i + 1;
                        break;
                    }

                    ord++;
                    i++;
                }
            }
            else if (C == 'C')
            {
                if (ord == anchorOrdinal)
                {
                    insertAt = i + 6;
                    break;
                }

                ord++;
                i += 6;
            }
            else if (C == 'Z')
            {
                // Clearing cmd makes stray numbers after Z be skipped, as in ParseNodes.
                i++;
                cmd = null;
            }
            else
            {
                i++;
            }
        }

        if (insertAt < 0) insertAt = tokens.Count;
        // Splitting "H 30 60" after its first anchor gives "H 30 L x y H 60" once the letter below
        // is restored.
        tokens.Insert(insertAt, "L");
        tokens.Insert(insertAt + 1, F(x));
        tokens.Insert(insertAt + 2, F(y));
        // 被打断的 H / V / C 后面还有数字时，给它们补回原命令字母（M、L 之后的数字本来就按 L 读）
        if (insertAt + 3 < tokens.Count && !char.IsLetter(tokens[insertAt + 3][0]) && cmd is 'H' or 'V' or 'C')
            tokens.Insert(insertAt + 3, cmd.Value.ToString());
    }

    /// <summary>
    /// Locates node nodeIndex by counting nodes the same way ParseNodes does, three per C segment,
    /// and removes its tokens.
    /// </summary>
    static void RemoveNodeFromTokens(List<string> tokens, int nodeIndex, IReadOnlyList<Node> nodes)
    {
        var target = nodes[nodeIndex];
        int ordinal = 0, i = 0;
        char? cmd = null;
        while (i < tokens.Count)
        {
            if (char.IsLetter(tokens[i][0]))
            {
                cmd = tokens[i][0];
                i++;
                continue;
            }

            if (cmd == null)
            {
                i++;
                continue;
            }

            var C = char.ToUpperInvariant(cmd.Value);
            if (C is 'M' or 'L')
            {
                if (ordinal == nodeIndex)
                {
                    // Two removals at the same index drop x and then y.
                    tokens.RemoveAt(i);
                    tokens.RemoveAt(i);
                    // 删起点：下一段的终点成为新起点（去掉其 L，或 C 和它的两个控制点）
                    var next = i < tokens.Count ? char.ToUpperInvariant(tokens[i][0]) : ' ';
                    // If the next token is a number, it is an implicit lineto, and its pair simply
                    // becomes the new moveto coordinates without further change.
                    if (C == 'M' && next is 'L' or 'C') tokens.RemoveRange(i, next == 'C' ? 5 : 1);
                    DropEmptyCommand(tokens, i);
                    return;
                }

                ordinal++;
                i += 2;
            }
            else if (C is 'H' or 'V')
            {
                if (ordinal == nodeIndex)
                {
                    tokens.RemoveAt(i);
                    DropEmptyCommand(tokens, i);
                    return;
                }

                ordinal++;
                i++;
            }
            else if (C == 'C')
            {
                // 删 C 段的任一结点（两个控制点或终点）都去掉整段
                if (nodeIndex >= ordinal && nodeIndex <= ordinal + 2)
                {
                    for (var x = 0; x < 6; x++) tokens.RemoveAt(i);
                    DropEmptyCommand(tokens, i);
                    return;
                }

                // Each C segment accounts for three nodes in the count.
                ordinal += 3;
                i += 6;
            }
            else if (C == 'Z')
            {
                i++;
                cmd = null;
            }
            else
            {
                i++;
            }
        }
    }

    /// <summary>刚删掉的数字前是命令字母、后面再没有数字时，连字母一起删掉。</summary>
    static void DropEmptyCommand(List<string> tokens, int i)
    {
        // After deleting the only number of "H 30" in "L 10 10 H 30 Z", the tokens read "L 10 10 H
        // Z", and the bare H is removed as well.
        if (i > 0 && char.IsLetter(tokens[i - 1][0]) && (i == tokens.Count || char.IsLetter(tokens[i][0])))
            tokens.RemoveAt(i - 1);
    }

    /// <summary>
    /// Projects the point onto the segment with t clamped to [0,1], so beyond either end the
    /// nearest endpoint is used. A segment whose squared length is below 1e-9 is treated as a
    /// single point. Returns the distance and the projected point.
    /// </summary>
    static (double dist, double px, double py) DistToSegment(double px, double py, double x1, double y1, double x2, double y2)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var len2 = dx * dx + dy * dy;
        if (len2 < 1e-9) return (Math.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1)), x1, y1);
        var t = Math.Clamp(((px - x1) * dx + (py - y1) * dy) / len2, 0, 1);
        var cx = x1 + t * dx;
        var cy = y1 + t * dy;
        return (Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)), cx, cy);
    }

    /// <summary>
    /// Re-emits the original tokens while consuming nodes in the order ParseNodes produced them, so
    /// the node list must come from parsing this same d; once the nodes run out, a command's
    /// numbers are dropped.
    /// </summary>
    static string RebuildFromNodes(IReadOnlyList<Node> nodes, string originalD)
    {
        var tokens = Tokenize(originalD);
        var sb = new StringBuilder();
        int ni = 0;
        char? cmd = null;
        for (var ti = 0; ti < tokens.Count;)
        {
            if (char.IsLetter(tokens[ti][0]))
            {
                cmd = tokens[ti][0];
                // 结点坐标一律按绝对值写回，所以这几种命令写成大写字母
                var upper = char.ToUpperInvariant(cmd.Value);
                sb.Append(upper is 'M' or 'L' or 'H' or 'V' or 'C' ? upper : cmd.Value).Append(' ');
                ti++;
                continue;
            }

            if (cmd == null)
            {
                ti++;
                continue;
            }

            var C = char.ToUpperInvariant(cmd.Value);
            if (C is 'M' or 'L')
            {
                if (ni < nodes.Count)
                {
                    sb.Append(F(nodes[ni].X)).Append(' ').Append(F(nodes[ni].Y)).Append(' ');
                    ni++;
                }

                ti += 2;
            }
            else if (C == 'H')
            {
                if (ni < nodes.Count)
                {
                    sb.Append(F(nodes[ni].X)).Append(' ');
                    ni++;
                }

                ti++;
            }
            else if (C == 'V')
            {
                if (ni < nodes.Count)
                {
                    sb.Append(F(nodes[ni].Y)).Append(' ');
                    ni++;
                }

                ti++;
            }
            else if (C == 'C')
            {
                // A C segment is written only when all three of its nodes are still available.
                if (ni + 2 < nodes.Count)
                {
                    sb.Append(F(nodes[ni].X)).Append(' ').Append(F(nodes[ni].Y)).Append(' ');
                    sb.Append(F(nodes[ni + 1].X)).Append(' ').Append(F(nodes[ni + 1].Y)).Append(' ');
                    sb.Append(F(nodes[ni + 2].X)).Append(' ').Append(F(nodes[ni + 2].Y)).Append(' ');
                    ni += 3;
                }

                ti += 6;
            }
            else if (C == 'Z')
            {
                sb.Append('Z').Append(' ');
                ti++;
                cmd = null;
            }
            else
            {
                // Q / A 等不编辑的命令：数字原样保留
                sb.Append(tokens[ti]).Append(' ');
                ti++;
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Letters become single tokens, and numbers may carry a sign, a decimal part and a lower-case
    /// exponent, so "M10-5.5.5" splits into M, 10, -5.5 and .5. Null or blank input gives an empty
    /// list.
    /// </summary>
    static List<string> Tokenize(string? d)
        => string.IsNullOrWhiteSpace(d)
            ? []
            : Regex.Matches(d, @"[a-zA-Z]|-?\d*\.?\d+(?:e[-+]?\d+)?").Select(m => m.Value).ToList();

    /// <summary>
    /// Token "5" with base 10 gives 15 when relative and 5 otherwise; the invariant culture keeps
    /// the dot as the decimal separator.
    /// </summary>
    static double Parse(string tok, double relBase, bool relative)
        => double.Parse(tok, CultureInfo.InvariantCulture) + (relative ? relBase : 0);

    /// <summary>
    /// Uses at most two decimals and drops trailing zeros: 3.14159 gives "3.14" and 2.0 gives "2".
    /// </summary>
    static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>
/// Collects anchors as the pen tool places them and turns them into path data. A curve anchor
/// stores its incoming handle, and the handle leaving the previous anchor is written onto that
/// anchor when the curve is added.
/// </summary>
public sealed class PenToolSession
{
    public sealed class PenAnchor
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Outgoing handle toward the next anchor; only CurveTo sets it.
        /// </summary>
        public double? CxOut { get; set; }
        public double? CyOut { get; set; }
        public double? CxIn { get; set; }
        public double? CyIn { get; set; }
        public bool IsLine { get; set; } = true;
    }

    readonly List<PenAnchor> _anchors = new();

    public bool IsActive => _anchors.Count > 0;
    public IReadOnlyList<PenAnchor> Anchors => _anchors;
    /// <summary>
    /// Returns (0,0) when no anchor exists.
    /// </summary>
    public Point StartPoint => _anchors.Count > 0 ? new Point(_anchors[0].X, _anchors[0].Y) : default;

    public void Clear() => _anchors.Clear();

    public void BeginAt(Point p)
    {
        _anchors.Add(new PenAnchor { X = p.X, Y = p.Y });
    }

    public void LineTo(Point p)
    {
        _anchors.Add(new PenAnchor { X = p.X, Y = p.Y, IsLine = true });
    }

    /// <summary>
    /// With no anchors, the first call only starts the path at the anchor and ignores both handles.
    /// </summary>
    public void CurveTo(Point prevOut, Point anchor, Point inPt)
    {
        if (_anchors.Count == 0)
        {
            BeginAt(anchor);
            return;
        }

        var last = _anchors[^1];
        last.CxOut = prevOut.X;
        last.CyOut = prevOut.Y;
        _anchors.Add(new PenAnchor { X = anchor.X, Y = anchor.Y, IsLine = false, CxIn = inPt.X, CyIn = inPt.Y });
    }

    /// <summary>
    /// With fewer than three anchors it always returns false; otherwise it tests the distance to
    /// the first anchor.
    /// </summary>
    public bool IsNearStart(Point p, double threshold = 12)
    {
        if (_anchors.Count < 3) return false;
        var a = _anchors[0];
        return (p - new Point(a.X, a.Y)).Length <= threshold;
    }

    public string BuildPath(bool close)
    {
        if (_anchors.Count == 0) return "";
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"M {_anchors[0].X:0.##} {_anchors[0].Y:0.##} ");
        for (var i = 1; i < _anchors.Count; i++)
        {
            var cur = _anchors[i];
            var prev = _anchors[i - 1];
            // A segment becomes a cubic only when the new anchor is a curve and both handles
            // exist; otherwise it is written as a straight line.
            if (!cur.IsLine && prev.CxOut.HasValue && cur.CxIn.HasValue)
                sb.Append(CultureInfo.InvariantCulture, $"C {prev.CxOut:0.##} {prev.CyOut:0.##} {cur.CxIn:0.##} {cur.CyIn:0.##} {cur.X:0.##} {cur.Y:0.##} ");
            else
                sb.Append(CultureInfo.InvariantCulture, $"L {cur.X:0.##} {cur.Y:0.##} ");
        }

        if (close) sb.Append("Z ");
        return sb.ToString().Trim();
    }

    public SvgElementModel Finish(bool close)
    {
        // Closed paths get a fill and open ones "none"; stroke colour and width are fixed.
        var m = new SvgElementModel { Type = "path", DisplayName = "钢笔路径" };
        m.SetAttr("d", BuildPath(close));
        m.SetAttr("fill", close ? "#cce5ff" : "none");
        m.SetAttr("stroke", "#333333");
        m.SetDouble("stroke-width", 2);
        return m;
    }
}
