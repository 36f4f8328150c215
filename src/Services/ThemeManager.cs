using System.Collections;
using System.Windows;
using Microsoft.Win32;

namespace Lupa.Services;

/// <summary>
/// Copies the brushes of the LightTheme or DarkTheme dictionary (App.xaml) into the application's
/// resources, where every DynamicResource picks them up.
/// </summary>
public static class ThemeManager
{
    private const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public static event EventHandler? Changed;

    public static void Apply(AppTheme theme)
    {
        var isDark = theme == AppTheme.Dark || theme == AppTheme.System && !IsSystemLight();
        var resources = Application.Current.Resources;
        foreach (DictionaryEntry entry in (ResourceDictionary)resources[isDark ? "DarkTheme" : "LightTheme"])
            resources[entry.Key] = entry.Value;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Windows writes 0 there for dark apps; a missing value counts as light.
    /// </summary>
    private static bool IsSystemLight()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath);
        return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
    }
}
