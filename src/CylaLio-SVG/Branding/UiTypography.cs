/*
 * Keeps one shared interface font and makes it the default for every window by overriding font
 * metadata at startup.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CylaLio.Svg.Branding;

/// <summary>界面字体：能显示中文的 Windows 字体，所有窗口（含对话框）统一使用。</summary>
public static class UiTypography
{
    public static FontFamily FontFamily { get; } = new("Microsoft YaHei UI");

    /// <summary>让应用内每个窗口默认使用界面字体；只在启动时调用一次。</summary>
    public static void ApplyToApplication(Application app)
    {
        // OverrideMetadata throws if called twice for the same type, which is why this runs only
        // once.
        TextElement.FontFamilyProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(FontFamily));
    }
}
