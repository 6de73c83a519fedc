using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace IdleHub.ViewModels;

/// <summary>
/// Pairs a numbered workspace slot with the account options it may choose from. Each slot starts on
/// the shared None option, and IsVisible lets the view hide slots.
/// </summary>
public sealed record WorkspaceAccountOption(string? AccountId, string DisplayName)
{
    /// <summary>
    /// A null AccountId marks the no-account choice; record equality means any option with a null
    /// id and this display name equals None.
    /// </summary>
    public static readonly WorkspaceAccountOption None = new(null, "Nenhuma conta");
}

public sealed partial class WorkspaceSlotOptionViewModel : ObservableObject
{
    public WorkspaceSlotOptionViewModel(int slotNumber, IReadOnlyList<WorkspaceAccountOption> options)
    {
        SlotNumber = slotNumber;
        Options = options;
        // Set through the field, so the initial choice raises no change notification.
        selectedOption = WorkspaceAccountOption.None;
    }

    public int SlotNumber { get; }
    public IReadOnlyList<WorkspaceAccountOption> Options { get; }

    [ObservableProperty]
    private WorkspaceAccountOption selectedOption;

    [ObservableProperty]
    private bool isVisible = true;
}
