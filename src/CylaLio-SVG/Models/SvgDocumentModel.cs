using System.Collections.Generic;
using System.Linq;

namespace CylaLio.Svg.Models;

/// <summary>In-memory SVG document for the editor (single canvas already flattened).</summary>
public sealed class SvgDocumentModel
{
    public double Width { get; set; } = 800;
    public double Height { get; set; } = 600;
    public bool TransparentBackground { get; set; } = true;
    public string BackgroundColor { get; set; } = "#FFFFFF";

    public List<SvgElementModel> Elements { get; set; } = [];

    /// <summary>Persistent guide lines placed by the user.</summary>
    public List<GuideLineModel> Guides { get; set; } = [];

    /// <summary>Whether rulers are displayed (default true).</summary>
    public bool ShowRulers { get; set; } = true;

    // Keys are defs / markers / misc XML fragments for round-trip.
    public Dictionary<string, string> DefsXml { get; set; } = [];

    public string FilePath { get; set; } = "";
    public bool IsDirty { get; set; }

    public SvgDocumentModel Clone() => new()
    {
        Width = Width,
        Height = Height,
        TransparentBackground = TransparentBackground,
        BackgroundColor = BackgroundColor,
        Elements = Elements.Select(e => e.Clone(false)).ToList(),
        Guides = Guides.Select(g => new GuideLineModel { Id = g.Id, Vertical = g.Vertical, Position = g.Position }).ToList(),
        ShowRulers = ShowRulers,
        DefsXml = new Dictionary<string, string>(DefsXml),
        FilePath = FilePath,
        IsDirty = IsDirty,
    };
}
