/*
 * Code-behind for the about dialog. The constructor builds the window and then tries to show
 * logo.ico from the application folder. Hyperlink clicks go to CompanyBranding.OpenLink, and OK
 * closes the window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using CylaLio.Svg.Branding;

namespace CylaLio.Svg.Dialogs;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        // This must run after InitializeComponent, since LogoImage exists only once the XAML is
        // loaded.
        TryLoadLogo();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        CompanyBranding.OpenLink(e.Uri.ToString());
        e.Handled = true;
    }

    private void TryLoadLogo()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "logo.ico");
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            LogoImage.Source = BitmapFrame.Create(new Uri(path, UriKind.Absolute));
        }
        catch
        {
            // ignore optional logo decode issues
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
