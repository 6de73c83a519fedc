/*
 * Wraps an update manifest for the update prompt, copying version, notes and the mandatory flag
 * once and turning the two button commands into events the host handles. The values never change
 * after construction, so no change notifications are needed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Services.Update;

namespace IdleHub.ViewModels;

public sealed partial class UpdateAvailableDialogViewModel : ObservableObject
{
    public UpdateAvailableDialogViewModel(UpdateManifestDto manifest)
    {
        Version = manifest.Version;
        Notes = manifest.Notes ?? string.Empty;
        IsMandatory = manifest.Mandatory;
    }

    public string Version { get; }
    public string VersionAnnouncementText => $"IdleDock {Version} está disponível.";
    public string Notes { get; }
    /// <summary>
    /// Null notes were turned into empty text above, so this is false both for missing and blank
    /// notes.
    /// </summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);
    public bool IsMandatory { get; }

    public event EventHandler? UpdateNowRequested;
    public event EventHandler? LaterRequested;

    [RelayCommand]
    private void UpdateNow() => UpdateNowRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Later() => LaterRequested?.Invoke(this, EventArgs.Empty);
}
