/*
 * Applies shared typography when the application starts, then publishes the font family and a
 * minimum font size as resources.
 */
using System.Windows;
using CylaLio.Svg.Branding;

namespace CylaLio.Svg;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        UiTypography.ApplyToApplication(this);
        Resources["DefaultFontFamily"] = UiTypography.FontFamily;
        // The d suffix stores a double, the type WPF uses for font sizes.
        Resources["MinFontSize"] = 16d;
    }
}
