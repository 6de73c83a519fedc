/*
 * Validates a name and web address typed into a dialog. When both pass, it writes the trimmed,
 * normalized values back into the bound properties and raises Accepted so the host can read them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IdleHub.ViewModels;

public sealed partial class AddGameDialogViewModel : ObservableObject
{
    public event EventHandler? Accepted;

    [ObservableProperty]
    private string name = string.Empty;

    [ObservableProperty]
    private string url = string.Empty;

    [ObservableProperty]
    private string description = string.Empty;

    [ObservableProperty]
    private string validationMessage = string.Empty;

    [RelayCommand]
    private void Accept()
    {
        string name = Name.Trim();
        string url = Url.Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(url))
        {
            ValidationMessage = "Informe nome e URL.";
            return;
        }

        // Only absolute http or https addresses pass. A relative path or any other scheme sets the
        // message and returns without raising Accepted.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ValidationMessage = "Use uma URL HTTP ou HTTPS válida.";
            return;
        }

        Name = name;
        // AbsoluteUri is the normalized form, with scheme and host lowercased.
        Url = uri.AbsoluteUri;
        Description = Description.Trim();
        ValidationMessage = string.Empty;
        // Accepted fires only after the cleaned values are stored, so handlers see the final text.
        Accepted?.Invoke(this, EventArgs.Empty);
    }
}
