/*
 * Builds ready-to-insert SVG element models for the drawing toolbar. Create maps a tool kind
 * string and a drop point to one of the private builders, and ToolbarItems lists the kind, label
 * and icon for each toolbar entry. Each builder creates an SvgElementModel, fills in its geometry
 * through SetDouble or SetAttr, and applies a default fill, stroke and stroke width. Composite
 * shapes are "g" models whose Children come from reusing the simpler builders. Circles and
 * ellipses offset their centers by the radius so that (x, y) is the top-left of their bounding
 * box.
 */
using System.Collections.Generic;
using CylaLio.Svg.Models;
using static System.FormattableString;

namespace CylaLio.Svg.Services;

public static class ElementFactory
{
    /// <summary>
    /// Maps a toolbar kind to its builder, with (x, y) as the drop point. The match is exact and
    /// case-sensitive, and some kinds share a builder with different sizes, such as rect, square
    /// and roundRect.
    /// </summary>
    public static SvgElementModel Create(string kind, double x, double y)
    {
        // Any string without an arm, null included, falls to the discard arm and yields an 80×50
        // rectangle.
        return kind switch
        {
            "rect" => Rect(x, y, 100, 60),
            "roundRect" => Rect(x, y, 100, 60, 8),
            "ellipse" => Ellipse(x, y, 50, 30),
            "circle" => Circle(x, y, 40),
            "square" => Rect(x, y, 80, 80),
            "hline" => Line(x, y, x + 120, y),
            "vline" => Line(x, y, x, y + 120),
            "dline" => Line(x, y, x + 100, y + 60),
            "arrow" => Arrow(x, y, x + 120, y, false),
            "doubleArrow" => Arrow(x, y, x + 120, y, true),
            "doubleLine" => DoubleLine(x, y, 120),
            "polyline" => Polyline(x, y),
            "arc" => Arc(x, y),
            "triangle" => Polygon(x, y, 3, 40),
            "hexagon" => Polygon(x, y, 6, 40),
            "star" => Star(x, y),
            "cross" => Cross(x, y),
            "diamond" => Diamond(x, y),
            "path" => PathS(x, y),
            "bezier" => Bezier(x, y),
            "text" => Text(x, y, "文字"),
            "multilineText" => MultilineText(x, y),
            "labelBox" => LabelBox(x, y),
            "groupBox" => GroupBox(x, y),
            "connector" => Circle(x, y, 6),
            "centerLine" => CenterLine(x, y),
            "lens" => Lens(x, y),
            "opticalAxis" => OpticalAxis(x, y),
            "focusMark" => FocusMark(x, y),
            "dimensionLine" => DimensionLine(x, y),
            "angleMark" => AngleMark(x, y),
            _ => Rect(x, y, 80, 50)
        };
    }

    /// <summary>
    /// Radius 0 means a plain rectangle. rx and ry are written only when r is positive, and the
    /// display name switches on the same test. x and y are the top-left corner, as in an SVG rect.
    /// </summary>
    static SvgElementModel Rect(double x, double y, double w, double h, double r = 0)
    {
        var m = new SvgElementModel { Type = "rect", DisplayName = r > 0 ? "圆角矩形" : "矩形" };
        m.SetDouble("x", x); m.SetDouble("y", y); m.SetDouble("width", w); m.SetDouble("height", h);
        if (r > 0) { m.SetDouble("rx", r); m.SetDouble("ry", r); }
        m.SetAttr("fill", "#cce5ff"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 1);
        return m;
    }

    /// <summary>
    /// The caller's (x, y) is the top-left of the bounding box, so the center is shifted by the
    /// radii. Create's ellipse at (0, 0) gets cx 50 and cy 30 and spans 0..100 by 0..60.
    /// </summary>
    static SvgElementModel Ellipse(double x, double y, double rx, double ry)
    {
        var m = new SvgElementModel { Type = "ellipse", DisplayName = "椭圆" };
        m.SetDouble("cx", x + rx); m.SetDouble("cy", y + ry); m.SetDouble("rx", rx); m.SetDouble("ry", ry);
        m.SetAttr("fill", "#cce5ff"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 1);
        return m;
    }

    /// <summary>
    /// Uses the same top-left convention as Ellipse: Circle(0, 0, 40) yields cx 40, cy 40 and r 40,
    /// filling 0..80 on both axes. Create's connector reuses it with r 6 for a 12-unit dot.
    /// </summary>
    static SvgElementModel Circle(double x, double y, double r)
    {
        var m = new SvgElementModel { Type = "circle", DisplayName = "圆" };
        m.SetDouble("cx", x + r); m.SetDouble("cy", y + r); m.SetDouble("r", r);
        m.SetAttr("fill", "#cce5ff"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 1);
        return m;
    }

    /// <summary>
    /// Lines get no fill and a stroke width of 2. The optional dash string goes unchanged into
    /// stroke-dasharray and is left out entirely when null, so solid lines carry no dash attribute.
    /// </summary>
    static SvgElementModel Line(double x1, double y1, double x2, double y2, string? dash = null)
    {
        var m = new SvgElementModel { Type = "line", DisplayName = "直线" };
        m.SetDouble("x1", x1); m.SetDouble("y1", y1); m.SetDouble("x2", x2); m.SetDouble("y2", y2);
        m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 2);
        if (dash != null) m.SetAttr("stroke-dasharray", dash);
        return m;
    }

    /// <summary>
    /// Builds on Line and adds SVG marker references. The heads render only if the output defines
    /// markers with the ids arrow-end and arrow-start. marker-end draws at (x2, y2) and
    /// marker-start at (x1, y1).
    /// </summary>
    static SvgElementModel Arrow(double x1, double y1, double x2, double y2, bool both)
    {
        var m = Line(x1, y1, x2, y2);
        m.DisplayName = both ? "双箭头" : "箭头";
        m.SetAttr("marker-end", "url(#arrow-end)");
        if (both) m.SetAttr("marker-start", "url(#arrow-start)");
        return m;
    }

    static SvgElementModel DoubleLine(double x, double y, double len)
    {
        var g = new SvgElementModel { Type = "g", DisplayName = "双线" };
        var a = Line(x, y, x + len, y); a.DisplayName = "双线-上";
        var b = Line(x, y + 6, x + len, y + 6); b.DisplayName = "双线-下";
        g.Children.Add(a); g.Children.Add(b);
        return g;
    }

    /// <summary>
    /// A fixed four-vertex zigzag, 120 wide and 30 tall, with fill none so the open shape is not
    /// filled. Invariant formatting keeps the decimal point a period in every culture, since commas
    /// already separate x from y in the points list.
    /// </summary>
    static SvgElementModel Polyline(double x, double y)
    {
        var m = new SvgElementModel { Type = "polyline", DisplayName = "折线" };
        m.SetAttr("points", Invariant($"{x},{y} {x + 40},{y + 30} {x + 80},{y} {x + 120},{y + 20}"));
        m.SetAttr("fill", "none"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 2);
        return m;
    }

    /// <summary>
    /// A quarter circle of radius 40 from (x, y+40) to (x+40, y). Large-arc flag 0 and sweep flag 1
    /// select the short arc centered at (x+40, y+40), which bulges toward the upper left.
    /// </summary>
    static SvgElementModel Arc(double x, double y)
    {
        var m = new SvgElementModel { Type = "path", DisplayName = "弧线" };
        m.SetAttr("d", Invariant($"M {x} {y + 40} A 40 40 0 0 1 {x + 40} {y}"));
        m.SetAttr("fill", "none"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 2);
        return m;
    }

    /// <summary>
    /// A regular polygon inscribed in a circle of radius r whose bounding square starts at (x, y).
    /// </summary>
    static SvgElementModel Polygon(double x, double y, int sides, double r)
    {
        var pts = new List<string>();
        double cx = x + r, cy = y + r;
        for (int i = 0; i < sides; i++)
        {
            // Subtracting π/2 makes the first vertex point straight up. For a triangle with r 40
            // at (0, 0), the vertices are 40,0, then 74.64,60 and 5.36,60.
            double ang = 2 * Math.PI * i / sides - Math.PI / 2;
            double px = cx + r * Math.Cos(ang), py = cy + r * Math.Sin(ang);
            // The 0.## format rounds to at most two decimals and drops trailing zeros.
            pts.Add(Invariant($"{px:0.##},{py:0.##}"));
        }
        var m = new SvgElementModel { Type = "polygon", DisplayName = sides == 3 ? "三角形" : "多边形" };
        m.SetAttr("points", string.Join(" ", pts));
        m.SetAttr("fill", "#cce5ff"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 1);
        return m;
    }

    /// <summary>
    /// A five-pointed star from 10 vertices 36° apart, alternating an outer radius of 40 (even i)
    /// and an inner radius of 18 (odd i). It starts at the top and fits the 80×80 square from (x,
    /// y).
    /// </summary>
    static SvgElementModel Star(double x, double y)
    {
        double cx = x + 40, cy = y + 40, r1 = 40, r2 = 18;
        var pts = new List<string>();
        for (int i = 0; i < 10; i++)
        {
            double r = i % 2 == 0 ? r1 : r2;
            double ang = 2 * Math.PI * i / 10.0 - Math.PI / 2;
            pts.Add(Invariant($"{cx + r * Math.Cos(ang):0.##},{cy + r * Math.Sin(ang):0.##}"));
        }
        var m = new SvgElementModel { Type = "polygon", DisplayName = "星形" };
        m.SetAttr("points", string.Join(" ", pts));
        m.SetAttr("fill", "#ffe5a0"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 1);
        return m;
    }

    /// <summary>
    /// A plus sign made of two 10-unit bars centered on x+40 and y+40. The vertical bar covers
    /// x+35..x+45 over the full 80 height, and the horizontal bar covers y+35..y+45 over the full
    /// width.
    /// </summary>
    static SvgElementModel Cross(double x, double y)
    {
        var g = new SvgElementModel { Type = "g", DisplayName = "十字" };
        g.Children.Add(Rect(x + 35, y, 10, 80));
        g.Children.Add(Rect(x, y + 35, 80, 10));
        return g;
    }

    /// <summary>
    /// A rhombus whose vertices sit at the midpoints of the sides of the 80×80 square, listed top,
    /// right, bottom, left.
    /// </summary>
    static SvgElementModel Diamond(double x, double y)
    {
        var m = new SvgElementModel { Type = "polygon", DisplayName = "菱形" };
        m.SetAttr("points", Invariant($"{x + 40},{y} {x + 80},{y + 40} {x + 40},{y + 80} {x},{y + 40}"));
        m.SetAttr("fill", "#cce5ff"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 1);
        return m;
    }

    /// <summary>
    /// A step path that goes right 40, down 40, then right 40, using only absolute M and L
    /// commands.
    /// </summary>
    static SvgElementModel PathS(double x, double y)
    {
        var m = new SvgElementModel { Type = "path", DisplayName = "路径" };
        m.SetAttr("d", Invariant($"M {x} {y + 20} L {x + 40} {y + 20} L {x + 40} {y + 60} L {x + 80} {y + 60}"));
        m.SetAttr("fill", "none"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 2);
        return m;
    }

    /// <summary>
    /// A cubic curve from (x, y+40) to (x+100, y+40). One control point lies at y and the other at
    /// y+80, which gives an S shape.
    /// </summary>
    static SvgElementModel Bezier(double x, double y)
    {
        var m = new SvgElementModel { Type = "path", DisplayName = "贝塞尔曲线" };
        m.SetAttr("d", Invariant($"M {x} {y + 40} C {x + 30} {y}, {x + 70} {y + 80}, {x + 100} {y + 40}"));
        m.SetAttr("fill", "none"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 2);
        return m;
    }

    /// <summary>
    /// SVG positions text by its baseline, so y+16 with a 16-unit font puts the glyphs roughly
    /// below the drop point. The content is stored under the _text key next to the attributes.
    /// </summary>
    static SvgElementModel Text(double x, double y, string content)
    {
        var m = new SvgElementModel { Type = "text", DisplayName = "文字" };
        m.SetDouble("x", x); m.SetDouble("y", y + 16);
        m.SetAttr("_text", content); m.SetAttr("fill", "#000"); m.SetDouble("font-size", 16);
        m.SetAttr("font-family", "SimSun");
        return m;
    }

    /// <summary>
    /// Two Text children whose baselines sit 24 apart, at y+16 and y+40 after Text's offset,
    /// grouped under one g.
    /// </summary>
    static SvgElementModel MultilineText(double x, double y)
    {
        var g = new SvgElementModel { Type = "g", DisplayName = "多行文字" };
        var a = Text(x, y, "第一行"); a.DisplayName = "行1";
        var b = Text(x, y + 24, "第二行"); b.DisplayName = "行2";
        g.Children.Add(a); g.Children.Add(b);
        return g;
    }

    /// <summary>
    /// A white-filled 120×50 box with corner radius 4 and a caption inset by 8. The caption's
    /// baseline lands at y+24 because Text adds 16.
    /// </summary>
    static SvgElementModel LabelBox(double x, double y)
    {
        var g = new SvgElementModel { Type = "g", DisplayName = "标注框" };
        var r = Rect(x, y, 120, 50, 4); r.SetAttr("fill", "#fff"); r.DisplayName = "框";
        var t = Text(x + 8, y + 8, "标注文字"); t.DisplayName = "标注";
        g.Children.Add(r); g.Children.Add(t);
        return g;
    }

    /// <summary>
    /// A dashed 140×100 outline with no fill, as the only child of its g.
    /// </summary>
    static SvgElementModel GroupBox(double x, double y)
    {
        var g = new SvgElementModel { Type = "g", DisplayName = "分组框" };
        var r = Rect(x, y, 140, 100); r.SetAttr("fill", "none");
        r.SetAttr("stroke-dasharray", "4,4"); r.DisplayName = "分组";
        g.Children.Add(r);
        return g;
    }

    /// <summary>
    /// A horizontal line at y+60 with a dash-dot pattern: 8 on, 4 off, 2 on, 4 off.
    /// </summary>
    static SvgElementModel CenterLine(double x, double y)
    {
        return Line(x, y + 60, x + 120, y + 60, "8,4,2,4");
    }

    /// <summary>
    /// A closed outline made of two quadratic curves between (x, y+10) and (x, y+90). A quadratic's
    /// midpoint lies halfway between its chord and its control point, so the bulges reach x+15 and
    /// x-15. The shape therefore extends 15 units left of the drop point.
    /// </summary>
    static SvgElementModel Lens(double x, double y)
    {
        var m = new SvgElementModel { Type = "path", DisplayName = "透镜" };
        m.SetAttr("d", Invariant($"M {x} {y + 10} Q {x + 30} {y + 50} {x} {y + 90} Q {x - 30} {y + 50} {x} {y + 10} Z"));
        m.SetAttr("fill", "#e0f0ff"); m.SetAttr("stroke", "#333"); m.SetDouble("stroke-width", 1.5);
        return m;
    }

    /// <summary>
    /// Reuses Arrow for the end marker and then adds the same dash-dot pattern as CenterLine. The
    /// line sits at y+50 and is 140 long.
    /// </summary>
    static SvgElementModel OpticalAxis(double x, double y)
    {
        var m = Arrow(x, y + 50, x + 140, y + 50, false);
        m.DisplayName = "光轴";
        m.SetAttr("stroke-dasharray", "8,4,2,4");
        return m;
    }

    /// <summary>
    /// A crosshair. Calling Circle with (x+6, y+6, 6) centers it at (x+12, y+12), the same point
    /// where the 24-unit horizontal and vertical lines cross.
    /// </summary>
    static SvgElementModel FocusMark(double x, double y)
    {
        var g = new SvgElementModel { Type = "g", DisplayName = "焦点" };
        var c = Circle(x + 6, y + 6, 6); c.SetAttr("fill", "none"); c.DisplayName = "圆";
        g.Children.Add(c);
        g.Children.Add(Line(x, y + 12, x + 24, y + 12));
        g.Children.Add(Line(x + 12, y, x + 12, y + 24));
        return g;
    }

    /// <summary>
    /// A double-headed arrow 100 long at y+20 with the label 100 above it. The label's baseline
    /// lands at y+16 from Text's offset, 4 units above the arrow.
    /// </summary>
    static SvgElementModel DimensionLine(double x, double y)
    {
        var g = new SvgElementModel { Type = "g", DisplayName = "尺寸标注" };
        g.Children.Add(Arrow(x, y + 20, x + 100, y + 20, true));
        g.Children.Add(Text(x + 30, y, "100"));
        return g;
    }

    /// <summary>
    /// Reuses Arc for the quarter arc and places the label at baseline y+26, inside the arc's 40×40
    /// bounding square.
    /// </summary>
    static SvgElementModel AngleMark(double x, double y)
    {
        var g = new SvgElementModel { Type = "g", DisplayName = "角度标注" };
        var a = Arc(x, y); a.DisplayName = "角弧";
        g.Children.Add(a);
        g.Children.Add(Text(x + 20, y + 10, "90°"));
        return g;
    }

    /// <summary>
    /// Each Kind string here has a matching arm in Create. A new entry also needs a new arm there,
    /// or Create returns its fallback rectangle.
    /// </summary>
    public static IReadOnlyList<ToolItem> ToolbarItems { get; } = new[]
    {
        Item("rect", "矩形", "▭"), Item("roundRect", "圆角矩形", "▢"), Item("ellipse", "椭圆", "⬭"), Item("circle", "圆", "○"), Item("square", "正方形", "□"),
        Item("hline", "横线", "─"), Item("vline", "竖线", "│"), Item("dline", "斜线", "╱"), Item("arrow", "箭头", "→"), Item("doubleArrow", "双箭头", "↔"), Item("doubleLine", "双线", "═"), Item("polyline", "折线", "⌇"), Item("arc", "弧线", "⌒"),
        Item("triangle", "三角形", "△"), Item("hexagon", "六边形", "⬡"), Item("star", "星形", "★"), Item("cross", "十字", "＋"), Item("diamond", "菱形", "◇"), Item("path", "路径", "⌙"), Item("bezier", "贝塞尔", "∿"),
        Item("text", "文字", "T"), Item("multilineText", "多行文字", "¶"), Item("labelBox", "标注框", "▣"), Item("groupBox", "分组框", "⊞"), Item("connector", "连接点", "●"),
        Item("centerLine", "中心线", "┄"), Item("lens", "透镜", "◠"), Item("opticalAxis", "光轴", "⇢"), Item("focusMark", "焦点", "⊕"), Item("dimensionLine", "尺寸标注", "↔T"), Item("angleMark", "角度标注", "∠")
    };

    static ToolItem Item(string kind, string label, string icon) => new() { Kind = kind, Label = label, Icon = icon };
}
