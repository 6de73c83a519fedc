/*
 * Shows the post-update message for the given version, and its Continue command only raises
 * ContinueRequested for the host to act on.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IdleHub.ViewModels;

public sealed partial class UpdateCompletedDialogViewModel : ObservableObject
{
    public UpdateCompletedDialogViewModel(string version)
    {
        Version = version;
    }

    public string Version { get; }
    public string Message => $"IdleDock foi atualizado com sucesso para a versão {Version}.";

    public event EventHandler? ContinueRequested;

    [RelayCommand]
    private void Continue() => ContinueRequested?.Invoke(this, EventArgs.Empty);
}
