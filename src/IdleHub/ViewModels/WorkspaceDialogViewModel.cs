/*
 * Backs the dialog that creates or edits a workspace: a name, a layout, and up to four slots that
 * each pick an account or the empty option. The numeric value of the layout is used throughout as
 * the count of visible slots. Changing the layout hides the higher slots and clears what they had
 * selected. Accept checks the name and rejects the same account in two visible slots, then raises
 * Accepted. The host then reads Name, SelectedLayout and BuildSlotAccountIds.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Models;

namespace IdleHub.ViewModels;

public sealed partial class WorkspaceDialogViewModel : ObservableObject
{
    /// <summary>
    /// Fixed number of slot view models created, whatever the layout; the layout only decides how
    /// many are visible.
    /// </summary>
    private const int MaxSlots = 4;

    public string? WorkspaceId { get; }
    public bool IsEditMode => WorkspaceId is not null;
    public string HeadingText => IsEditMode ? "Editar workspace" : "Novo workspace";
    public string AcceptButtonText => IsEditMode ? "Salvar alteracoes" : "Criar workspace";
    public IReadOnlyList<WorkspaceAccountOption> Options { get; }
    public ObservableCollection<WorkspaceSlotOptionViewModel> SlotOptions { get; } = [];
    [ObservableProperty]
    private string name;
    [ObservableProperty]
    private WorkspaceLayoutMode selectedLayout;
    [ObservableProperty]
    private string validationMessage = string.Empty;

    public WorkspaceDialogViewModel(
        string? workspaceId,
        string initialName,
        WorkspaceLayoutMode initialLayout,
        IReadOnlyDictionary<int, string?> initialSlotAccountIds,
        IReadOnlyList<WorkspaceAccountOption> availableAccounts)
    {
        WorkspaceId = workspaceId;
        name = initialName;
        // An undefined layout value, such as one read from older saved data, falls back to Single
        // rather than leaving the slot count undefined.
        selectedLayout = Enum.IsDefined(initialLayout) ? initialLayout : WorkspaceLayoutMode.Single;

        // The empty option always comes first, and every slot shares this same list, so any
        // account can be picked in any slot.
        var options = new List<WorkspaceAccountOption>
        {
            WorkspaceAccountOption.None
        };
        options.AddRange(availableAccounts);
        Options = options;

        for (var slot = 1; slot <= MaxSlots; slot++)
        {
            var slotViewModel = new WorkspaceSlotOptionViewModel(slot, options);
            if (initialSlotAccountIds.TryGetValue(slot, out var accountId)
                && !string.IsNullOrWhiteSpace(accountId))
            {
                // Matching is exact string equality; an id with no matching option, such as an
                // account no longer available, leaves the slot on the empty option.
                slotViewModel.SelectedOption = options.FirstOrDefault(o => o.AccountId == accountId)
                    ?? WorkspaceAccountOption.None;
            }

            SlotOptions.Add(slotViewModel);
        }

        // Runs once here because the changed handler does not fire for the field set directly
        // above; slots beyond the initial layout lose any preselected account.
        UpdateSlotVisibility();
    }

    public event EventHandler? Accepted;
    [RelayCommand]
    private void SelectLayout(string? layoutValue)
    {
        // The parameter arrives as text, for example "3"; non-numeric or undefined values leave
        // the layout unchanged.
        if (int.TryParse(layoutValue, out var layoutNumber)
            && Enum.IsDefined(typeof(WorkspaceLayoutMode), layoutNumber))
        {
            SelectedLayout = (WorkspaceLayoutMode)layoutNumber;
        }
    }

    [RelayCommand]
    private void Accept()
    {
        var normalizedName = Name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            ValidationMessage = "Informe um nome para o workspace.";
            return;
        }

        // Only slots within the layout count are checked, so hidden slots never cause a duplicate
        // error.
        var visibleCount = (int)SelectedLayout;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in SlotOptions.Where(slot => slot.SlotNumber <= visibleCount))
        {
            var accountId = slot.SelectedOption.AccountId;
            // Comparison ignores case and skips null or empty ids, so slots holding "abc" and
            // "ABC" are rejected while several empty slots pass.
            if (!string.IsNullOrEmpty(accountId) && !seen.Add(accountId))
            {
                ValidationMessage = "Uma mesma conta nao pode ocupar dois slots.";
                return;
            }
        }

        // The trimmed name is written back only on success, so "  Main " is stored as "Main".
        Name = normalizedName;
        ValidationMessage = string.Empty;
        Accepted?.Invoke(this, EventArgs.Empty);
    }

    public Dictionary<int, string?> BuildSlotAccountIds()
    {
        var visibleCount = (int)SelectedLayout;
        var values = new Dictionary<int, string?>();
        foreach (var slot in SlotOptions)
        {
            // All four slot numbers are always present as keys; with layout value 2, slots 3 and 4
            // map to null even if a selection remained.
            values[slot.SlotNumber] = slot.SlotNumber <= visibleCount
                ? slot.SelectedOption.AccountId
                : null;
        }

        return values;
    }

    private void UpdateSlotVisibility()
    {
        var visibleCount = (int)SelectedLayout;
        foreach (var slot in SlotOptions)
        {
            var isVisible = slot.SlotNumber <= visibleCount;
            slot.IsVisible = isVisible;
            if (!isVisible)
            {
                // Clearing hidden slots means shrinking the layout and growing it again does not
                // bring back earlier picks.
                slot.SelectedOption = WorkspaceAccountOption.None;
            }
        }
    }

    partial void OnSelectedLayoutChanged(WorkspaceLayoutMode value)
    {
        UpdateSlotVisibility();
    }
}

public sealed class WorkspacePresetItemViewModel
{
    public WorkspacePresetItemViewModel(WorkspacePreset preset)
    {
        Preset = preset;
    }

    public WorkspacePreset Preset { get; }
    public string Name => Preset.Name;
    public string LayoutLabel => $"Layout {(int)Preset.LayoutMode}";
    /// <summary>
    /// Counts only non-blank account ids, so empty slots are not listed as accounts.
    /// </summary>
    public int AccountCount => Preset.SlotAccountIds.Values.Count(accountId => !string.IsNullOrWhiteSpace(accountId));
    public string AccountsSummary => AccountCount == 1 ? "1 conta" : $"{AccountCount} contas";
    public string UpdatedLabel => "Atualizado " + FormatRelative(Preset.UpdatedAt);

    private static string FormatRelative(DateTimeOffset value)
    {
        // Delta is measured in UTC; parts are truncated, so 90 minutes shows "há 1 h" and 36 hours
        // shows "há 1 dias".
        var delta = DateTimeOffset.UtcNow - value;
        if (delta < TimeSpan.FromMinutes(1)) return "agora";
        if (delta < TimeSpan.FromHours(1)) return $"há {(int)delta.TotalMinutes} min";
        if (delta < TimeSpan.FromDays(1)) return $"há {(int)delta.TotalHours} h";
        if (delta < TimeSpan.FromDays(30)) return $"há {(int)delta.TotalDays} dias";
        // From 30 days on, the absolute date in local time is shown instead of a relative span.
        return $"em {value.ToLocalTime():dd/MM/yyyy}";
    }
}
