/*
 * Records whether the user picked minimize-to-tray or exit and raises Accepted at once.
 * RememberChoice is only held for the caller to read, and SelectedBehavior reads MinimizeToTray
 * until a command runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Models;

namespace IdleHub.ViewModels;

public sealed partial class CloseBehaviorDialogViewModel : ObservableObject
{
    public event EventHandler? Accepted;

    [ObservableProperty]
    private bool rememberChoice;

    public CloseBehavior SelectedBehavior { get; private set; } = CloseBehavior.MinimizeToTray;

    [RelayCommand]
    private void ChooseMinimize()
    {
        SelectedBehavior = CloseBehavior.MinimizeToTray;
        Accepted?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ChooseExit()
    {
        SelectedBehavior = CloseBehavior.Exit;
        Accepted?.Invoke(this, EventArgs.Empty);
    }
}
