/*
 * Tracks the per-account session rows in a performance drawer and keeps them sorted, scaled and
 * totalled as usage reports arrive. RegisterSession and RemoveSession keep the account-keyed
 * dictionary and the bound Sessions collection in step. UpdateUsage pushes new figures into one
 * row, then rescales the memory bars, re-sorts and re-announces the totals. Row actions are raised
 * as events that carry the account id.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Models;
using IdleHub.Services;

namespace IdleHub.ViewModels;

public sealed record PerformanceSortOption(PerformanceSortMode Mode, string DisplayName);

public sealed partial class PerformanceViewModel : ObservableObject
{
    private readonly Dictionary<string, PerformanceSessionViewModel> _sessionsByAccountId = new();
    /// <summary>
    /// Visible ids are matched ignoring case. The set is kept apart from the rows, so a session
    /// registered later still takes its state from it.
    /// </summary>
    private readonly HashSet<string> _visibleAccountIds = new(StringComparer.OrdinalIgnoreCase);

    [ObservableProperty]
    private bool isDrawerOpen;

    [ObservableProperty]
    private int registeredProfileCount;

    [ObservableProperty]
    private PerformanceSortMode selectedSortMode = PerformanceSortMode.Memory;

    public ObservableCollection<PerformanceSessionViewModel> Sessions { get; } = new();

    public IReadOnlyList<PerformanceSortOption> SortOptions { get; } =
    [
        new PerformanceSortOption(PerformanceSortMode.Memory, "Maior RAM"),
        new PerformanceSortOption(PerformanceSortMode.Cpu, "Maior CPU"),
        new PerformanceSortOption(PerformanceSortMode.Duration, "Maior tempo"),
        new PerformanceSortOption(PerformanceSortMode.Account, "Conta")
    ];

    public event EventHandler<string>? OpenSessionRequested;

    public event EventHandler<string>? ReloadSessionRequested;

    public bool HasSessions => Sessions.Count > 0;

    /// <summary>
    /// Shows -- when there are no sessions or none has reported memory; otherwise rows without a
    /// figure count as zero.
    /// </summary>
    public string TotalMemoryText => Sessions.Any(session => session.MemoryBytes is not null)
        ? FormatMemory(Sessions.Sum(session => session.MemoryBytes ?? 0))
        : "--";

    public string TotalCpuText => Sessions.Any(session => session.CpuPercentage is not null)
        ? $"{Sessions.Sum(session => session.CpuPercentage ?? 0):0.0}%"
        : "--";

    public int ActiveSessionCount => Sessions.Count;

    [RelayCommand]
    private void ToggleDrawer()
    {
        IsDrawerOpen = !IsDrawerOpen;
    }

    [RelayCommand]
    private void CloseDrawer()
    {
        IsDrawerOpen = false;
    }

    [RelayCommand]
    private void OpenSession(PerformanceSessionViewModel? session)
    {
        if (session is not null)
        {
            OpenSessionRequested?.Invoke(this, session.AccountId);
        }
    }

    [RelayCommand]
    private void ReloadSession(PerformanceSessionViewModel? session)
    {
        if (session is not null)
        {
            ReloadSessionRequested?.Invoke(this, session.AccountId);
        }
    }

    public void RegisterSession(AccountProfile profile)
    {
        // A repeated id is ignored, so the row from the first profile registered under it stays.
        if (_sessionsByAccountId.ContainsKey(profile.Id))
        {
            return;
        }

        var viewModel = new PerformanceSessionViewModel(profile)
        {
            SessionState = _visibleAccountIds.Contains(profile.Id)
                ? BrowserSessionState.Active
                : BrowserSessionState.Background
        };

        _sessionsByAccountId[profile.Id] = viewModel;
        Sessions.Add(viewModel);
        // A new row has no usage yet, so its bar keeps its zero default and no rescale is needed
        // here.
        ApplySort();
        NotifyTotalsChanged();
    }

    public void RemoveSession(string accountId)
    {
        if (!_sessionsByAccountId.Remove(accountId, out var viewModel))
        {
            return;
        }

        // Removing a row leaves the others in order, so only the bars, which scale to the largest
        // remaining figure, and the totals are refreshed.
        Sessions.Remove(viewModel);
        _visibleAccountIds.Remove(accountId);
        RecalculateMemoryBars();
        NotifyTotalsChanged();
        OnPropertyChanged(nameof(HasSessions));
    }

    public void UpdateUsage(BrowserSessionResourceUsage usage)
    {
        if (!_sessionsByAccountId.TryGetValue(usage.AccountId, out var session))
        {
            return;
        }

        // The row is updated first because the bars, sort and totals that follow all read its new
        // values.
        session.UpdateUsage(usage.MemoryBytes, usage.CpuPercentage, usage.SessionDuration);
        RecalculateMemoryBars();
        ApplySort();
        NotifyTotalsChanged();
    }

    public void UpdateVisibleAccounts(IEnumerable<string> accountIds)
    {
        // The set is replaced as a whole, so any row not listed in this call becomes Background;
        // Suspended is never assigned here.
        _visibleAccountIds.Clear();
        foreach (var accountId in accountIds)
        {
            _visibleAccountIds.Add(accountId);
        }

        foreach (var session in Sessions)
        {
            session.SessionState = _visibleAccountIds.Contains(session.AccountId)
                ? BrowserSessionState.Active
                : BrowserSessionState.Background;
        }
    }

    partial void OnSelectedSortModeChanged(PerformanceSortMode value)
    {
        ApplySort();
    }

    private void ApplySort()
    {
        // Missing CPU or memory figures map to -1, so they sort after every reported value, zero
        // included; ties fall back to name order.
        var sorted = SelectedSortMode switch
        {
            PerformanceSortMode.Account => Sessions
                .OrderBy(session => session.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList(),
            PerformanceSortMode.Cpu => Sessions
                .OrderByDescending(session => session.CpuPercentage ?? -1d)
                .ThenBy(session => session.Name)
                .ToList(),
            PerformanceSortMode.Duration => Sessions
                .OrderByDescending(session => session.SessionDuration)
                .ThenBy(session => session.Name)
                .ToList(),
            _ => Sessions
                .OrderByDescending(session => session.MemoryBytes ?? -1L)
                .ThenBy(session => session.Name)
                .ToList()
        };

        // Items are moved into place instead of rebuilding the collection, so bound views keep
        // their items. Positions before index are already settled, so [B, A, C] sorted to [A, B,
        // C] needs one move, from 1 to 0.
        for (var index = 0; index < sorted.Count; index++)
        {
            var currentIndex = Sessions.IndexOf(sorted[index]);
            if (currentIndex >= 0 && currentIndex != index)
            {
                Sessions.Move(currentIndex, index);
            }
        }
    }

    private void RecalculateMemoryBars()
    {
        // Max throws on an empty sequence, so an empty list returns early.
        if (Sessions.Count == 0)
        {
            return;
        }

        var maximum = Sessions.Max(session => session.MemoryBytes ?? 0);
        foreach (var session in Sessions)
        {
            // Bars are relative to the largest row, so 100 MB against a 400 MB maximum gives 25.
            // When no row has memory above zero, every bar is 0.
            session.MemoryBarPercentage = maximum > 0 && session.MemoryBytes is { } memory
                ? Math.Clamp(memory / (double)maximum * 100d, 0, 100)
                : 0;
        }
    }

    private void NotifyTotalsChanged()
    {
        OnPropertyChanged(nameof(HasSessions));
        OnPropertyChanged(nameof(TotalMemoryText));
        OnPropertyChanged(nameof(TotalCpuText));
        OnPropertyChanged(nameof(ActiveSessionCount));
    }

    private static string FormatMemory(long bytes)
    {
        var megabytes = bytes / 1024d / 1024d;
        // From 1024 MB upward the total switches to gigabytes, so 1536 MB prints as 1.50 GB while
        // 512 MB stays 512 MB.
        return megabytes >= 1024
            ? $"{megabytes / 1024:0.00} GB"
            : $"{megabytes:0} MB";
    }
}
