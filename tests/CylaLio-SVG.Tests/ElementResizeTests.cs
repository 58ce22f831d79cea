using CylaLio.Svg.Models;
using CylaLio.Svg.Services;
using Xunit;

namespace CylaLio.Svg.Tests;

public class ElementResizeTests
{
    static SvgElementModel Resize(SvgElementModel m, string handle, double dx, double dy)
    {
        var snapshot = m.Clone();
        ElementResize.ApplyHandle(m, handle, snapshot, dx, dy);
        return m;
    }

    [Fact]
    public void Rect_NorthWestDragMovesTheCornerAndNeverShrinksBelowFour()
    {
        var rect = Resize(ElementFactory.Create("rect", 10, 20), "resize-nw", 10, 5);
        Assert.Equal((20d, 25d, 90d, 55d),
            (rect.GetDouble("x"), rect.GetDouble("y"), rect.GetDouble("width"), rect.GetDouble("height")));

        rect = Resize(ElementFactory.Create("rect", 10, 20), "resize-nw", 500, 500);
        Assert.Equal((4d, 4d), (rect.GetDouble("width"), rect.GetDouble("height")));
    }

    [Fact]
    public void Line_EndpointHandleMovesOnlyThatEnd()
    {
        var line = Resize(ElementFactory.Create("hline", 0, 0), "endpoint-start:x", 5, 7);
        Assert.Equal((5d, 7d, 120d, 0d),
            (line.GetDouble("x1"), line.GetDouble("y1"), line.GetDouble("x2"), line.GetDouble("y2")));
    }
}
