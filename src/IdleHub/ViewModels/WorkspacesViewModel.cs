/*
 * Manages saved workspace presets: a private list loaded from the store is the source of truth,
 * and Presets holds display wrappers rebuilt from it. Each mutating method changes that list or a
 * preset in place, then Persist writes the whole list and Refresh rebuilds the wrappers, newest
 * first. Most commands only raise events with the chosen item, leaving dialogs and capturing the
 * current layout to the host. Duplicate is the exception and acts directly.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Models;
using IdleHub.Services;

namespace IdleHub.ViewModels;

public sealed partial class WorkspacesViewModel : ObservableObject
{
    private readonly IWorkspacePresetStore _store;

    public ObservableCollection<WorkspacePresetItemViewModel> Presets { get; } = [];
    /// <summary>
    /// Wrappers in Presets point at these same preset objects, which is what lets RemovePreset and
    /// the update methods find and change them.
    /// </summary>
    private readonly List<WorkspacePreset> _presets = [];

    public WorkspacesViewModel(IWorkspacePresetStore store)
    {
        _store = store;
        Load();
    }

    /// <summary>
    /// Computed from Presets; Refresh raises its change notification after each rebuild.
    /// </summary>
    public bool IsEmpty => Presets.Count == 0;

    public event EventHandler? SaveCurrentRequested;
    public event EventHandler<WorkspacePresetItemViewModel>? OpenRequested;
    public event EventHandler<WorkspacePresetItemViewModel>? EditRequested;
    public event EventHandler<WorkspacePresetItemViewModel>? DeleteRequested;
    public event EventHandler<WorkspacePresetItemViewModel>? UpdateWithCurrentRequested;

    [RelayCommand]
    private void SaveCurrent()
    {
        SaveCurrentRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Open(WorkspacePresetItemViewModel? item)
    {
        // A null command parameter is ignored rather than forwarded to handlers.
        if (item is not null)
        {
            OpenRequested?.Invoke(this, item);
        }
    }

    [RelayCommand]
    private void RequestEdit(WorkspacePresetItemViewModel? item)
    {
        if (item is not null)
        {
            EditRequested?.Invoke(this, item);
        }
    }

    [RelayCommand]
    private void RequestDelete(WorkspacePresetItemViewModel? item)
    {
        if (item is not null)
        {
            DeleteRequested?.Invoke(this, item);
        }
    }

    [RelayCommand]
    private void RequestUpdateWithCurrent(WorkspacePresetItemViewModel? item)
    {
        if (item is not null)
        {
            UpdateWithCurrentRequested?.Invoke(this, item);
        }
    }

    [RelayCommand]
    private void Duplicate(WorkspacePresetItemViewModel? item)
    {
        if (item is not null)
        {
            DuplicatePreset(item);
        }
    }

    public void Load()
    {
        _presets.Clear();
        _presets.AddRange(_store.LoadWorkspaces());
        Refresh();
    }

    public void AddFromCurrent(
        string name,
        WorkspaceLayoutMode layout,
        IReadOnlyDictionary<int, string?> slotAccountIds,
        int? activeSlotNumber)
    {
        // The slot map is copied so later changes to the caller's dictionary do not alter the
        // stored preset.
        var preset = WorkspacePreset.Create(name, layout, new Dictionary<int, string?>(slotAccountIds), activeSlotNumber);
        _presets.Add(preset);
        Persist();
        Refresh();
    }

    public void UpdateWithCurrent(
        WorkspacePresetItemViewModel item,
        WorkspaceLayoutMode layout,
        IReadOnlyDictionary<int, string?> slotAccountIds,
        int? activeSlotNumber)
    {
        // Edits the preset in place and keeps its name; the timestamp change moves it to the top
        // after Refresh.
        item.Preset.LayoutMode = layout;
        item.Preset.SlotAccountIds = new Dictionary<int, string?>(slotAccountIds);
        item.Preset.ActiveSlotNumber = activeSlotNumber;
        item.Preset.UpdatedAt = DateTimeOffset.UtcNow;
        Persist();
        Refresh();
    }

    public void SaveFromDialog(
        string name,
        WorkspaceLayoutMode layout,
        IReadOnlyDictionary<int, string?> slotAccountIds)
    {
        // Presets made from the dialog carry no active slot.
        AddFromCurrent(name, layout, slotAccountIds, null);
    }

    public void UpdateFromDialog(
        WorkspacePresetItemViewModel item,
        string name,
        WorkspaceLayoutMode layout,
        IReadOnlyDictionary<int, string?> slotAccountIds)
    {
        // Unlike UpdateWithCurrent, this keeps the existing ActiveSlotNumber and changes the name.
        item.Preset.Name = name;
        item.Preset.LayoutMode = layout;
        item.Preset.SlotAccountIds = new Dictionary<int, string?>(slotAccountIds);
        item.Preset.UpdatedAt = DateTimeOffset.UtcNow;
        Persist();
        Refresh();
    }

    public void DuplicatePreset(WorkspacePresetItemViewModel item)
    {
        // The copy reuses the source's layout and active slot, with its own copy of the slot map
        // so editing one preset leaves the other unchanged.
        var copy = WorkspacePreset.Create(
            item.Preset.Name + " - Copia",
            item.Preset.LayoutMode,
            new Dictionary<int, string?>(item.Preset.SlotAccountIds),
            item.Preset.ActiveSlotNumber);
        _presets.Add(copy);
        Persist();
        Refresh();
    }

    public void RemovePreset(WorkspacePresetItemViewModel item)
    {
        // Removal matches the preset object held by the wrapper, not its name.
        _presets.Remove(item.Preset);
        Persist();
        Refresh();
    }

    public void TouchLastOpened(WorkspacePresetItemViewModel item)
    {
        // Saves the list as it stands without calling Refresh, so the displayed order is
        // unchanged.
        Persist();
    }

    private void Persist()
    {
        // The full list is written on every change, not only the preset that changed.
        _store.SaveWorkspaces(_presets);
    }

    private void Refresh()
    {
        Presets.Clear();
        // Sorting by UpdatedAt descending puts the most recently created or edited preset first;
        // the old wrappers are discarded, so references held from before a refresh no longer
        // appear in Presets.
        foreach (var preset in _presets.OrderByDescending(p => p.UpdatedAt))
        {
            Presets.Add(new WorkspacePresetItemViewModel(preset));
        }

        OnPropertyChanged(nameof(IsEmpty));
    }
}
