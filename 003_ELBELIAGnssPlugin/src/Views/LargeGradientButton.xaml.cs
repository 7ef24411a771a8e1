/*
 * A button whose constructor gives it a one-pixel border in a fixed parsed colour. It adds two
 * dependency properties for its XAML template to read: a corner radius that defaults to 8 and a
 * text string that defaults to null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Interaction logic for LargeGradientButton.xaml
/// </summary>
public partial class LargeGradientButton : Button
{
    public LargeGradientButton()
    {
        InitializeComponent();

        // The pattern match sets the border brush only when the converter returns a Color;
        // otherwise the inherited brush stays.
        if (ColorConverter.ConvertFromString("#A7A9AC") is Color color)
        {
            BorderBrush = new SolidColorBrush(color);
        }
        BorderThickness = new Thickness(1.0);
    }

    #region DPs
    public static DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(LargeGradientButton), new PropertyMetadata(new CornerRadius(8.0)));

    public new CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public static DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(LargeGradientButton), new PropertyMetadata(null));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
    #endregion
}
