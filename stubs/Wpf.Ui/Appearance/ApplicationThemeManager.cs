// Stand-in for WPF-UI (Wpf.Ui), which is not served here: the theme managers that FenbeTra calls,
// setting plain window background, foreground and accent brushes for the light or dark theme.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Dark,
    Light,
}

public static class ApplicationThemeManager
{
    private static ApplicationTheme _current = ApplicationTheme.Light;

    /// <summary>Puts the theme's base brushes into the application's resources.</summary>
    public static void Apply(ApplicationTheme theme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
    {
        // This stub ignores backgroundEffect; WPF-UI also applies it as the window backdrop.
        _current = theme;
        if (Application.Current is not { } application)
        {
            return;
        }

        var dark = theme == ApplicationTheme.Dark;
        application.Resources["ApplicationBackgroundBrush"] = Frozen(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        application.Resources["TextFillColorPrimaryBrush"] = Frozen(dark ? Colors.White : Color.FromRgb(0x1B, 0x1B, 0x1B));
        if (updateAccent)
        {
            ApplicationAccentColorManager.Apply(dark ? Color.FromRgb(0x60, 0xCD, 0xFF) : Color.FromRgb(0x00, 0x5F, 0xB8), theme);
        }
    }

    /// <summary>Gives the window the current theme's background and foreground.</summary>
    public static void Apply(FrameworkElement frameworkElement)
    {
        if (frameworkElement is Window window)
        {
            WindowBackgroundManager.UpdateBackground(window, _current, WindowBackdropType.None);
        }
    }

    internal static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

public static class ApplicationAccentColorManager
{
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light, bool systemGlassColor = false, bool systemAccentUpdate = false)
    {
        if (Application.Current is not { } application)
        {
            return;
        }

        // The stub sets only these two keys and ignores the theme, glass and update arguments,
        // while WPF-UI also derives lighter and darker accent shades from the colour.
        application.Resources["SystemAccentColor"] = systemAccent;
        application.Resources["AccentFillColorDefaultBrush"] = ApplicationThemeManager.Frozen(systemAccent);
    }
}

public static class WindowBackgroundManager
{
    public static void UpdateBackground(Window? window, ApplicationTheme applicationTheme, WindowBackdropType backdrop)
    {
        if (window is null)
        {
            return;
        }

        var dark = applicationTheme == ApplicationTheme.Dark;
        window.Background = ApplicationThemeManager.Frozen(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        window.Foreground = ApplicationThemeManager.Frozen(dark ? Colors.White : Color.FromRgb(0x1B, 0x1B, 0x1B));
    }
}
