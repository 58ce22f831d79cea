using System.Collections.Generic;
using System.Linq;

namespace CylaLio.Svg.Models;

/// <summary>Lightweight layer tree node (PowerPoint-style) that wraps SvgElementModel for TreeView display.</summary>
public sealed class LayerNode
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public List<LayerNode> Children { get; set; } = [];

    public string VisibleLabel => Visible ? "显" : "隐";
    public string LockLabel => Locked ? "锁" : "开";

    /// <summary>Build a node, including its children, from an element model.</summary>
    public static LayerNode From(SvgElementModel m) => new()
    {
        Id = m.Id,
        Name = m.DisplayName,
        Visible = m.Visible,
        Locked = m.Locked,
        Children = m.Children.Select(From).ToList(),
    };

    public override string ToString() => Name;
}
