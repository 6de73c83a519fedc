/*
 * Reads and writes the single SyncState record as indented JSON at the sync-state file path. Load
 * falls back to a fresh default SyncState in four cases: the file is missing, reading or parsing
 * throws, the JSON deserializes to null, or the stored SchemaVersion is newer than this code
 * understands. Save creates the data directory and writes through AtomicFileWriter.
 */
using System.IO;
using System.Text.Json;
using IdleHub.Infrastructure;

namespace IdleHub.Services.Sync;

public sealed class JsonSyncStateStore : ISyncStateStore
{
    /// <summary>
    /// Highest schema version this code reads; a stored SchemaVersion of 2 or more is discarded in
    /// favour of defaults, while 1 or lower is returned as read.
    /// </summary>
    private const int CurrentSchemaVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly AppPathProvider _pathProvider;

    public JsonSyncStateStore(AppPathProvider pathProvider)
    {
        _pathProvider = pathProvider;
    }

    public SyncState Load()
    {
        if (!File.Exists(_pathProvider.SyncStateFilePath))
        {
            return new SyncState();
        }

        try
        {
            var state = JsonSerializer.Deserialize<SyncState>(File.ReadAllText(_pathProvider.SyncStateFilePath), JsonOptions);
            // A newer schema may carry fields this code would silently drop on the next Save, so
            // defaults are used instead.
            if (state is null || state.SchemaVersion > CurrentSchemaVersion)
            {
                return new SyncState();
            }

            return state;
        }
        catch
        {
            return new SyncState();
        }
    }

    public void Save(SyncState state)
    {
        Directory.CreateDirectory(_pathProvider.DataPath);
        var json = JsonSerializer.Serialize(state, JsonOptions);
        AtomicFileWriter.WriteAllText(_pathProvider.SyncStateFilePath, json);
    }
}
