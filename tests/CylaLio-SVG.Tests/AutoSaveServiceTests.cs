using CylaLio.Svg.Models;
using CylaLio.Svg.Services;
using Xunit;

namespace CylaLio.Svg.Tests;

public class AutoSaveServiceTests
{
    [Fact]
    public void SaveDraft_ThenLoadDraft_GivesTheDocumentBack()
    {
        // 草稿写到临时目录，不碰用户的真实草稿
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        var group = ElementFactory.Create("labelBox", 5, 6);
        // Locked is set on the group so the round trip has to carry a value assigned here, not one
        // left as created.
        group.Locked = true;
        var doc = new SvgDocumentModel
        {
            Width = 321, Height = 123, TransparentBackground = false, BackgroundColor = "#ABCDEF", ShowRulers = false,
            Elements = [ElementFactory.Create("star", 1, 2), group],
            Guides = [new GuideLineModel { Vertical = true, Position = 15 }],
        };

        AutoSaveService.SaveDraft(doc);
        var back = AutoSaveService.LoadDraft();

        Assert.NotNull(back);
        Assert.Equal((321d, 123d, false, "#ABCDEF", false),
            (back.Width, back.Height, back.TransparentBackground, back.BackgroundColor, back.ShowRulers));
        Assert.Equal(doc.Elements.Select(e => (e.Id, e.Type, e.DisplayName, e.Locked)),
            back.Elements.Select(e => (e.Id, e.Type, e.DisplayName, e.Locked)));
        Assert.Equal(doc.Elements[0].Attributes, back.Elements[0].Attributes);
        // Children are compared only by their _text, which is enough to show the group's children
        // came back in order.
        Assert.Equal(group.Children.Select(c => c.GetAttr("_text")), back.Elements[1].Children.Select(c => c.GetAttr("_text")));
        var guide = Assert.Single(back.Guides);
        Assert.Equal((doc.Guides[0].Id, true, 15d), (guide.Id, guide.Vertical, guide.Position));
    }
}
