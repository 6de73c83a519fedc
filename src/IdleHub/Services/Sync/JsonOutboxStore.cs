/*
 * Persists the sync outbox, the list of pending operations, as an indented JSON array at the
 * outbox file path. Load returns an empty list when the file is missing, when reading or parsing
 * throws for any reason, or when the JSON is a literal null. As a result, a damaged file yields an
 * empty queue instead of an error. Save creates the data directory first and then writes through
 * AtomicFileWriter.
 */
using System.IO;
using System.Text.Json;
using IdleHub.Infrastructure;

namespace IdleHub.Services.Sync;

public sealed class JsonOutboxStore : IOutboxStore
{
    /// <summary>
    /// Case-insensitive property matching lets files with differently cased names still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private AppPathProvider pathProvider;

    public JsonOutboxStore(AppPathProvider pathProvider)
    {
        this.pathProvider = pathProvider;
    }

    public IReadOnlyList<OutboxOperation> Load()
    {
        if (!File.Exists(pathProvider.OutboxFilePath))
        {
            return Array.Empty<OutboxOperation>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<OutboxOperation>>(
                       File.ReadAllText(pathProvider.OutboxFilePath),
                       JsonOptions)
                   ?? [];
        }
        catch
        {
            return Array.Empty<OutboxOperation>();
        }
    }

    public void Save(IEnumerable<OutboxOperation> operations)
    {
        Directory.CreateDirectory(pathProvider.DataPath);
        var json = JsonSerializer.Serialize(operations, JsonOptions);
        AtomicFileWriter.WriteAllText(pathProvider.OutboxFilePath, json);
    }
}
