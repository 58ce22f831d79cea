/*
 * Describes a tool by its kind, its label and an icon glyph, all fixed at initialization.
 */
namespace CylaLio.Svg.Models;

public sealed class ToolItem
{
    public string Kind { get; init; } = "";
    public string Label { get; init; } = "";
    public string Icon { get; init; } = "▢";
}
