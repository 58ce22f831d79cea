/*
 * Turns an element's underscore-prefixed effect settings into three forms: a WPF Effect for the
 * canvas preview, an SVG filter in defs that the element's filter attribute references, and data-*
 * attributes that carry the settings through a saved file. AbsorbData reverses EmitDataAttributes
 * on load. It copies the data-* values back into the underscore keys, then deletes the data-* keys
 * and the old filter attribute so EmitFilterDefs can rebuild the filter.
 */
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CylaLio.Svg.Models;

namespace CylaLio.Svg.Services;

/// <summary>
/// Shadow and Blur for SVG elements.
/// </summary>
public static class FilterHelper
{
    static readonly XNamespace SvgNs = "http://www.w3.org/2000/svg";

    /// <summary>
    /// Only the exact string "1" turns the shadow on.
    /// </summary>
    public static bool HasShadow(SvgElementModel m) => m.GetAttr("_shadow", "0") == "1";
    /// <summary>
    /// Blur values of 0.1 or less count as off.
    /// </summary>
    public static bool HasBlur(SvgElementModel m) => m.GetDouble("_blur", 0) > 0.1;

    // === CANVAS PREVIEW ===

    public static void ApplyEffects(UIElement el, SvgElementModel m)
    {
        Effect? effect = null;

        if (HasShadow(m))
        {
            var c = ParseColor(m.GetAttr("_shadowColor", "#66000000"));
            // With the default dx and dy of 2, the depth is sqrt(8), about 2.83, and the direction
            // is atan2(-2, 2) = -45 degrees, which points down and right. The default colour
            // #66000000 gives an opacity of 102/255, about 0.4.
            effect = new DropShadowEffect
            {
                Color = c,
                Opacity = c.A / 255.0,
                BlurRadius = m.GetDouble("_shadowBlur", 4),
                ShadowDepth = Math.Sqrt(m.GetDouble("_shadowDx", 2) * m.GetDouble("_shadowDx", 2) +
                                        m.GetDouble("_shadowDy", 2) * m.GetDouble("_shadowDy", 2)),
                // WPF 的角度逆时针、向上为正；SVG 的 dy 向下为正
                Direction = Math.Atan2(-m.GetDouble("_shadowDy", 2), m.GetDouble("_shadowDx", 2)) * 180 / Math.PI
            };
        }

        if (HasBlur(m))
        {
            var blur = new BlurEffect { Radius = m.GetDouble("_blur", 2) };

            // 一个元素只能挂一个 Effect：阴影和模糊都开时，预览显示按用户设置算好的阴影
            if (HasShadow(m))
            {
                el.Effect = effect;
                return;
            }

            el.Effect = blur;
            return;
        }

        // Assigning null when neither effect is on clears any effect left from an earlier call.
        el.Effect = effect;
    }

    // === FILTER DEFS ===

    public static void EmitFilterDefs(XElement defsRoot, SvgElementModel m)
    {
        if (!HasShadow(m) && !HasBlur(m)) return;

        // The id is built from the first 8 characters of the element id, which must be at least
        // that long. Any def already using that id is removed, so repeated exports leave a single
        // copy.
        var id = "filt-" + m.Id.Substring(0, 8);
        defsRoot.Elements()
            .FirstOrDefault(e => e.Attribute("id")?.Value == id)?.Remove();

        // The filter region is widened to twice the bounding box, centred on it, so blur or shadow
        // that spreads past the element's edges is not clipped.
        var fe = new XElement(SvgNs + "filter",
            new XAttribute("id", id),
            new XAttribute("x", "-50%"), new XAttribute("y", "-50%"),
            new XAttribute("width", "200%"), new XAttribute("height", "200%"));

        if (HasBlur(m))
        {
            // Numbers are written with the invariant culture, so the decimal separator is a period
            // whatever the machine's locale.
            fe.Add(new XElement(SvgNs + "feGaussianBlur",
                new XAttribute("in", "SourceGraphic"),
                new XAttribute("stdDeviation",
                    m.GetDouble("_blur", 2).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("result", "blur")));
        }

        if (HasShadow(m))
        {
            fe.Add(new XElement(SvgNs + "feDropShadow",
                new XAttribute("dx", m.GetDouble("_shadowDx", 2).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("dy", m.GetDouble("_shadowDy", 2).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("stdDeviation", m.GetDouble("_shadowBlur", 3).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("flood-color", m.GetAttr("_shadowColor", "#000000")),
                new XAttribute("flood-opacity", "0.45")));
        }

        defsRoot.Add(fe);
        // The element now refers to the filter by id, so these defs must go into the same document
        // as the element.
        m.SetAttr("filter", $"url(#{id})");
    }

    // === SERIALIZATION HOOK ===

    public static void EmitDataAttributes(XElement el, SvgElementModel m)
    {
        if (HasShadow(m))
        {
            el.SetAttributeValue("data-shadow", "1");
            el.SetAttributeValue("data-shadow-blur",
                m.GetDouble("_shadowBlur", 4).ToString(System.Globalization.CultureInfo.InvariantCulture));
            el.SetAttributeValue("data-shadow-dx",
                m.GetDouble("_shadowDx", 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
            el.SetAttributeValue("data-shadow-dy",
                m.GetDouble("_shadowDy", 2).ToString(System.Globalization.CultureInfo.InvariantCulture));
            el.SetAttributeValue("data-shadow-color", m.GetAttr("_shadowColor", "#000000"));
        }
        if (HasBlur(m))
        {
            el.SetAttributeValue("data-blur",
                m.GetDouble("_blur", 0).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    // === PARSE HOOK ===

    public static void AbsorbData(SvgElementModel m)
    {
        // Values are copied only when present, so a missing key keeps whatever the model already
        // holds.
        if (m.GetAttr("data-shadow", "") == "1")
        {
            m.SetAttr("_shadow", "1");
            if (m.Attributes.ContainsKey("data-shadow-blur")) m.SetDouble("_shadowBlur", m.GetDouble("data-shadow-blur", 4));
            if (m.Attributes.ContainsKey("data-shadow-dx")) m.SetDouble("_shadowDx", m.GetDouble("data-shadow-dx", 2));
            if (m.Attributes.ContainsKey("data-shadow-dy")) m.SetDouble("_shadowDy", m.GetDouble("data-shadow-dy", 2));
            if (m.Attributes.TryGetValue("data-shadow-color", out var sc)) m.SetAttr("_shadowColor", sc);
        }
        if (m.Attributes.ContainsKey("data-blur"))
            m.SetDouble("_blur", m.GetDouble("data-blur", 0));

        // Every listed key is removed whether or not it was used. This leaves the underscore keys
        // as the model's only record of the effects.
        foreach (var k in new[] { "data-shadow", "data-shadow-blur", "data-shadow-dx", "data-shadow-dy", "data-shadow-color", "data-blur", "filter" })
            m.Attributes.Remove(k);
    }

    static Color ParseColor(string hex)
    {
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return Color.FromArgb(128, 0, 0, 0); }
    }
}
