/*
 * Shows a dialog with fixed company profile text and an optional logo read from the application
 * folder, sends hyperlink clicks to the branding helper, and closes on OK.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using CylaLio.Svg.Branding;

namespace CylaLio.Svg.Dialogs;

public partial class CompanyProfileWindow : Window
{
    public CompanyProfileWindow()
    {
        // Must run first, because ProfileText and LogoImage are created from the XAML here.
        InitializeComponent();
        ProfileText.Text = CompanyBranding.CompanyProfilePlainText;
        TryLoadLogo();
    }

    private void TryLoadLogo()
    {
        // Resolved against the executable's folder, not the working directory.
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.ico");
        if (!File.Exists(path))
            return;
        try
        {
            LogoImage.Source = BitmapFrame.Create(new Uri(path, UriKind.Absolute));
        }
        catch
        {
            /* 图标不可读时跳过 */
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        CompanyBranding.OpenLink(e.Uri.ToString());
        // Marking the event handled stops it from bubbling further.
        e.Handled = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
