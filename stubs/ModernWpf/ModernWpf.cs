// Stand-in for the ModernWpfUI theming package, which the package registry here does not serve.
// It holds only what UnZipTool.App calls: the theme and accent settings and the window-style
// attached property. Nothing is restyled; windows keep the plain WPF look.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf")]

namespace ModernWpf;

public enum ApplicationTheme
{
    Light,
    Dark,
}

/// <summary>The application-wide theme choice that App.OnStartup sets.</summary>
public sealed class ThemeManager
{
    public static ThemeManager Current { get; } = new();

    private ThemeManager()
    {
    }

    public ApplicationTheme? ApplicationTheme { get; set; }

    public Color? AccentColor { get; set; }
}

/// <summary>Carries the UseModernWindowStyle flag that MainWindow.xaml sets.</summary>
public static class WindowHelper
{
    public static readonly DependencyProperty UseModernWindowStyleProperty =
        DependencyProperty.RegisterAttached(
            "UseModernWindowStyle", typeof(bool), typeof(WindowHelper), new PropertyMetadata(false));

    public static bool GetUseModernWindowStyle(Window window) => (bool)window.GetValue(UseModernWindowStyleProperty);

    public static void SetUseModernWindowStyle(Window window, bool value) => window.SetValue(UseModernWindowStyleProperty, value);
}
