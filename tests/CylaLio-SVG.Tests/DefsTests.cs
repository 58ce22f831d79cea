using System.Xml.Linq;
using CylaLio.Svg.Models;
using CylaLio.Svg.Services;
using Xunit;

namespace CylaLio.Svg.Tests;

public class DefsTests
{
    static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    [Fact]
    public void GradientAndFilterDefs_AreWrittenAndReferenced()
    {
        var m = ElementFactory.Create("rect", 0, 0);
        m.SetAttr("_fillMode", "radial");
        m.SetAttr("_gradC1", "#ff0000");
        m.SetAttr("_shadow", "1");
        m.SetDouble("_blur", 2);
        var defs = new XElement(Svg + "defs");

        GradientHelper.EmitGradientDefs(defs, m);
        FilterHelper.EmitFilterDefs(defs, m);
        // This is a second call on purpose. The Single check below proves that emitting again adds
        // no duplicate gradient.
        GradientHelper.EmitGradientDefs(defs, m);

        var gradient = Assert.Single(defs.Elements(Svg + "radialGradient"));
        // The helper rewrites fill to point at the gradient it emitted, so the url must carry that
        // element's own id.
        Assert.Equal($"url(#{gradient.Attribute("id")!.Value})", m.GetAttr("fill"));
        Assert.Equal("#ff0000", gradient.Elements(Svg + "stop").First().Attribute("stop-color")!.Value);
        var filter = Assert.Single(defs.Elements(Svg + "filter"));
        Assert.Equal($"url(#{filter.Attribute("id")!.Value})", m.GetAttr("filter"));
        Assert.NotNull(filter.Element(Svg + "feGaussianBlur"));
        Assert.NotNull(filter.Element(Svg + "feDropShadow"));
    }

    [Fact]
    public void RadialGradientWithDefaultColours_SavesTheSameFirstColourInDefsAndData()
    {
        var m = ElementFactory.Create("rect", 0, 0);
        m.SetAttr("_fillMode", "radial");
        var defs = new XElement(Svg + "defs");
        var saved = new XElement(Svg + "rect");

        GradientHelper.EmitGradientDefs(defs, m);
        GradientHelper.EmitDataAttributes(saved, m);

        // _gradC1 is never set here. Whatever default colour the defs use must be the same one
        // written to data-grad-c1.
        Assert.Equal(defs.Descendants(Svg + "stop").First().Attribute("stop-color")!.Value, saved.Attribute("data-grad-c1")!.Value);
    }

    [Fact]
    public void SolidFill_WritesNoGradient()
    {
        var m = ElementFactory.Create("rect", 0, 0);
        var defs = new XElement(Svg + "defs");
        GradientHelper.EmitGradientDefs(defs, m);
        FilterHelper.EmitFilterDefs(defs, m);
        Assert.Empty(defs.Elements());
        // With a solid fill, neither helper adds anything, and the fill from the factory is left
        // as it was.
        Assert.Equal("#cce5ff", m.GetAttr("fill"));
    }
}
