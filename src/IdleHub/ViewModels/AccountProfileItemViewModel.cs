using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Models;

namespace IdleHub.ViewModels;

/// <summary>
/// Wraps an <see cref="AccountProfile"/> for the sidebar's profile list.
/// Name/Initial/HasUsableUrl are read-only passthroughs of the profile.
/// </summary>
public sealed partial class AccountProfileItemViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    public AccountProfileItemViewModel(AccountProfile profile)
    {
        Profile = profile;
    }

    public AccountProfile Profile { get; }

    public string Name => Profile.Name;

    /// <summary>
    /// Takes the first non-blank character, upper-cased. For example, "  ana" gives "A". Trimming
    /// first keeps leading spaces from producing a blank initial. Null or whitespace names show
    /// "?".
    /// </summary>
    public string Initial =>
        !string.IsNullOrWhiteSpace(Profile.Name)
            ? Profile.Name.Trim()[..1].ToUpperInvariant()
            : "?";

    public bool HasUsableUrl => Profile.HasUsableUrl;

    public event EventHandler? DeleteRequested;
    public event EventHandler? EditRequested;

    /// <summary>
    /// This only raises the event; the subscriber does the actual removal.
    /// </summary>
    [RelayCommand]
    private void RequestDelete() => DeleteRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void RequestEdit() => EditRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Raises change notification for the properties derived from the wrapped
    /// profile, which is edited in place rather than rebuilt.
    /// </summary>
    public void NotifyProfileChanged()
    {
        // The profile is edited in place, so bindings refresh only for the properties listed here.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Initial));
        OnPropertyChanged(nameof(HasUsableUrl));
    }
}
