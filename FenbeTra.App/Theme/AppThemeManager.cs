/*
 * Switches the app between a light and a dark theme by swapping a XAML resource dictionary into
 * the application's resources, then setting the Wpf.Ui theme and accent color. When a window is
 * passed, it gets the theme's entries directly and its Mica backdrop is refreshed.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace FenbeTra.App.Theme;

public static class AppThemeManager
{
    public static void Apply(AppThemeKind kind, Window? window = null)
    {
        var uri = kind == AppThemeKind.BlueprintLight
            ? "Theme/BlueprintLight.xaml"
            : "Theme/StudioDark.xaml";
        var resources = new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) };

        // Copy the merged dictionaries, except the previous app theme, into a new dictionary.
        var snapshot = new ResourceDictionary();
        foreach (var dictionary in Application.Current.Resources.MergedDictionaries)
        {
            // Theme dictionaries are recognized by file name, so only the new theme stays merged;
            // every other merged dictionary is kept.
            if (dictionary.Source?.OriginalString.EndsWith("StudioDark.xaml") is true
                || dictionary.Source?.OriginalString.EndsWith("BlueprintLight.xaml") is true)
                continue;
            snapshot.MergedDictionaries.Add(dictionary);
        }
        snapshot.MergedDictionaries.Add(resources);
        
        // Keys set directly on the old resources are copied too, so they survive the replacement
        // and still take precedence over merged dictionaries.
        foreach (DictionaryEntry entry in Application.Current.Resources)
        {
            snapshot[entry.Key] = entry.Value;
        }

        // Replace app resources wholesale.
        Application.Current.Resources = snapshot;

        var accentHex = kind == AppThemeKind.BlueprintLight ? "#0052CC" : "#F5A623";
        var accentColor = (Color)ColorConverter.ConvertFromString(accentHex)!;
        var appTheme = kind == AppThemeKind.BlueprintLight ? ApplicationTheme.Light : ApplicationTheme.Dark;
        ApplicationThemeManager.Apply(appTheme, WindowBackdropType.Mica, updateAccent: true);
        ApplicationAccentColorManager.Apply(accentColor, appTheme, false, false);

        if (window is not null)
        {
            // Setting the theme's keys directly on the window makes lookups from its controls find
            // the new values first.
            window.Resources.MergedDictionaries.Clear();
            // Apply the theme resources to the window itself.
            ApplicationThemeManager.Apply(window);
            foreach (DictionaryEntry entry in resources)
            {
                window.Resources[entry.Key] = entry.Value;
            }

            WindowBackgroundManager.UpdateBackground(window, appTheme, WindowBackdropType.Mica);
        }
    }

    /// <summary>
    /// Case-insensitive, e.g. "studiodark" parses to StudioDark; null returns false.
    /// </summary>
    public static bool TryParse(string? value, out AppThemeKind kind) =>
        Enum.TryParse(value, ignoreCase: true, out kind);
}
