/*
 * Rasterizes the design for export. ExportJpeg and ExportGif size a pixel grid from the document's
 * width and height times scale, have Render draw a caller-supplied element into it, and encode
 * that single frame to a file. RenderDocumentToBitmap instead builds a new Grid and Canvas
 * off-screen and fills them through SvgRenderer.RenderToCanvas. Every bitmap is frozen before it
 * is returned.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using CylaLio.Svg.Models;

namespace CylaLio.Svg.Services;

public static class ExportService
{
    public static void ExportJpeg(FrameworkElement surface, SvgDocumentModel doc, string path, double scale = 1.0)
    {
        // Pixel sizes truncate: width 800 at scale 1.5 gives 1200, and 333.7 would give 333.
        int w = (int)(doc.Width * scale);
        int h = (int)(doc.Height * scale);
        var bmp = Render(surface, w, h, transparent: false);
        var enc = new JpegBitmapEncoder { QualityLevel = 95 };
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    public static void ExportGif(FrameworkElement surface, SvgDocumentModel doc, string path, double scale = 1.0)
    {
        int w = (int)(doc.Width * scale);
        int h = (int)(doc.Height * scale);
        var bmp = Render(surface, w, h, transparent: true);
        var enc = new GifBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    static RenderTargetBitmap Render(FrameworkElement surface, int w, int h, bool transparent)
    {
        // JPEG 没有透明通道：没有自己背景的画面先垫白底，渲染完再撤掉
        Panel? whitened = null;
        if (!transparent && surface is Panel { Background: null } panel)
            (whitened = panel).Background = Brushes.White;
        surface.Measure(new Size(w, h));
        surface.Arrange(new Rect(0, 0, w, h));
        surface.UpdateLayout();
        // The DPI stretches the surface's laid-out size onto the pixel grid. A surface fixed at
        // 800 wide with w of 1600 gets 192 DPI, so its 800 DIPs fill 1600 pixels. Math.Max keeps a
        // zero-size surface from dividing by zero.
        var dpiX = 96.0 * (w / Math.Max(1, surface.ActualWidth));
        var dpiY = 96.0 * (h / Math.Max(1, surface.ActualHeight));
        var rtb = new RenderTargetBitmap(w, h, dpiX, dpiY, PixelFormats.Pbgra32);
        rtb.Render(surface);
        // The background is reset only when this method set it, so a panel that had its own
        // background keeps it.
        if (whitened != null) whitened.Background = null;
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Renders the document off-screen and returns a frozen RenderTargetBitmap.
    /// </summary>
    public static BitmapSource RenderDocumentToBitmap(SvgDocumentModel doc, double scale, bool forceOpaqueWhite = false)
    {
        // Precedence runs forceOpaqueWhite, then the document's transparent flag, then its colour
        // string. A string the converter rejects falls back to white.
        Brush bg;
        if (forceOpaqueWhite)
            bg = Brushes.White;
        else if (doc.TransparentBackground)
            bg = Brushes.Transparent;
        else
        {
            try { bg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(doc.BackgroundColor)); }
            catch { bg = Brushes.White; }
        }

        var root = new Grid { Width = doc.Width * scale, Height = doc.Height * scale, Background = bg };
        var surface = new Canvas { Width = doc.Width * scale, Height = doc.Height * scale };
        if (scale != 1.0)
            surface.LayoutTransform = new ScaleTransform(scale, scale);
        root.Children.Add(surface);

        SvgRenderer.RenderToCanvas(surface, doc);

        root.Measure(new Size(root.Width, root.Height));
        root.Arrange(new Rect(0, 0, root.Width, root.Height));
        root.UpdateLayout();

        // At a fixed 96 DPI one DIP is one pixel. The cast truncates fractional sizes.
        var rtb = new RenderTargetBitmap((int)root.Width, (int)root.Height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(root);
        rtb.Freeze();
        return rtb;
    }
}
