/*
 * Validates the account name and address entered in an edit dialog when the accept command runs.
 * On failure only ValidationMessage changes; on success the trimmed, normalized values are written
 * back and Accepted is raised, so listeners read AccountName and Url at that point.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IdleHub.ViewModels;

public sealed partial class EditAccountDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string accountName;

    [ObservableProperty]
    private string url;

    [ObservableProperty]
    private string validationMessage = string.Empty;

    public EditAccountDialogViewModel(string currentName, string currentUrl)
    {
        accountName = currentName;
        url = currentUrl;
    }

    public event EventHandler? Accepted;

    [RelayCommand]
    private void Accept()
    {
        var name = AccountName?.Trim() ?? string.Empty;
        var raw = Url?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(name))
        {
            ValidationMessage = "Informe o nome da conta.";
            return;
        }

        // An empty address is allowed and stored as an empty string, skipping the scheme check.
        if (raw.Length == 0)
        {
            AccountName = name;
            Url = string.Empty;
            ValidationMessage = string.Empty;
            Accepted?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ValidationMessage = "Use uma URL iniciando com http:// ou https://.";
            return;
        }

        AccountName = name;
        Url = uri.AbsoluteUri;
        ValidationMessage = string.Empty;
        Accepted?.Invoke(this, EventArgs.Empty);
    }
}
