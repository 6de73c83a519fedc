/*
 * Stores account groups as an indented JSON array in the groups file. LoadGroups reads the file,
 * deserializes it with case-insensitive property names and cleans the list through
 * NormalizeGroups. A missing file, a failed read or invalid JSON all give an empty list, and the
 * cleaned list is not written back. SaveGroups creates the data folder and writes through
 * AtomicFileWriter.
 */
using System.IO;
using System.Text.Json;
using IdleHub.Infrastructure;
using IdleHub.Models;

namespace IdleHub.Services;

public sealed class JsonAccountGroupStore : IAccountGroupStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly AppPathProvider _pathProvider;

    public JsonAccountGroupStore(AppPathProvider pathProvider)
    {
        _pathProvider = pathProvider;
    }

    public IReadOnlyList<AccountGroup> LoadGroups()
    {
        if (!File.Exists(_pathProvider.AccountGroupsFilePath))
        {
            return Array.Empty<AccountGroup>();
        }

        try
        {
            var json = File.ReadAllText(_pathProvider.AccountGroupsFilePath);
            var groups = JsonSerializer.Deserialize<List<AccountGroup>>(json, JsonOptions) ?? [];
            return NormalizeGroups(groups);
        }
        catch
        {
            return Array.Empty<AccountGroup>();
        }
    }

    public void SaveGroups(IEnumerable<AccountGroup> groups)
    {
        Directory.CreateDirectory(_pathProvider.DataPath);
        var json = JsonSerializer.Serialize(groups, JsonOptions);
        AtomicFileWriter.WriteAllText(_pathProvider.AccountGroupsFilePath, json);
    }

    private static List<AccountGroup> NormalizeGroups(List<AccountGroup> groups)
    {
        var normalized = new List<AccountGroup>();
        // Taken ids, compared without case, so a repeated id is replaced: if two groups share one
        // GUID, the first keeps it and the second gets a new one.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            if (string.IsNullOrWhiteSpace(group.Name))
            {
                continue;
            }

            var id = group.Id?.Trim();
            // used.Add inside the condition both tests and records the id: it returns false for a
            // repeat, which sends that group to a fresh GUID.
            group.Id = Guid.TryParse(id, out _) && used.Add(id!) ? id! : Guid.NewGuid().ToString("D");
            used.Add(group.Id);
            group.Name = group.Name.Trim();

            // A missing CreatedAt becomes the current time, and a missing UpdatedAt then copies
            // CreatedAt, so the two start out equal.
            if (group.CreatedAt == default)
            {
                group.CreatedAt = DateTimeOffset.UtcNow;
            }

            if (group.UpdatedAt == default)
            {
                group.UpdatedAt = group.CreatedAt;
            }

            normalized.Add(group);
        }

        return normalized;
    }
}
