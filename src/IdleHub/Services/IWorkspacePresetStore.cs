/*
 * Declares loading and saving the full list of workspace presets.
 */
using IdleHub.Models;

namespace IdleHub.Services;

public interface IWorkspacePresetStore
{
    IReadOnlyList<WorkspacePreset> LoadWorkspaces();
    void SaveWorkspaces(IEnumerable<WorkspacePreset> workspaces);
}
