/*
 * Holds what one numbered browser panel shows: its account, connection state, and formatted
 * memory, CPU and session-time text, with derived strings refreshed by explicit notifications.
 * Code assigns an account through SetAssignedAccount under a guard, so no request is raised. A
 * change to AssignedAccountId from outside the guard raises AccountSelectionRequested with the new
 * id and leaves AssignedAccount for the listener to set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using IdleHub.Models;

namespace IdleHub.ViewModels;

public sealed partial class BrowserSlotViewModel : ObservableObject
{
    /// <summary>
    /// True while code itself writes AssignedAccountId, so OnAssignedAccountIdChanged ignores that
    /// write instead of treating it as a selection.
    /// </summary>
    private bool _isUpdatingAssignment;

    [ObservableProperty]
    private AccountProfileItemViewModel? assignedAccount;

    [ObservableProperty]
    private string? assignedAccountId;

    [ObservableProperty]
    private bool isActive;

    [ObservableProperty]
    private SlotConnectionState connectionState;

    [ObservableProperty]
    private string memoryText = "RAM --";

    [ObservableProperty]
    private string cpuText = "CPU --";

    [ObservableProperty]
    private string sessionDurationText = "--:--:--";

    public BrowserSlotViewModel(int slotNumber)
    {
        SlotNumber = slotNumber;
    }

    public event EventHandler<string?>? AccountSelectionRequested;

    public int SlotNumber { get; }

    public string Header => $"Painel {SlotNumber}";
    public string AccountName => AssignedAccount?.Name ?? "Sem conta";
    public string Initial => AssignedAccount?.Initial ?? "IH";
    public bool HasAccount => AssignedAccount is not null;
    public bool HasNoUrl => AssignedAccount is not null && !AssignedAccount.HasUsableUrl;
    public string ResourceSummary => $"{MemoryText} | {CpuText} | {SessionDurationText}";
    public string StatusHeaderText => HasAccount ? $"Conta atual conectada: {AccountName}" : "Nenhuma conta conectada";

    public void SetAssignedAccount(AccountProfileItemViewModel? account)
    {
        _isUpdatingAssignment = true;
        AssignedAccount = account;
        AssignedAccountId = account?.Profile.Id;
        _isUpdatingAssignment = false;
        // These repeat the raises OnAssignedAccountChanged makes, so the derived strings also
        // refresh when the same instance is set again and the generated setter stays silent.
        OnPropertyChanged(nameof(AccountName));
        OnPropertyChanged(nameof(Initial));
        OnPropertyChanged(nameof(HasAccount));
        OnPropertyChanged(nameof(HasNoUrl));
        OnPropertyChanged(nameof(StatusHeaderText));
    }

    public void NotifyAccountDetailsChanged()
    {
        OnPropertyChanged(nameof(AccountName));
        OnPropertyChanged(nameof(Initial));
        OnPropertyChanged(nameof(HasNoUrl));
        OnPropertyChanged(nameof(StatusHeaderText));
    }

    public void UpdateResourceUsage(long? memoryBytes, double? cpuPercentage, TimeSpan sessionDuration)
    {
        // Bytes are divided by 1024 twice and rounded to whole megabytes, so 157286400 gives "RAM
        // 150 MB". Null brings back the placeholder.
        MemoryText = memoryBytes is null ? "RAM --" : $"RAM {memoryBytes.Value / 1024d / 1024d:0} MB";
        CpuText = cpuPercentage is null ? "CPU --" : $"CPU {cpuPercentage.Value:0.0}%";
        SessionDurationText = FormatDuration(sessionDuration);
    }

    /// <summary>
    /// Resets the id to that of the assigned account under the guard, so the selector snaps back
    /// without raising another request.
    /// </summary>
    public void RevertAssignedAccountId()
    {
        _isUpdatingAssignment = true;
        AssignedAccountId = AssignedAccount?.Profile.Id;
        _isUpdatingAssignment = false;
    }

    private static string FormatDuration(TimeSpan duration) =>
        $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";

    partial void OnAssignedAccountChanged(AccountProfileItemViewModel? value)
    {
        OnPropertyChanged(nameof(AccountName));
        OnPropertyChanged(nameof(Initial));
        OnPropertyChanged(nameof(HasAccount));
        OnPropertyChanged(nameof(HasNoUrl));
        OnPropertyChanged(nameof(StatusHeaderText));
    }

    partial void OnAssignedAccountIdChanged(string? value)
    {
        if (_isUpdatingAssignment)
        {
            return;
        }

        if (value is null)
        {
            // The header's ComboBox lost its item (the account list changed): the panel keeps its account.
            RevertAssignedAccountId();
            return;
        }

        // AssignedAccount stays unchanged here until a listener calls SetAssignedAccount.
        AccountSelectionRequested?.Invoke(this, value);
    }

    partial void OnMemoryTextChanged(string value) => OnPropertyChanged(nameof(ResourceSummary));

    partial void OnCpuTextChanged(string value) => OnPropertyChanged(nameof(ResourceSummary));

    partial void OnSessionDurationTextChanged(string value) => OnPropertyChanged(nameof(ResourceSummary));
}
