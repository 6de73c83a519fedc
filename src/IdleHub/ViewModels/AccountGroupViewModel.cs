/*
 * Presents one account group as a collapsible sidebar section holding its account items, and a
 * null group stands for accounts without a group. Name and AccountCount are derived values that
 * raise no change notice on their own, so whoever renames the group or edits Accounts must call
 * the matching Notify method.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Models;

namespace IdleHub.ViewModels;

public sealed partial class AccountGroupViewModel : ObservableObject
{
    public AccountGroupViewModel(AccountGroup? group)
    {
        Group = group;
    }

    public AccountGroup? Group { get; }

    public string? Id => Group?.Id;
    public string Name => Group?.Name ?? "Sem perfil";
    public bool IsUngrouped => Group is null;

    public ObservableCollection<AccountProfileItemViewModel> Accounts { get; } = new();

    [ObservableProperty] private bool isExpanded = true;

    public int AccountCount => Accounts.Count;

    public string ExpandGlyph => IsExpanded ? "▼" : "▶";

    public event EventHandler? RenameRequested;
    public event EventHandler? DeleteRequested;

    [RelayCommand(CanExecute = nameof(CanManage))]
    private void RequestRename() => RenameRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand(CanExecute = nameof(CanManage))]
    private void RequestDelete() => DeleteRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Rename and delete stay disabled for the null-group section, so neither event is ever raised
    /// for it.
    /// </summary>
    private bool CanManage() => !IsUngrouped;

    public void NotifyRenamed() => OnPropertyChanged(nameof(Name));
    public void NotifyAccountsChanged() => OnPropertyChanged(nameof(AccountCount));

    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(ExpandGlyph));
}
