/*
 * Backs a dialog that creates an account. It copies the given groups into a bindable list,
 * preselects an optional group id, and checks the name and optional start URL before raising
 * Accepted. Validate is public so callers can run the same checks without the command. On success
 * it writes trimmed, normalized values back.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IdleHub.ViewModels;

public sealed partial class CreateAccountDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string? selectedGroupId;

    [ObservableProperty]
    private string accountName = string.Empty;

    [ObservableProperty]
    private string startUrl = string.Empty;

    [ObservableProperty]
    private string validationMessage = string.Empty;

    public CreateAccountDialogViewModel(IEnumerable<AccountGroupOption> availableGroups, string? initialGroupId = null)
    {
        AvailableGroups = new ObservableCollection<AccountGroupOption>(availableGroups);
        // Sets the field directly, so no change notification fires during construction.
        selectedGroupId = initialGroupId;
    }

    public event EventHandler? Accepted;

    public ObservableCollection<AccountGroupOption> AvailableGroups { get; }

    [RelayCommand]
    private void Accept()
    {
        if (!Validate())
        {
            return;
        }

        Accepted?.Invoke(this, EventArgs.Empty);
    }

    public bool Validate()
    {
        // The null-coalescing trims keep a null from a binding from throwing.
        string name = AccountName?.Trim() ?? string.Empty;
        string url = StartUrl?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(name))
        {
            ValidationMessage = "Informe o nome da conta.";
            return false;
        }

        // An empty URL is accepted: the account gets no start address and skips the scheme check.
        if (url.Length == 0)
        {
            AccountName = name;
            StartUrl = string.Empty;
            ValidationMessage = string.Empty;
            return true;
        }

        // A non-empty address must be absolute http or https. Anything else sets the message and
        // returns false.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ValidationMessage = "Use uma URL iniciando com http:// ou https://.";
            return false;
        }

        AccountName = name;
        // Stores the normalized AbsoluteUri form, with scheme and host lowercased.
        StartUrl = uri.AbsoluteUri;
        ValidationMessage = string.Empty;
        return true;
    }
}
