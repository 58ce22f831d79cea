/*
 * Keeps an element's two-colour gradient in underscore-prefixed model keys and turns it into three
 * forms: a WPF brush for the canvas, a gradient in defs that the element's fill points to, and
 * data-* attributes for the saved file. AbsorbData reads those data-* attributes back into the
 * keys on load. In the default "solid" mode the ordinary fill attribute stays in charge. Linear
 * and radial modes use the same default colours in every method.
 */
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using CylaLio.Svg.Models;

namespace CylaLio.Svg.Services;

/// <summary>
/// Linear & radial gradient fills for SVG elements.
/// Preserves data-fill-mode, data-grad-c1, data-grad-c2, data-grad-angle, data-grad-cx, data-grad-cy, data-grad-r.
/// </summary>
public static class GradientHelper
{
    static readonly XNamespace SvgNs = "http://www.w3.org/2000/svg";

    public static string FillMode(SvgElementModel m) => m.GetAttr("_fillMode", "solid");

    /// <summary>Returns gradient WPF brush using element bounds when fill mode is not solid.</summary>
    public static Brush? ParseFill(SvgElementModel m, Rect bounds)
    {
        var mode = FillMode(m);
        if (mode == "linear")
        {
            var c1 = ParseColor(m.GetAttr("_gradC1", "#cce5ff"));
            var c2 = ParseColor(m.GetAttr("_gradC2", "#0066cc"));
            // The gradient line runs through the centre of bounds along the angle, reaching half
            // the longer side each way. Bounds of 100 by 50 at angle 0 give (0,25) to (100,25),
            // and at 90 degrees (50,-25) to (50,75). Positive angles turn clockwise on screen
            // because y grows downward.
            var angle = m.GetDouble("_gradAngle", 0) * Math.PI / 180.0;
            var cx = bounds.X + bounds.Width / 2;
            var cy = bounds.Y + bounds.Height / 2;
            var rx = Math.Max(bounds.Width, bounds.Height) / 2;
            var p1 = new Point(cx - Math.Cos(angle) * rx, cy - Math.Sin(angle) * rx);
            var p2 = new Point(cx + Math.Cos(angle) * rx, cy + Math.Sin(angle) * rx);
            // Absolute mapping is needed because the points are in the same coordinate space as
            // bounds, not 0-to-1 fractions.
            return new LinearGradientBrush(c1, c2, p1, p2) { MappingMode = BrushMappingMode.Absolute };
        }
        if (mode == "radial")
        {
            var c1 = ParseColor(m.GetAttr("_gradC1", "#ffffff"));
            var c2 = ParseColor(m.GetAttr("_gradC2", "#0066cc"));
            // Centre and radius are fractions of bounds. The defaults on a 100 by 50 box give
            // centre (50,25) and radius 50, half the longer side.
            var cxr = bounds.X + bounds.Width * m.GetDouble("_gradCx", 0.5);
            var cyr = bounds.Y + bounds.Height * m.GetDouble("_gradCy", 0.5);
            var r = Math.Max(bounds.Width, bounds.Height) * m.GetDouble("_gradR", 0.5);
            return new RadialGradientBrush(c1, c2)
            {
                Center = new Point(cxr, cyr),
                GradientOrigin = new Point(cxr, cyr),
                RadiusX = r,
                RadiusY = r,
                MappingMode = BrushMappingMode.Absolute
            };
        }
        // Any mode other than linear or radial, including unknown ones, falls back to the plain
        // fill attribute, which defaults to none.
        return SvgRenderer.ParseBrush(m.GetAttr("fill", "none"));
    }

    /// <summary>Writes id="grad-xxx" gradient defs and sets fill="url(#id)" on element.</summary>
    public static void EmitGradientDefs(XElement defsRoot, SvgElementModel m)
    {
        var mode = FillMode(m);
        if (mode != "linear" && mode != "radial") return;
        // The id uses the first 8 characters of the element id, which must be at least that long.
        // It replaces any def that already carries that id.
        var id = "grad-" + m.Id.Substring(0, 8);
        defsRoot.Elements().FirstOrDefault(e => e.Attribute("id")?.Value == id)?.Remove();

        if (mode == "linear")
        {
            var angle = m.GetDouble("_gradAngle", 0) * Math.PI / 180.0;
            // In objectBoundingBox units the line spans the box. Angle 0 gives x1 0, y1 0.5, x2 1,
            // y2 0.5. At 90 degrees the tiny cosine rounds away under the 0.### format, giving
            // 0.5, 0, 0.5, 1.
            var x1 = (0.5 - Math.Cos(angle) * 0.5).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            var y1 = (0.5 - Math.Sin(angle) * 0.5).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            var x2 = (0.5 + Math.Cos(angle) * 0.5).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            var y2 = (0.5 + Math.Sin(angle) * 0.5).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            var g = new XElement(SvgNs + "linearGradient",
                new XAttribute("id", id),
                new XAttribute("x1", x1), new XAttribute("y1", y1),
                new XAttribute("x2", x2), new XAttribute("y2", y2),
                new XAttribute("gradientUnits", "objectBoundingBox"),
                Stop(m.GetAttr("_gradC1", "#cce5ff"), "0"), Stop(m.GetAttr("_gradC2", "#0066cc"), "1"));
            defsRoot.Add(g);
        }
        else
        {
            var g = new XElement(SvgNs + "radialGradient",
                new XAttribute("id", id),
                new XAttribute("cx", m.GetDouble("_gradCx", 0.5).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("cy", m.GetDouble("_gradCy", 0.5).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("r", m.GetDouble("_gradR", 0.5).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("gradientUnits", "objectBoundingBox"),
                Stop(m.GetAttr("_gradC1", "#ffffff"), "0"), Stop(m.GetAttr("_gradC2", "#0066cc"), "1"));
            defsRoot.Add(g);
        }
        // This overwrites any solid fill the element had with a reference to the new gradient.
        m.SetAttr("fill", $"url(#{id})");
    }

    public static void EmitDataAttributes(XElement el, SvgElementModel m)
    {
        var mode = FillMode(m);
        // Any non-solid mode other than linear writes the radial keys.
        if (mode == "solid") return;
        el.SetAttributeValue("data-fill-mode", mode);
        el.SetAttributeValue("data-grad-c1", m.GetAttr("_gradC1", mode == "radial" ? "#ffffff" : "#cce5ff"));
        el.SetAttributeValue("data-grad-c2", m.GetAttr("_gradC2", "#0066cc"));
        if (mode == "linear")
            el.SetAttributeValue("data-grad-angle", m.GetDouble("_gradAngle", 0).ToString(System.Globalization.CultureInfo.InvariantCulture));
        else
        {
            el.SetAttributeValue("data-grad-cx", m.GetDouble("_gradCx", 0.5).ToString(System.Globalization.CultureInfo.InvariantCulture));
            el.SetAttributeValue("data-grad-cy", m.GetDouble("_gradCy", 0.5).ToString(System.Globalization.CultureInfo.InvariantCulture));
            el.SetAttributeValue("data-grad-r", m.GetDouble("_gradR", 0.5).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public static void AbsorbData(SvgElementModel m)
    {
        // Only linear and radial are restored. Any other or missing mode leaves _fillMode
        // unchanged, although the data-* keys are still deleted below.
        if (m.Attributes.TryGetValue("data-fill-mode", out var mode) && (mode == "linear" || mode == "radial"))
        {
            m.SetAttr("_fillMode", mode);
            if (m.Attributes.TryGetValue("data-grad-c1", out var c1)) m.SetAttr("_gradC1", c1);
            if (m.Attributes.TryGetValue("data-grad-c2", out var c2)) m.SetAttr("_gradC2", c2);
            if (mode == "linear" && m.Attributes.ContainsKey("data-grad-angle")) m.SetDouble("_gradAngle", m.GetDouble("data-grad-angle", 0));
            if (mode == "radial")
            {
                if (m.Attributes.ContainsKey("data-grad-cx")) m.SetDouble("_gradCx", m.GetDouble("data-grad-cx", 0.5));
                if (m.Attributes.ContainsKey("data-grad-cy")) m.SetDouble("_gradCy", m.GetDouble("data-grad-cy", 0.5));
                if (m.Attributes.ContainsKey("data-grad-r")) m.SetDouble("_gradR", m.GetDouble("data-grad-r", 0.5));
            }
        }
        foreach (var k in new[] { "data-fill-mode", "data-grad-c1", "data-grad-c2", "data-grad-angle", "data-grad-cx", "data-grad-cy", "data-grad-r" })
            m.Attributes.Remove(k);
    }

    static XElement Stop(string color, string offset) => new(SvgNs + "stop",
        new XAttribute("offset", offset), new XAttribute("stop-color", color));

    /// <summary>
    /// Unparseable colours become gray only in the preview. EmitGradientDefs writes the raw string
    /// unchanged.
    /// </summary>
    static Color ParseColor(string hex)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Colors.Gray; }
    }
}
