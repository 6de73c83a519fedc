/*
 * Holds a bindable opt-out flag and a Continue command that raises Continued; subscribers read
 * DontShowAgain themselves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IdleHub.ViewModels;

public sealed partial class PrivacyNoticeDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private bool dontShowAgain;

    public event EventHandler? Continued;

    [RelayCommand]
    private void Continue()
    {
        // Does nothing when no handler is subscribed.
        Continued?.Invoke(this, EventArgs.Empty);
    }
}
