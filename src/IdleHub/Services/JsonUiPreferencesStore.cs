/*
 * Reads and writes the single UI preferences object as JSON. Load never throws: a missing file,
 * invalid JSON, a null result or an unsupported schema version all return a new UiPreferences.
 * Save creates the data folder and writes through AtomicFileWriter.
 */
using System.IO;
using System.Text.Json;
using IdleHub.Infrastructure;
using IdleHub.Models;

namespace IdleHub.Services;

public sealed class JsonUiPreferencesStore : IUiPreferencesStore
{
    /// <summary>
    /// Highest schema version Load accepts; files with a higher SchemaVersion are ignored.
    /// </summary>
    private const int CurrentSchemaVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly AppPathProvider _pathProvider;

    public JsonUiPreferencesStore(AppPathProvider pathProvider)
    {
        _pathProvider = pathProvider;
    }

    public UiPreferences Load()
    {
        if (!File.Exists(_pathProvider.UiPreferencesFilePath))
        {
            return new UiPreferences();
        }

        try
        {
            var json = File.ReadAllText(_pathProvider.UiPreferencesFilePath);
            var preferences = JsonSerializer.Deserialize<UiPreferences>(json, JsonOptions);
            // A file with SchemaVersion 2 or higher is not read, and defaults are returned
            // instead; versions 1 and below are returned as they were deserialized.
            if (preferences is null || preferences.SchemaVersion > CurrentSchemaVersion)
            {
                return new UiPreferences();
            }

            return preferences;
        }
        catch
        {
            return new UiPreferences();
        }
    }

    public void Save(UiPreferences preferences)
    {
        Directory.CreateDirectory(_pathProvider.DataPath);
        var json = JsonSerializer.Serialize(preferences, JsonOptions);
        AtomicFileWriter.WriteAllText(_pathProvider.UiPreferencesFilePath, json);
    }
}
