/*
 * Reads SVG text into an SvgDocumentModel and writes it back as SVG, keeping editor-only state
 * (background, rulers, guides, element ids, rotation, path offset and scale) in data-* attributes.
 * Loading runs Load, Parse, ParseDocument, then ParseElement for each element; AbsorbTransformData
 * turns the data-* helpers into underscore-prefixed attributes, and EnsureMarkers finishes by
 * making sure the arrow markers exist. Saving clones the document, builds the root and a single
 * defs, lets the gradient and filter helpers fill defs, then writes elements with
 * SerializeElement. Underscore-prefixed attribute keys act as editor state that is never written
 * as a plain attribute; EmitTransform rebuilds the transform from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using CylaLio.Svg.Models;
using System.Windows;

namespace CylaLio.Svg.Services;

/// <summary>
/// SVG load/save. Custom editor fields are stored as <c>data-*</c> attributes.
/// </summary>
public static class SvgSerializer
{
    /// <summary>
    /// Every written element uses this namespace; loading compares only local names, so the
    /// namespace of input elements is not checked.
    /// </summary>
    private static readonly XNamespace SvgNs = "http://www.w3.org/2000/svg";

    // ================== Load ==================
    public static SvgDocumentModel Load(string path)
    {
        // The file is decoded as UTF-8, the same encoding Serialize declares.
        return Parse(File.ReadAllText(path, new UTF8Encoding(false)));
    }

    public static SvgDocumentModel Parse(string xml)
    {
        // PreserveWhitespace keeps spaces inside text content, so the text captured from text
        // elements keeps its original spacing.
        var xdoc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        return ParseDocument(xdoc);
    }

    private static SvgDocumentModel ParseDocument(XDocument xdoc)
    {
        var root = xdoc.Root ?? throw new InvalidOperationException("无效的 SVG 文件：缺少根元素");
        if (root.Name.LocalName != "svg")
        {
            throw new InvalidOperationException("根元素必须是 svg");
        }

        // The viewBox size is only a fallback for a missing, percentage or non-positive width or
        // height.
        var viewBox = ParseViewBoxSize(root.Attribute("viewBox")?.Value);

        // Example: width="50%" with viewBox="0 0 300 200" gives Width 300; with no width and no
        // viewBox, Width is 800.
        var doc = new SvgDocumentModel
        {
            Width = ResolveSize(root.Attribute("width")?.Value, viewBox.Width, 800),
            Height = ResolveSize(root.Attribute("height")?.Value, viewBox.Height, 600),
        };

        var bg = root.Attribute("data-background-color")?.Value;
        if (!string.IsNullOrWhiteSpace(bg))
        {
            doc.BackgroundColor = bg!;
        }

        var tb = root.Attribute("data-transparent-background")?.Value;
        // bool.TryParse ignores case; a missing or unreadable value keeps the model default.
        if (bool.TryParse(tb, out var isTransparent))
        {
            doc.TransparentBackground = isTransparent;
        }

        var sr = root.Attribute("data-show-rulers")?.Value;
        if (bool.TryParse(sr, out var show))
        {
            doc.ShowRulers = show;
        }

        var guides = root.Attribute("data-guides")?.Value;
        if (!string.IsNullOrWhiteSpace(guides))
        {
            try
            {
                // JSON "null" gives an empty list; malformed JSON is swallowed and the model's
                // default empty list stays.
                doc.Guides = JsonSerializer.Deserialize<List<GuideLineModel>>(guides!) ?? [];
            }
            catch
            {
                // ignore malformed guides
            }
        }

        // Only direct children of the root are visited; every defs is folded into the single
        // DefsXml["defs"] string, and all other children become top-level elements.
        foreach (var child in root.Elements())
        {
            if (child.Name.LocalName == "defs")
            {
                // 有多个 defs 时并进第一个，前面的渐变、marker 等不丢
                var merged = doc.DefsXml.TryGetValue("defs", out var earlier) ? XElement.Parse(earlier) : null;
                // merged is null for the first defs, which is stored as is; each later defs has
                // its child nodes appended to the stored one.
                merged?.Add(child.Nodes());
                doc.DefsXml["defs"] = (merged ?? child).ToString(SaveOptions.DisableFormatting);
                continue;
            }

            // ParseElement returns null only for title, desc and metadata, so those are dropped
            // and never written back.
            var model = ParseElement(child);
            if (model != null)
            {
                doc.Elements.Add(model);
            }
        }

        EnsureMarkers(doc);

        return doc;
    }

    private static SvgElementModel? ParseElement(XElement el)
    {
        var local = el.Name.LocalName;
        if (local is "title" or "desc" or "metadata")
        {
            return null;
        }

        // data-editor-id keeps the element Id stable across save and reload; an element without it
        // gets a fresh id.
        var model = new SvgElementModel
        {
            Type = local,
            Id = el.Attribute("data-editor-id")?.Value ?? Guid.NewGuid().ToString("N"),
        };

        foreach (var attr in el.Attributes())
        {
            // Namespace declarations are skipped because Serialize writes its own xmlns.
            if (attr.IsNamespaceDeclaration)
            {
                continue;
            }

            if (attr.Name.LocalName == "data-editor-id")
            {
                continue;
            }

            // 带命名空间的属性（xlink:href、xml:space）按 {命名空间}名字 存，写回时还是带命名空间的属性
            model.SetAttr(attr.Name.ToString(), attr.Value);
        }

        // Runs before the helper absorbers, so transform and data-* helpers are already converted
        // to underscore keys when they run.
        AbsorbTransformData(model);

        // Gradient / filter round-trip support
        GradientHelper.AbsorbData(model);
        FilterHelper.AbsorbData(model);

        // Only g and svg recurse into their children; other elements keep no child models.
        if (local is "g" or "svg")
        {
            foreach (var child in el.Elements())
            {
                var childModel = ParseElement(child);
                if (childModel != null)
                {
                    model.Children.Add(childModel);
                }
            }
        }
        else if (local == "text")
        {
            // el.Value concatenates all descendant text, so text spread over nested elements
            // becomes one string.
            model.SetAttr("_text", el.Value);
        }

        return model;
    }

    // ================== Save ==================
    public static string Serialize(SvgDocumentModel doc)
    {
        // 写 defs 时会改元素的 fill/filter，在副本上做，编辑中的文档不变
        doc = doc.Clone();
        // The viewBox is rebuilt from Width and Height with origin 0 0, and booleans are
        // lowercased so they read "true" or "false".
        var svg = new XElement(SvgNs + "svg",
            new XAttribute("xmlns", SvgNs.NamespaceName),
            new XAttribute("width", doc.Width.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("height", doc.Height.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("viewBox", $"0 0 {doc.Width.ToString(CultureInfo.InvariantCulture)} {doc.Height.ToString(CultureInfo.InvariantCulture)}"),
            new XAttribute("data-background-color", doc.BackgroundColor),
            new XAttribute("data-transparent-background", doc.TransparentBackground.ToString().ToLowerInvariant()),
            new XAttribute("data-show-rulers", doc.ShowRulers.ToString().ToLowerInvariant()));

        // data-guides is written only when guides exist; on load its absence leaves an empty list.
        if (doc.Guides.Count > 0)
        {
            svg.Add(new XAttribute("data-guides", JsonSerializer.Serialize(doc.Guides)));
        }

        // A document that never went through EnsureMarkers may lack the defs key, in which case
        // the default markers are written.
        if (doc.DefsXml.TryGetValue("defs", out var defs))
        {
            svg.Add(XElement.Parse(defs));
        }
        else
        {
            svg.Add(BuildDefaultDefs());
        }

        // Ensure defs element exists before we inject gradients / filters
        var defsEl = svg.Element(SvgNs + "defs")!;
        // Defs are emitted on the clone before any element is serialized, since the comment above
        // notes that writing defs changes element fill and filter.
        EmitAllElementDefs(defsEl, doc.Elements);

        foreach (var element in doc.Elements)
        {
            svg.Add(SerializeElement(element));
        }

        var xdoc = new XDocument(new XDeclaration("1.0", "utf-8", null), svg);
        // 不经 StringWriter 保存：那样声明会写成 encoding="utf-16"，而文件按 UTF-8 写出
        return xdoc.Declaration + xdoc.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>Recursively emit gradient / filter defs for all serialised elements.</summary>
    private static void EmitAllElementDefs(XElement defsRoot, IEnumerable<SvgElementModel> elements)
    {
        // Depth-first walk of the whole tree, so gradients and filters of nested group children go
        // into the one root defs.
        foreach (var m in elements)
        {
            GradientHelper.EmitGradientDefs(defsRoot, m);
            FilterHelper.EmitFilterDefs(defsRoot, m);
            if (m.Children.Count > 0)
            {
                EmitAllElementDefs(defsRoot, m.Children);
            }
        }
    }

    private static XElement SerializeElement(SvgElementModel model)
    {
        var el = new XElement(SvgNs + model.Type);
        // The editor id is written first so that ParseElement can restore Id on reload.
        el.SetAttributeValue("data-editor-id", model.Id);

        foreach (var (key, value) in model.Attributes)
        {
            // Keys such as _rot, _text, _transform, _ox or _sx hold editor state, not SVG
            // attributes.
            if (key.StartsWith('_'))
            {
                continue;
            }

            // A key stored as {namespace}name converts to a namespaced XName here, so xlink:href
            // and similar attributes are restored with their namespace.
            el.SetAttributeValue(key, value);
        }

        // Attributes no longer contain transform after loading, so this is the only source of the
        // written transform.
        EmitTransform(el, model);

        // Re-emit gradient data attributes as data-* so round-trip works
        GradientHelper.EmitDataAttributes(el, model);
        FilterHelper.EmitDataAttributes(el, model);

        if (model.Type == "text")
        {
            // A text element without _text is written with the default string shown.
            el.Value = model.GetAttr("_text", "文字");
        }
        else if (model.Type is "g" or "svg")
        {
            foreach (var child in model.Children)
            {
                el.Add(SerializeElement(child));
            }
        }

        return el;
    }

    private static void EmitTransform(XElement el, SvgElementModel m)
    {
        // Every number is formatted with the invariant culture so decimals always use a dot.
        static string F(double v) => v.ToString(CultureInfo.InvariantCulture);

        var parts = new List<string>();

        var baseTransform = m.GetAttr("_transform", "");
        if (!string.IsNullOrWhiteSpace(baseTransform))
        {
            parts.Add(baseTransform);
            // 下面会接上编辑器的旋转/缩放；读回时按这份原有 transform 还原
            el.SetAttributeValue("data-transform", baseTransform);
        }

        var rot = m.GetDouble("_rot", 0);
        // Rotations within 0.0001 degrees of zero count as none, and no data-rot is written for
        // them.
        if (Math.Abs(rot) > 0.0001)
        {
            // Rotation is about the centre of the unrotated bounds; for example, _rot 30 with
            // bounds X 10, Y 20, W 100, H 40 gives rotate(30 60 40).
            var ub = ElementBounds.GetUnrotatedBounds(m);
            var cx = ub.X + ub.Width / 2.0;
            var cy = ub.Y + ub.Height / 2.0;
            parts.Add($"rotate({F(rot)} {F(cx)} {F(cy)})");
            el.SetAttributeValue("data-rot", F(rot));
        }

        if (m.Type == "path")
        {
            var ox = m.GetDouble("_ox", 0);
            var oy = m.GetDouble("_oy", 0);
            var sx = m.GetDouble("_sx", 1);
            var sy = m.GetDouble("_sy", 1);

            // The defaults 0, 0, 1, 1 mean identity, so an untouched path gets no extra transform.
            if (ox != 0 || oy != 0 || sx != 1 || sy != 1)
            {
                Rect raw;
                try
                {
                    // Bounds come from parsing the path data with WPF Geometry; if parsing fails,
                    // a 1×1 rect at the origin is used instead.
                    var geo = System.Windows.Media.Geometry.Parse(m.GetAttr("d", "M0,0"));
                    raw = geo.Bounds;
                }
                catch
                {
                    raw = new Rect(0, 0, 1, 1);
                }

                var left = ox + raw.X;
                var top = oy + raw.Y;

                // Scales about the top-left of the path bounds, then moves that corner by the
                // offset. Example: bounds at (5,10), _ox 20, _oy 0, _sx 2 maps (5,10) to (0,0),
                // then (0,0), then (25,10).
                parts.Add($"translate({F(left)},{F(top)}) scale({F(sx)},{F(sy)}) translate({F(-raw.X)},{F(-raw.Y)})");

                el.SetAttributeValue("data-ox", F(ox));
                el.SetAttributeValue("data-oy", F(oy));
                el.SetAttributeValue("data-sx", F(sx));
                el.SetAttributeValue("data-sy", F(sy));
            }
        }

        if (parts.Count > 0)
        {
            el.SetAttributeValue("transform", string.Join(" ", parts));
        }
    }

    /// <summary>
    /// Reverses EmitTransform: the data-* helpers become underscore keys, and _transform receives
    /// only the base transform, not the composed one.
    /// </summary>
    private static void AbsorbTransformData(SvgElementModel m)
    {
        // When editor helpers are present, the transform attribute is a composite that
        // EmitTransform built, so only data-transform is taken as the base. Otherwise the file's
        // own transform is the base, for example an imported translate(5,5).
        var hadDataHelpers = m.Attributes.ContainsKey("data-rot")
            || m.Attributes.ContainsKey("data-ox")
            || m.Attributes.ContainsKey("data-oy")
            || m.Attributes.ContainsKey("data-sx")
            || m.Attributes.ContainsKey("data-sy");

        if (m.Attributes.ContainsKey("data-rot"))
        {
            // An unreadable value becomes 0; for data-sx and data-sy below it becomes 1.
            m.SetDouble("_rot", m.GetDouble("data-rot"));
        }

        if (m.Type == "path")
        {
            if (m.Attributes.ContainsKey("data-ox"))
            {
                m.SetDouble("_ox", m.GetDouble("data-ox"));
            }

            if (m.Attributes.ContainsKey("data-oy"))
            {
                m.SetDouble("_oy", m.GetDouble("data-oy"));
            }

            if (m.Attributes.ContainsKey("data-sx"))
            {
                m.SetDouble("_sx", m.GetDouble("data-sx", 1));
            }

            if (m.Attributes.ContainsKey("data-sy"))
            {
                m.SetDouble("_sy", m.GetDouble("data-sy", 1));
            }
        }

        var tf = m.GetAttr("data-transform", hadDataHelpers ? "" : m.GetAttr("transform", ""));
        if (!string.IsNullOrWhiteSpace(tf))
        {
            m.SetAttr("_transform", tf);
        }

        // All helper attributes and the raw transform are removed so SerializeElement cannot copy
        // a stale transform next to the rebuilt one.
        m.Attributes.Remove("data-ox");
        m.Attributes.Remove("data-oy");
        m.Attributes.Remove("data-sx");
        m.Attributes.Remove("data-sy");
        m.Attributes.Remove("data-rot");
        m.Attributes.Remove("data-transform");
        m.Attributes.Remove("transform");
    }

    /// <summary>
    /// Also public for callers outside loading; without a stored defs it stores the default one,
    /// otherwise it adds each default marker whose id is absent.
    /// </summary>
    public static void EnsureMarkers(SvgDocumentModel doc)
    {
        if (!doc.DefsXml.ContainsKey("defs"))
        {
            doc.DefsXml["defs"] = BuildDefaultDefs().ToString(SaveOptions.DisableFormatting);
            return;
        }

        // 导入文件自带的 defs 里没有箭头 marker 时补上
        var defs = XElement.Parse(doc.DefsXml["defs"]);
        // Ids are gathered from every descendant, so an element with a matching id anywhere in
        // defs counts as present.
        var ids = defs.Descendants().Select(e => e.Attribute("id")?.Value).ToHashSet();
        var missing = BuildDefaultDefs().Elements().Where(mk => !ids.Contains(mk.Attribute("id")!.Value)).ToList();
        if (missing.Count > 0)
        {
            defs.Add(missing);
            doc.DefsXml["defs"] = defs.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// Builds the two arrow markers; refX 9 for arrow-end and 0 for arrow-start put each arrow's
    /// tip on the line's endpoint.
    /// </summary>
    private static XElement BuildDefaultDefs()
    {
        return new XElement(SvgNs + "defs",
            new XElement(SvgNs + "marker",
                new XAttribute("id", "arrow-end"),
                new XAttribute("markerWidth", "10"),
                new XAttribute("markerHeight", "10"),
                new XAttribute("refX", "9"),
                new XAttribute("refY", "3"),
                new XAttribute("orient", "auto"),
                new XElement(SvgNs + "path",
                    new XAttribute("d", "M0,0 L0,6 L9,3 z"),
                    new XAttribute("fill", "#000"))),
            new XElement(SvgNs + "marker",
                new XAttribute("id", "arrow-start"),
                new XAttribute("markerWidth", "10"),
                new XAttribute("markerHeight", "10"),
                new XAttribute("refX", "0"),
                new XAttribute("refY", "3"),
                new XAttribute("orient", "auto"),
                new XElement(SvgNs + "path",
                    new XAttribute("d", "M9,0 L9,6 L0,3 z"),
                    new XAttribute("fill", "#000"))));
    }

    /// <summary>
    /// Delegates to ParseLength, so trailing units are dropped and the default comes back on
    /// failure.
    /// </summary>
    private static double ParseDouble(string? s, double def)
    {
        return SvgElementModel.ParseLength(s, def);
    }

    private static (double Width, double Height) ParseViewBoxSize(string? viewBox)
    {
        if (string.IsNullOrWhiteSpace(viewBox))
        {
            return (0, 0);
        }

        // viewBox is min-x, min-y, width, height separated by spaces, commas or other whitespace;
        // for example, "0,0 300 200" gives (300, 200).
        var parts = viewBox.Split(new[] { ' ', ',', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4)
        {
            // (0, 0) means no fallback size, and ResolveSize then moves on to its default.
            return (0, 0);
        }

        var w = SvgElementModel.ParseLength(parts[2], 0);
        var h = SvgElementModel.ParseLength(parts[3], 0);
        return (w, h);
    }
    private static double ResolveSize(string? attr, double viewBoxValue, double def)
    {
        // Percentages are skipped, and units are stripped without conversion, so "12cm" yields 12.
        if (!string.IsNullOrWhiteSpace(attr) && !attr!.Contains('%'))
        {
            var parsed = SvgElementModel.ParseLength(attr, 0);
            // Zero, negative or unreadable sizes fall through to the viewBox value, then to the
            // default.
            if (parsed > 0)
            {
                return parsed;
            }
        }

        return viewBoxValue > 0 ? viewBoxValue : def;
    }
}
