/*
 * Keeps the theme choice in the settings store and applies it by swapping one merged resource
 * dictionary of the running application. System mode follows the Windows AppsUseLightTheme value.
 * ApplyTheme raises ThemeApplied after every swap, persisted or not.
 */
using System.Windows;
using IdleHub.Infrastructure;
using IdleHub.Models;
using Microsoft.Win32;

namespace IdleHub.Services;

/// <summary>
/// Loads and saves the theme preference and swaps the dark or light theme dictionary
/// into the application's resources.
/// </summary>
public sealed class ThemeService
{
    private const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private static readonly Uri DarkThemeUri = new("pack://application:,,,/IdleHub/Themes/DarkTheme.xaml");
    private static readonly Uri LightThemeUri = new("pack://application:,,,/IdleHub/Themes/LightTheme.xaml");

    private readonly AppSettingsStore _settingsStore;

    public ThemeService(AppPathProvider pathProvider)
    {
        _settingsStore = new AppSettingsStore(pathProvider);
    }

    public event EventHandler? ThemeApplied;

    public AppTheme LoadThemeMode() => _settingsStore.Load().Theme;

    public void ApplySavedTheme() => ApplyTheme(LoadThemeMode(), persistPreference: false);

    public AppTheme ResolveEffectiveTheme(AppTheme theme)
    {
        if (theme != AppTheme.System)
            return theme;

        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath);
        // Only a nonzero integer value picks Light. A missing key, a missing value or a
        // non-integer value resolves to Dark.
        return key?.GetValue("AppsUseLightTheme") is int useLight && useLight != 0 ? AppTheme.Light : AppTheme.Dark;
    }

    public void ApplyTheme(AppTheme theme, bool persistPreference)
    {
        // With persistPreference false, as in ApplySavedTheme, the settings are neither loaded nor
        // saved.
        if (persistPreference)
        {
            var settings = _settingsStore.Load();
            settings.Theme = theme;
            _settingsStore.Save(settings);
        }

        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var replacement = new ResourceDictionary
        {
            Source = ResolveEffectiveTheme(theme) == AppTheme.Light ? LightThemeUri : DarkThemeUri
        };
        // Matches the first merged dictionary whose source contains Themes/. Replacing it at the
        // same index keeps its precedence among the merged dictionaries; when there is no match,
        // the new one is appended.
        var current = dictionaries.FirstOrDefault(d => d.Source?.OriginalString.Contains("Themes/") == true);
        if (current is null)
            dictionaries.Add(replacement);
        else
            dictionaries[dictionaries.IndexOf(current)] = replacement;

        ThemeApplied?.Invoke(this, EventArgs.Empty);
    }
}
