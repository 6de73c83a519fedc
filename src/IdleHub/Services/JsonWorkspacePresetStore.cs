using System.IO;
using System.Text.Json;
using IdleHub.Infrastructure;
using IdleHub.Models;

namespace IdleHub.Services;

public sealed class JsonWorkspacePresetStore : IWorkspacePresetStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly AppPathProvider _pathProvider;

    public JsonWorkspacePresetStore(AppPathProvider pathProvider)
    {
        _pathProvider = pathProvider;
    }

    public IReadOnlyList<WorkspacePreset> LoadWorkspaces()
    {
        // Missing or unreadable files give an empty list. Unlike accounts, nothing is written
        // back.
        if (!File.Exists(_pathProvider.WorkspacesFilePath))
        {
            return Array.Empty<WorkspacePreset>();
        }

        try
        {
            var json = File.ReadAllText(_pathProvider.WorkspacesFilePath);
            var workspaces = JsonSerializer.Deserialize<List<WorkspacePreset>>(json, JsonOptions) ?? [];
            return NormalizeWorkspaces(workspaces);
        }
        catch
        {
            return Array.Empty<WorkspacePreset>();
        }
    }

    public void SaveWorkspaces(IEnumerable<WorkspacePreset> workspaces)
    {
        Directory.CreateDirectory(_pathProvider.DataPath);
        var json = JsonSerializer.Serialize(workspaces, JsonOptions);
        AtomicFileWriter.WriteAllText(_pathProvider.WorkspacesFilePath, json);
    }

    private static List<WorkspacePreset> NormalizeWorkspaces(List<WorkspacePreset> workspaces)
    {
        var normalized = new List<WorkspacePreset>();

        foreach (var workspace in workspaces)
        {
            // Nameless workspaces are dropped.
            if (string.IsNullOrWhiteSpace(workspace.Name))
            {
                continue;
            }

            // A non-GUID id is replaced with a fresh GUID.
            workspace.Id = Guid.TryParse(workspace.Id, out _) ? workspace.Id : Guid.NewGuid().ToString("D");
            workspace.Name = workspace.Name.Trim();
            // A slot map missing from the file becomes an empty dictionary, so it is never null
            // after loading.
            workspace.SlotAccountIds ??= new Dictionary<int, string?>();

            // Catches numeric values that deserialize into the enum but match no defined member.
            if (!Enum.IsDefined(workspace.LayoutMode))
            {
                workspace.LayoutMode = WorkspaceLayoutMode.Single;
            }

            // A default timestamp means the field was missing from the file.
            if (workspace.CreatedAt == default)
            {
                workspace.CreatedAt = DateTimeOffset.UtcNow;
            }

            if (workspace.UpdatedAt == default)
            {
                workspace.UpdatedAt = workspace.CreatedAt;
            }

            normalized.Add(workspace);
        }

        return normalized;
    }
}
