/*
 * These xUnit tests pin down how SvgSerializer turns SVG markup into an editor document, either
 * from a file through Load or from a string through Parse. They check the canvas settings read
 * from the root, the editor data- attributes that become underscore-prefixed element attributes,
 * the size fallback rules, and how defs are merged. Each test builds its SVG inline, so the
 * expected values can be traced straight from the markup.
 */
using System.Xml.Linq;
using CylaLio.Svg.Services;
using Xunit;

namespace CylaLio.Svg.Tests;

public class SvgSerializerTests
{
    [Fact]
    public void Load_ReadsDocumentSettingsAndEditorData()
    {
        // A GUID-based name keeps concurrent runs from sharing a file, and the finally block
        // removes it even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".svg");
        File.WriteAllText(path, """
            <svg xmlns="http://www.w3.org/2000/svg" width="100%" viewBox="0 0 300 200"
                 data-background-color="#112233" data-transparent-background="false" data-show-rulers="false"
                 data-guides='[{"Id":"g1","Vertical":true,"Position":42}]'>
              <rect data-editor-id="r1" x="1" y="2" width="3" height="4" data-rot="30"
                    data-fill-mode="linear" data-grad-c1="#ff0000" data-grad-c2="#0000ff" data-grad-angle="45"
                    data-shadow="1" data-shadow-dx="5" data-blur="3" filter="url(#old)"/>
              <circle cx="5" cy="5" r="2" transform="translate(10,20)"/>
              <text x="0" y="10">你好</text>
              <g data-editor-id="grp"><rect/><ellipse/></g>
            </svg>
            """);
        try
        {
            var doc = SvgSerializer.Load(path);

            // The width of 100% gives no usable number, so both dimensions are expected to come
            // from the viewBox's last two values.
            Assert.Equal((300d, 200d), (doc.Width, doc.Height));
            Assert.Equal("#112233", doc.BackgroundColor);
            Assert.False(doc.TransparentBackground);
            Assert.False(doc.ShowRulers);
            var guide = Assert.Single(doc.Guides);
            Assert.Equal(("g1", true, 42d), (guide.Id, guide.Vertical, guide.Position));

            Assert.Equal(["rect", "circle", "text", "g"], doc.Elements.Select(e => e.Type));
            var rect = doc.Elements[0];
            Assert.Equal("r1", rect.Id);
            Assert.Equal(30, rect.GetDouble("_rot"));
            Assert.Equal(("linear", "#ff0000", "#0000ff", 45d),
                (rect.GetAttr("_fillMode"), rect.GetAttr("_gradC1"), rect.GetAttr("_gradC2"), rect.GetDouble("_gradAngle")));
            Assert.Equal(("1", 5d, 3d), (rect.GetAttr("_shadow"), rect.GetDouble("_shadowDx"), rect.GetDouble("_blur")));
            // Once mapped to underscore keys, the data- attributes and the raw filter and
            // transform must not stay on the element.
            Assert.DoesNotContain(rect.Attributes.Keys, k => k.StartsWith("data-") || k is "filter" or "transform");

            Assert.Equal("translate(10,20)", doc.Elements[1].GetAttr("_transform"));
            Assert.Equal("你好", doc.Elements[2].GetAttr("_text"));
            Assert.Equal(["rect", "ellipse"], doc.Elements[3].Children.Select(c => c.Type));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Parse_SizeFallsBackToViewBoxThenDefault_AndRejectsNonSvgRoot()
    {
        // The px suffix still yields 120, but 50% does not, so the height falls back to the fourth
        // comma-separated viewBox value, 90.
        var sized = SvgSerializer.Parse("<svg width='120px' height='50%' viewBox='0,0,300,90'/>");
        Assert.Equal((120d, 90d), (sized.Width, sized.Height));

        // With no size and no viewBox, the 800 by 600 default applies, and both flags default to
        // true.
        var bare = SvgSerializer.Parse("<svg/>");
        Assert.Equal((800d, 600d), (bare.Width, bare.Height));
        Assert.True(bare.TransparentBackground);
        Assert.True(bare.ShowRulers);

        Assert.Throws<InvalidOperationException>(() => SvgSerializer.Parse("<html/>"));
    }

    [Fact]
    public void Parse_KeepsTheOwnTransformOfAnElementSavedWithEditorRotation()
    {
        // The stored transform mixes the element's own translate with the editor rotation, and
        // data-transform keeps only the own part.
        var doc = SvgSerializer.Parse("""
            <svg><rect transform="translate(10,20) rotate(30 5 5)" data-rot="30" data-transform="translate(10,20)"/></svg>
            """);
        var rect = Assert.Single(doc.Elements);
        Assert.Equal(("translate(10,20)", 30d), (rect.GetAttr("_transform"), rect.GetDouble("_rot")));
        Assert.DoesNotContain(rect.Attributes.Keys, k => k is "transform" or "data-transform");
    }

    [Fact]
    public void Parse_KeepsEveryDefsAddsTheArrowMarkers_AndKeepsAttributeNamespaces()
    {
        var doc = SvgSerializer.Parse("""
            <svg xmlns="http://www.w3.org/2000/svg" xmlns:xlink="http://www.w3.org/1999/xlink">
              <defs><linearGradient id="a"/></defs>
              <defs><radialGradient id="b"/></defs>
              <use xlink:href="#a"/>
            </svg>
            """);

        // Both source defs blocks are expected to merge into one entry in document order, followed
        // by the two arrow markers.
        var defs = XElement.Parse(doc.DefsXml["defs"]);
        Assert.Equal(["a", "b", "arrow-end", "arrow-start"], defs.Elements().Select(e => e.Attribute("id")?.Value));
        var (key, value) = Assert.Single(Assert.Single(doc.Elements).Attributes);
        // The key is the expanded XName string, so casting it back compares namespace and local
        // name together.
        Assert.Equal(((XNamespace)"http://www.w3.org/1999/xlink" + "href", "#a"), ((XName)key, value));
    }
}
