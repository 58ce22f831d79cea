namespace CylaLio.Svg.Controls;

/// <summary>画布当前工具：选择（默认）或钢笔。</summary>
public enum CanvasTool
{
    /// <summary>
    /// Select is the first member, so a new canvas starts with the selection tool.
    /// </summary>
    Select,
    Pen,
}
