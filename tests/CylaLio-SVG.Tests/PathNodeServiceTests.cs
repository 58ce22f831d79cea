using System.Reflection;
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
        // Every coordinate pair counts as a node, so a C adds two controls before its anchor, and
        // node indices count them.
        Assert.Equal(["anchor", "anchor", "control1", "control2", "anchor"],
            PathNodeService.ParseNodes(path).Select(n => n.Role));

        // Node 3 is the C's second control, 30 10.
        PathNodeService.UpdateNode(path, 3, 33, 44);

        Assert.Equal("M 0 0 L 10 0 C 20 0 33 44 40 10", path.GetAttr("d"));
    }

    [Fact]
    public void DeleteNode_RefusesToLeaveFewerThanTwoAnchors()
    {
        var path = Path("M 0 0 L 10 0");
        // A path must keep at least two anchors.
        Assert.False(PathNodeService.DeleteNode(path, 1));
        Assert.Equal("M 0 0 L 10 0", path.GetAttr("d"));
    }

    /// <summary>
    /// Deleting a curve's control or anchor drops the whole segment. Deleting node 0 makes the next
    /// anchor the new M. Implicit repeats become explicit Ls, and relative input is rewritten in
    /// absolute form.
    /// </summary>
    [Theory]
    [InlineData("M 0 0 L 10 0 L 20 0 L 30 0", 2, "M 0 0 L 10 0 L 30 0")]
    [InlineData("M 0 0 C 5 5 10 5 15 0 L 30 0", 1, "M 0 0 L 30 0")]
    [InlineData("M 0 0 C 5 5 10 5 15 0 L 30 0", 2, "M 0 0 L 30 0")]
    [InlineData("M 0 0 C 5 5 10 5 15 0 L 30 0", 3, "M 0 0 L 30 0")]
    [InlineData("M 0 0 L 10 0 L 20 0", 0, "M 10 0 L 20 0")]
    [InlineData("M 0 0 L 10 0 20 0 L 30 0", 1, "M 0 0 L 20 0 L 30 0")]
    [InlineData("m 5 5 l 10 0 l 0 10 l 5 5", 0, "M 15 5 L 15 15 L 20 20")]
    [InlineData("m 5 5 l 10 0 l 0 10 l 5 5", 2, "M 5 5 L 15 5 L 20 20")]
    public void DeleteNode_LeavesValidPathData(string d, int node, string expected)
    {
        var path = Path(d);
        Assert.True(PathNodeService.DeleteNode(path, node));
        Assert.Equal(expected, path.GetAttr("d"));
    }

    [Theory]
    [InlineData("M 0 10 Q 30 50 0 90 Q -30 50 0 10 Z", 0, 1, 11, "M 1 11 Q 30 50 0 90 Q -30 50 0 10 Z")]
    [InlineData("M 0 40 A 40 40 0 0 1 40 0", 0, 2, 42, "M 2 42 A 40 40 0 0 1 40 0")]
    [InlineData("m 5 5 l 10 0 l 0 10", 2, 20, 20, "M 5 5 L 15 5 L 20 20")]
    public void UpdateNode_KeepsOtherCommandsAndWritesAbsoluteLetters(string d, int node, double x, double y, string expected)
    {
        var path = Path(d);
        PathNodeService.UpdateNode(path, node, x, y);
        Assert.Equal(expected, path.GetAttr("d"));
    }

    /// <summary>
    /// After Z the current point is back at 10,10, so m 5 5 reaches 15,15 and l 1 0 reaches 16,15.
    /// The curve and arc cases end at 10,0 before l 10 0.
    /// </summary>
    [Theory]
    [InlineData("M 10 10 L 20 10 Z m 5 5 l 1 0", 16, 15)]
    [InlineData("M 0 0 Q 5 5 10 0 l 10 0", 20, 0)]
    [InlineData("M 0 0 a 5 5 0 0 1 10 0 l 10 0", 20, 0)]
    public void ParseNodes_RelativeNodesFollowTheCurrentPointPastCloseAndCurves(string d, double x, double y)
    {
        var last = PathNodeService.ParseNodes(Path(d))[^1];
        Assert.Equal((x, y), (last.X, last.Y));
    }

    [Theory]
    [InlineData("M 0 0 C 5 5 10 5 15 0 L 30 0", "M 0 0 C 5 5 10 5 15 0 L 99 99 L 30 0")]
    [InlineData("M 0 0 C 5 5 10 5 15 0 20 5 25 5 30 0", "M 0 0 C 5 5 10 5 15 0 L 99 99 C 20 5 25 5 30 0")]
    public void InsertAfterCurveAnchor_GoesRightAfterTheCurve(string d, string expected)
    {
        // InsertAnchorNear 要 WPF 的 Point，这里直接调它插入时用的方法
        var insert = typeof(PathNodeService).GetMethod("InsertLineAfterAnchorOrdinal", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The private method edits this token list in place.
        var tokens = d.Split(' ').ToList();

        // Ordinal 1 is the curve's end anchor 15 0. The new L goes after the curve's last pair,
        // and an implicit second curve gets its own C again.
        insert.Invoke(null, [tokens, 1, 99d, 99d]);

        Assert.Equal(expected, string.Join(" ", tokens));
    }
}
