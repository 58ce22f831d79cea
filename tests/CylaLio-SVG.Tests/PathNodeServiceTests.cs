using CylaLio.Svg.Models;
using CylaLio.Svg.Services;
using Xunit;

namespace CylaLio.Svg.Tests;

public class PathNodeServiceTests
{
    static SvgElementModel Path(string d)
    {
        var m = new SvgElementModel { Type = "path" };
        m.SetAttr("d", d);
        return m;
    }

    [Fact]
    public void UpdateNode_MovesTheChosenNodeOnly()
    {
        var path = Path("M 0 0 L 10 0 C 20 0 30 10 40 10");
        Assert.Equal(["anchor", "anchor", "control1", "control2", "anchor"],
            PathNodeService.ParseNodes(path).Select(n => n.Role));

        PathNodeService.UpdateNode(path, 3, 33, 44);

        Assert.Equal("M 0 0 L 10 0 C 20 0 33 44 40 10", path.GetAttr("d"));
    }

    [Fact]
    public void DeleteNode_RefusesToLeaveFewerThanTwoAnchors()
    {
        var path = Path("M 0 0 L 10 0");
        Assert.False(PathNodeService.DeleteNode(path, 1));
        Assert.Equal("M 0 0 L 10 0", path.GetAttr("d"));
    }
}
