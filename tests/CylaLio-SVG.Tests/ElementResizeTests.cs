using CylaLio.Svg.Models;
using CylaLio.Svg.Services;
using Xunit;

namespace CylaLio.Svg.Tests;

public class ElementResizeTests
{
    static SvgElementModel Resize(SvgElementModel m, string handle, double dx, double dy, bool uniform = false)
    {
        // ApplyHandle measures the drag from this snapshot, so dx and dy are totals, not steps.
        var snapshot = m.Clone();
        ElementResize.ApplyHandle(m, handle, snapshot, dx, dy, uniform);
        return m;
    }

    [Fact]
    public void Rect_NorthWestDragMovesTheCornerAndNeverShrinksBelowFour()
    {
        var rect = Resize(ElementFactory.Create("rect", 10, 20), "resize-nw", 10, 5);
        // The rect starts at 10,20 with size 100x60. Dragging nw by 10,5 gives x 20, y 25, width
        // 90 and height 55.
        Assert.Equal((20d, 25d, 90d, 55d),
            (rect.GetDouble("x"), rect.GetDouble("y"), rect.GetDouble("width"), rect.GetDouble("height")));

        rect = Resize(ElementFactory.Create("rect", 10, 20), "resize-nw", 500, 500);
        // Dragging 500 past the opposite corner clamps both sides at 4 instead of going negative.
        Assert.Equal((4d, 4d), (rect.GetDouble("width"), rect.GetDouble("height")));
    }

    [Fact]
    public void Line_EndpointHandleMovesOnlyThatEnd()
    {
        var line = Resize(ElementFactory.Create("hline", 0, 0), "endpoint-start:x", 5, 7);
        // The hline runs from 0,0 to 120,0, so only x1 and y1 change.
        Assert.Equal((5d, 7d, 120d, 0d),
            (line.GetDouble("x1"), line.GetDouble("y1"), line.GetDouble("x2"), line.GetDouble("y2")));
    }

    [Theory]
    [InlineData("resize-nw", -10, -10)]
    [InlineData("resize-ne", 10, -10)]
    [InlineData("resize-sw", -10, 10)]
    public void Ellipse_CornerDraggedOutwardGrows(string handle, double dx, double dy)
    {
        var ellipse = Resize(ElementFactory.Create("ellipse", 0, 0), handle, dx, dy);
        // The opposite corner stays put, so each radius grows by half the drag: 50+5=55 and
        // 30+5=35.
        Assert.Equal((55d, 35d), (ellipse.GetDouble("rx"), ellipse.GetDouble("ry")));
    }

    [Theory]
    [InlineData("resize-nw", -10, -10)]
    [InlineData("resize-n", 0, -10)]
    [InlineData("resize-ne", 10, -10)]
    [InlineData("resize-e", 10, 0)]
    [InlineData("resize-s", 0, 10)]
    [InlineData("resize-w", -10, 0)]
    public void Circle_EveryHandleDraggedOutwardGrows(string handle, double dx, double dy)
    {
        var circle = Resize(ElementFactory.Create("circle", 0, 0), handle, dx, dy);
        // r 40 grows by half of a 10 outward drag, giving 45, whichever handle is used.
        Assert.Equal(45, circle.GetDouble("r"));
    }

    [Fact]
    public void Circle_NorthEastDraggedInwardShrinks()
    {
        Assert.Equal(35, Resize(ElementFactory.Create("circle", 0, 0), "resize-ne", -10, 10).GetDouble("r"));
    }

    [Fact]
    public void UniformCornerDrag_KeepsTheAspectRatio()
    {
        var rect = Resize(ElementFactory.Create("rect", 0, 0), "resize-se", 50, 0, uniform: true);
        // 100x60 widened by 50 gives 150x90, keeping 5:3. The ellipse at 50x30 gets rx 50+20/2=60
        // and ry 36.
        Assert.Equal((150d, 90d), (rect.GetDouble("width"), rect.GetDouble("height")));
        var ellipse = Resize(ElementFactory.Create("ellipse", 0, 0), "resize-se", 20, 0, uniform: true);
        Assert.Equal((60d, 36d), (ellipse.GetDouble("rx"), ellipse.GetDouble("ry")));
    }
}
