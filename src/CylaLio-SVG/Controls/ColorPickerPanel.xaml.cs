/*
 * A WPF color picker offers a grid of preset swatches, a hex text box and three RGB sliders, and
 * all of them feed into SetColor. SetColor stores the value, refreshes the preview and the
 * controls, and can raise ColorChanged. The literal "none" stands for no color: it shows a
 * transparent preview and leaves the sliders as they are. A guard flag stops slider changes made
 * by SetColor from coming back into it through the slider handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CylaLio.Svg.Controls;

public partial class ColorPickerPanel : UserControl
{
    // 预设调色板
    public static readonly string[] PresetColors = new[]
    {
        // 灰度系列
        "#000000", "#333333", "#666666", "#999999", "#CCCCCC", "#FFFFFF",
        // 30度色相环（12色）
        "#FF0000", "#FF6600", "#FFCC00", "#FFFF00", "#99CC00", "#009900",
        "#00CCFF", "#0066FF", "#0000FF", "#6600CC", "#CC00CC", "#FF0099",
        // 4色高亮色（浅色区轻量强调）
        "#CCE5FF", "#FFE5A0", "#E0F0FF", "#FFCCCC",
        // 无色与默认色
        "none", "#007ACC",
    };

    /// <summary>
    /// Set while SetColor writes the sliders, so RgbSlider_ValueChanged ignores those changes
    /// instead of building a hex string and firing ColorChanged for each one.
    /// </summary>
    private bool _updatingSliders;

    public event Action<string>? ColorChanged;

    public string CurrentColor
    {
        get => _current;
        // Setting the property updates the display but never raises ColorChanged; only user
        // actions pass true.
        set => SetColor(value, false);
    }
    private string _current = "#000000";

    public ColorPickerPanel()
    {
        InitializeComponent();
        BuildPresetGrid();
        SetColor("#007ACC", false);
    }

    private void BuildPresetGrid()
    {
        PresetGrid.Children.Clear();
        foreach (var hex in PresetColors)
        {
            var border = new Border
            {
                Width = 28, Height = 28,
                Margin = new Thickness(2),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = hex,
                Tag = hex,
            };

            border.Background = hex == "none"
                ? Brushes.Transparent
                : new SolidColorBrush(ParseWpfColor(hex));

            if (hex == "none")
            {
                border.Child = new TextBlock
                {
                    Text = "无",
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }

            // The lambda captures this loop's hex, so each swatch reports its own value.
            border.MouseLeftButtonUp += (_, _) =>
            {
                SetColor(hex, true);
            };

            PresetGrid.Children.Add(border);
        }
    }

    public void SetColor(string hex, bool fireEvent)
    {
        _current = hex;
        if (hex == "none")
        {
            PreviewBorder.Background = Brushes.Transparent;
            PreviewBorder.BorderBrush = Brushes.Gray;
        }
        else
        {
            var color = ParseWpfColor(hex);
            PreviewBorder.Background = new SolidColorBrush(color);
            PreviewBorder.BorderBrush = Brushes.Black;

            // Without this flag, each of the three assignments would trigger the slider handler.
            // It would read partly updated sliders, such as the new R with the old G and B, and
            // overwrite _current.
            _updatingSliders = true;
            SliderR.Value = color.R;
            SliderG.Value = color.G;
            SliderB.Value = color.B;
            _updatingSliders = false;
        }
        // The box shows the string as given, so "#ff0000" stays lowercase.
        HexBox.Text = hex;

        if (fireEvent)
            ColorChanged?.Invoke(hex);
    }

    private void HexBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var text = HexBox.Text.Trim();
        // Text that is neither "none" nor starts with '#' is ignored and stays in the box as
        // typed.
        if (text == "none" || text.StartsWith('#'))
        {
            // 解析不了的颜色不采用，框里恢复当前颜色
            try { if (text != "none") ColorConverter.ConvertFromString(text); }
            catch { HexBox.Text = _current; return; }
            SetColor(text, true);
        }
    }

    private void RgbSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingSliders) return;
        var r = (int)SliderR.Value;
        var g = (int)SliderG.Value;
        var b = (int)SliderB.Value;
        // Each channel becomes two uppercase hex digits; for example, 255, 102, 0 gives "#FF6600".
        var hex = $"#{r:X2}{g:X2}{b:X2}";
        SetColor(hex, true);
    }

    private static Color ParseWpfColor(string hex)
    {
        try
        {
            // A string that cannot be parsed falls back to black instead of throwing.
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return Colors.Black;
        }
    }
}
