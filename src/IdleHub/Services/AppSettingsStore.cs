/*
 * Reads and writes the application settings as indented JSON in a file under the root folder given
 * by the path provider. Load never throws for a missing, unreadable or malformed file and falls
 * back to a fresh AppSettings. After a successful parse it replaces enum values that match no
 * member and drops slot data outside 1 to 4. Save creates the root folder first, so it can run
 * before any file exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using IdleHub.Infrastructure;
using IdleHub.Models;

namespace IdleHub.Services;

public sealed class AppSettingsStore
{
    private const string SettingsFileName = "settings.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly AppPathProvider _pathProvider;

    public AppSettingsStore(AppPathProvider pathProvider)
    {
        _pathProvider = pathProvider;
    }

    /// <summary>
    /// A missing file yields defaults without further disk access. Any exception in reading,
    /// parsing or the repairs below is swallowed by the bare catch and also yields defaults.
    /// </summary>
    public AppSettings Load()
    {
        var path = GetSettingsPath();

        if (!File.Exists(path))
        {
            return new AppSettings();
        }

        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions)
                ?? new AppSettings();

            // Enum.IsDefined catches numbers stored in the JSON that map to no member, so a stored
            // layout value of 99 becomes Single.
            if (!Enum.IsDefined(settings.WorkspaceLayout))
            {
                settings.WorkspaceLayout = WorkspaceLayoutMode.Single;
            }

            if (!Enum.IsDefined(settings.Theme))
            {
                settings.Theme = AppTheme.Dark;
            }

            if (!Enum.IsDefined(settings.CloseBehavior))
            {
                settings.CloseBehavior = CloseBehavior.Ask;
            }

            if (!Enum.IsDefined(settings.StartupBehavior))
            {
                settings.StartupBehavior = StartupBehavior.RestoreLastState;
            }

            settings.SlotAccounts ??= new Dictionary<int, string>();

            // Only slot keys 1 to 4 are kept, so for keys {1, 5} the dictionary is rebuilt holding
            // just key 1. The rebuild runs only when a bad key exists.
            if (settings.SlotAccounts.Keys.Any(key => key is < 1 or > 4))
            {
                settings.SlotAccounts = settings.SlotAccounts
                    .Where(pair => pair.Key is >= 1 and <= 4)
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
            }

            // An out-of-range active slot is cleared to null rather than clamped, so 0 and 7 both
            // end up as no active slot.
            if (settings.ActiveSlotNumber is { } activeSlot && activeSlot is < 1 or > 4)
            {
                settings.ActiveSlotNumber = null;
            }

            return settings;
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(_pathProvider.RootPath);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(GetSettingsPath(), json);
    }

    private string GetSettingsPath()
    {
        return Path.Combine(_pathProvider.RootPath, SettingsFileName);
    }
}
