/*
 * Holds the user's choice between linking existing local data to the signed-in account or starting
 * empty, defaulting to starting empty; both commands set SelectedDecision first and then raise
 * Accepted, so a handler can read the final decision.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IdleHub.ViewModels.Auth;

public sealed partial class ClaimLegacyDataDialogViewModel : ObservableObject
{
    public ClaimLegacyDataDialogViewModel(string accountEmail)
    {
        AccountEmail = accountEmail;
        SelectedDecision = ClaimDecision.StartEmpty;
    }

    public string AccountEmail { get; }
    public ClaimDecision SelectedDecision { get; private set; }

    public event EventHandler? Accepted;

    [RelayCommand]
    private void LinkToAccount()
    {
        SelectedDecision = ClaimDecision.LinkToAccount;
        Accepted?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void StartEmpty()
    {
        SelectedDecision = ClaimDecision.StartEmpty;
        Accepted?.Invoke(this, EventArgs.Empty);
    }
}
