using CylaLio.Svg.Models;
using CylaLio.Svg.Services;
using Xunit;

namespace CylaLio.Svg.Tests;

public class LayerOrderServiceTests
{
    static SvgDocumentModel Doc(params string[] ids) =>
        new() { Elements = ids.Select(id => new SvgElementModel { Id = id }).ToList() };

    /// <summary>
    /// The list runs back to front: BringToFront moves an id to the end.
    /// </summary>
    static string Order(SvgDocumentModel doc) => string.Concat(doc.Elements.Select(e => e.Id));

    [Fact]
    public void FrontBackUpDown_MoveOneStepOrToTheEnd_AndRefuseAtTheEnds()
    {
        var doc = Doc("a", "b", "c", "d");
        Assert.True(LayerOrderService.BringToFront(doc, "b"));
        Assert.Equal("acdb", Order(doc));
        Assert.True(LayerOrderService.SendToBack(doc, "d"));
        Assert.Equal("dacb", Order(doc));
        // Moving up swaps with the next element only: dacb becomes dcab.
        Assert.True(LayerOrderService.MoveUp(doc, "a"));
        Assert.Equal("dcab", Order(doc));
        Assert.True(LayerOrderService.MoveDown(doc, "a"));
        Assert.Equal("dacb", Order(doc));

        // Each refusal returns false and leaves the order as it was, checked below.
        Assert.False(LayerOrderService.BringToFront(doc, "b"));
        Assert.False(LayerOrderService.MoveUp(doc, "b"));
        Assert.False(LayerOrderService.SendToBack(doc, "d"));
        Assert.False(LayerOrderService.MoveDown(doc, "d"));
        Assert.False(LayerOrderService.MoveUp(doc, "missing"));
        Assert.Equal("dacb", Order(doc));
    }

    [Fact]
    public void ReorderRelative_PutsTheLayerBeforeOrAfterTheTarget()
    {
        var doc = Doc("a", "b", "c", "d");
        // insertAfter true puts a right after c, giving bcad. False puts d before b, giving dbca.
        Assert.True(LayerOrderService.ReorderRelative(doc, "a", "c", insertAfter: true));
        Assert.Equal("bcad", Order(doc));
        Assert.True(LayerOrderService.ReorderRelative(doc, "d", "b", insertAfter: false));
        Assert.Equal("dbca", Order(doc));
        // Placing a layer relative to itself is refused.
        Assert.False(LayerOrderService.ReorderRelative(doc, "d", "d", insertAfter: true));
    }
}
