using CylaLio.Svg.Models;
using CylaLio.Svg.Services;
using Xunit;

namespace CylaLio.Svg.Tests;

public class ElementFactoryTests
{
    /// <summary>
    /// The fingerprint sorts attributes by key so dictionary order cannot make equal shapes look
    /// different. Children are added recursively.
    /// </summary>
    static string Shape(SvgElementModel m) =>
        m.Type + "|" + m.DisplayName + "|" +
        string.Join(";", m.Attributes.OrderBy(a => a.Key).Select(a => a.Key + "=" + a.Value)) +
        "[" + string.Join(",", m.Children.Select(Shape)) + "]";

    [Fact]
    public void Create_GivesEveryToolboxKindItsOwnShape()
    {
        var fallback = Shape(ElementFactory.Create("no-such-kind", 10, 20));
        var shapes = ElementFactory.ToolbarItems.Select(t => Shape(ElementFactory.Create(t.Kind, 10, 20))).ToList();

        // No toolbox kind may fall through to the shape built for an unknown kind, and no two
        // kinds may build the same shape.
        Assert.DoesNotContain(fallback, shapes);
        Assert.Equal(shapes.Count, shapes.Distinct().Count());
    }

    [Fact]
    public void Create_PlacesTheShapeAtTheDropPoint()
    {
        var rect = ElementFactory.Create("rect", 10, 20);
        Assert.Equal((10d, 20d), (rect.GetDouble("x"), rect.GetDouble("y")));
        var circle = ElementFactory.Create("circle", 10, 20);
        // The drop point is the top-left of the circle's box. With r 40, dropping at 10,20 gives a
        // centre of 50,60.
        Assert.Equal((50d, 60d, 40d), (circle.GetDouble("cx"), circle.GetDouble("cy"), circle.GetDouble("r")));
    }

    [Fact]
    public void Create_WritesPointsAndPathDataWithDotDecimalsUnderAnyCulture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE uses a comma as its decimal mark, which would clash with the commas that separate
        // point pairs.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Assert.Equal("10.5,20.25 50.5,50.25 90.5,20.25 130.5,40.25", ElementFactory.Create("polyline", 10.5, 20.25).GetAttr("points"));
            Assert.Equal("50.5,20.25 85.14,80.25 15.86,80.25", ElementFactory.Create("triangle", 10.5, 20.25).GetAttr("points"));
            Assert.Equal("M 10.5 40.25 L 50.5 40.25 L 50.5 80.25 L 90.5 80.25", ElementFactory.Create("path", 10.5, 20.25).GetAttr("d"));
        }
        finally
        {
            // Restore the culture so later tests on this thread see the one they started with.
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }
}
