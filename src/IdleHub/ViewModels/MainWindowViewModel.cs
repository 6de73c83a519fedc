/*
 * Serves as the main window's view model, holding the account list, the account groups, four
 * browser slots and the sync status, and turning commands into store writes and events for the
 * view to act on. Each store is a JSON store wrapped in an outbox-tracking store that is handed a
 * callback requesting a sync with the Mutation trigger. When the sync coordinator applies remote
 * data, the stores are reloaded and the view-model collections are reconciled in place. Slot state
 * is spread over AllSlots, VisibleSlots and ActiveSlot, and most changes to them end in
 * SaveWorkspaceSettings so the layout and assignments survive a restart. The constructor builds
 * the stores and child view models before running LoadAccounts, RebuildAccountGroups,
 * LoadWorkspaceSettings and ApplyStartupBehavior, in that order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Infrastructure;
using IdleHub.Models;
using IdleHub.Services;
using IdleHub.Services.Auth;
using IdleHub.Services.Sync;

namespace IdleHub.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly IAccountProfileStore _accountStore;
    private readonly AppSettingsStore _settingsStore;
    private readonly ThemeService _themeService;
    private readonly IGameDefinitionStore _gameStore;
    private readonly IWorkspacePresetStore _workspaceStore;
    private readonly IAccountGroupStore _groupStore;
    /// <summary>
    /// The mutable list of group models behind AccountGroups. It is edited in place and written
    /// back whole through _groupStore.SaveGroups. Its list order doesn't matter, because
    /// RebuildAccountGroups sorts by SortOrder and then CreatedAt.
    /// </summary>
    private readonly List<AccountGroup> _groups;
    private readonly IStartupRegistrationService _startupService;
    private readonly ISyncCoordinator _syncCoordinator;
    /// <summary>
    /// True only while SyncThemeToggle copies the service's theme into IsLightTheme. This lets
    /// OnIsLightThemeChanged tell a programmatic update from a user toggle and skip applying and
    /// persisting the theme a second time.
    /// </summary>
    private bool _isSyncingThemeToggle;

    /// <summary>
    /// A change runs OnSelectedSectionChanged, which refreshes the Is*Section flags and passes the
    /// game-related sections on to Games.
    /// </summary>
    [ObservableProperty]
    private WorkspaceSection selectedSection = WorkspaceSection.Accounts;

    /// <summary>
    /// The layout's numeric value also serves as the visible slot count in RefreshVisibleSlots.
    /// Change it through SetLayout so that VisibleSlots, the active slot and the saved settings
    /// follow.
    /// </summary>
    [ObservableProperty]
    private WorkspaceLayoutMode selectedLayout = WorkspaceLayoutMode.Single;

    /// <summary>
    /// The slot whose account drives CurrentProfile and the navigation toolbar. Every change goes
    /// through OnActiveSlotChanged, which also saves workspace settings. Assigning the slot that is
    /// already active raises no change and runs no hook.
    /// </summary>
    [ObservableProperty]
    private BrowserSlotViewModel? activeSlot;

    /// <summary>
    /// This is not reset when the active slot becomes empty; in that case only CurrentUrl and the
    /// toolbar state are cleared.
    /// </summary>
    [ObservableProperty]
    private AccountProfile currentProfile = AccountProfile.Default;

    [ObservableProperty]
    private string currentUrl = string.Empty;

    [ObservableProperty]
    private string browserStatus = "Inicializando";

    /// <summary>
    /// Controls whether the zoom commands are enabled, through OnZoomPercentChanged. Switching to a
    /// slot resets it to 100.
    /// </summary>
    [ObservableProperty]
    private int zoomPercent = 100;

    [ObservableProperty]
    private bool canGoBack;

    [ObservableProperty]
    private bool canGoForward;

    [ObservableProperty]
    private bool isLoading;

    /// <summary>
    /// Set to true when the active slot's profile is being prepared. During deletion it is set to
    /// true only if a visible slot shows the account being deleted.
    /// </summary>
    [ObservableProperty]
    private bool isBrowserTransitioning;

    /// <summary>
    /// A change runs OnSyncStatusKindChanged, which raises the four IsSync* flags so the view can
    /// switch its indicator.
    /// </summary>
    [ObservableProperty]
    private SyncStatusKind syncStatusKind;

    [ObservableProperty]
    private string syncStatusText = string.Empty;

    [ObservableProperty]
    private string syncStatusTooltip = string.Empty;

    [ObservableProperty]
    private bool isLightTheme;

    [ObservableProperty]
    private string currentThemeName = "Escuro";

    [ObservableProperty]
    private bool isSidebarCollapsed;

    [ObservableProperty]
    private bool isHeaderCollapsed;

    [ObservableProperty]
    private bool isFullscreen;

    /// <summary>
    /// Each item comes from CreateAccountItem, which subscribes to its delete and edit events.
    /// Every removal must unsubscribe them, as DeleteAccountAsync and ReconcileAccountsFromStore
    /// do.
    /// </summary>
    public ObservableCollection<AccountProfileItemViewModel> Accounts { get; } = new();

    /// <summary>
    /// Rebuilt by RebuildAccountGroups: the real groups in sort order, followed by one ungrouped
    /// entry at the end.
    /// </summary>
    public ObservableCollection<AccountGroupViewModel> AccountGroups { get; } = new();

    /// <summary>
    /// Holds the four slots, numbered 1 to 4, that the constructor creates. Slots outside the
    /// current layout stay in this list and keep their accounts.
    /// </summary>
    public ObservableCollection<BrowserSlotViewModel> AllSlots { get; } = new();

    /// <summary>
    /// The first slots of AllSlots for the current layout, recomputed by RefreshVisibleSlots.
    /// </summary>
    public ObservableCollection<BrowserSlotViewModel> VisibleSlots { get; } = new();

    public PerformanceViewModel Performance { get; } = new();

    public GameLibraryViewModel Games { get; }

    public WorkspacesViewModel Workspaces { get; }

    public SettingsViewModel Settings { get; }

    /// <summary>
    /// These events are raised here for the view to do the UI and browser work.
    /// </summary>
    public event EventHandler? BackRequested;

    public event EventHandler? ForwardRequested;

    public event EventHandler? RefreshRequested;

    public event EventHandler? ZoomInRequested;

    public event EventHandler? ZoomOutRequested;

    public event EventHandler? CreateAccountDialogRequested;

    public event EventHandler? AddGameDialogRequested;

    public event EventHandler<GameDefinition>? NewGameAccountDialogRequested;

    public event EventHandler<GameCardViewModel>? RemoveGameConfirmationRequested;

    public event EventHandler<AccountProfileItemViewModel>? DeleteAccountConfirmationRequested;

    public event EventHandler<AccountProfileItemViewModel>? EditAccountDialogRequested;

    public event EventHandler<AccountUrlChange>? BrowserSessionUrlChanged;

    public event EventHandler<AccountProfileItemViewModel>? ReloadSessionConfirmationRequested;

    public event EventHandler<WorkspaceDialogRequest>? WorkspaceDialogRequested;

    public event EventHandler<WorkspacePresetItemViewModel>? DeleteWorkspaceConfirmationRequested;

    public event EventHandler<WorkspacePresetItemViewModel>? UpdateWorkspaceConfirmationRequested;

    public event EventHandler<BrowserSlotViewModel>? ActiveSlotChanged;

    public event EventHandler<BrowserSlotViewModel>? SlotAccountChanged;

    public event EventHandler<string>? BrowserSessionReloadRequested;

    /// <summary>
    /// Returns a Task so that DeleteAccountAsync can wait for subscribers to release the profile
    /// before its local data is removed. ReleaseProfileAsync awaits the handlers one at a time.
    /// </summary>
    public event Func<AccountProfile, Task>? ReleaseProfileRequested;

    public event EventHandler? CreateGroupDialogRequested;

    public event EventHandler<AccountGroupViewModel>? RenameGroupDialogRequested;

    public event EventHandler<AccountGroupViewModel>? DeleteGroupConfirmationRequested;

    public bool IsAccountsSection => SelectedSection == WorkspaceSection.Accounts;

    public bool IsWorkspacesSection => SelectedSection == WorkspaceSection.Workspaces;

    /// <summary>
    /// Recent and Favorites are filtered views of the game library, so they also count as the games
    /// section.
    /// </summary>
    public bool IsGamesSection => SelectedSection is
        WorkspaceSection.Games or WorkspaceSection.Recent or WorkspaceSection.Favorites;

    public bool IsSettingsSection => SelectedSection == WorkspaceSection.Settings;

    /// <summary>
    /// Single gives one cell, Two gives one row of two columns, and Three and Four both give a
    /// two-by-two grid.
    /// </summary>
    public int LayoutRows => SelectedLayout is WorkspaceLayoutMode.Three or WorkspaceLayoutMode.Four ? 2 : 1;

    public int LayoutColumns => SelectedLayout == WorkspaceLayoutMode.Single ? 1 : 2;

    public bool IsSingleLayout => SelectedLayout == WorkspaceLayoutMode.Single;

    public bool IsTwoLayout => SelectedLayout == WorkspaceLayoutMode.Two;

    public bool IsThreeLayout => SelectedLayout == WorkspaceLayoutMode.Three;

    public bool IsFourLayout => SelectedLayout == WorkspaceLayoutMode.Four;

    public bool IsSyncSynced => SyncStatusKind == SyncStatusKind.Synced;

    public bool IsSyncSyncing => SyncStatusKind == SyncStatusKind.Syncing;

    public bool IsSyncOfflinePending => SyncStatusKind == SyncStatusKind.OfflinePending;

    public bool IsSyncError => SyncStatusKind == SyncStatusKind.Error;

    /// <summary>
    /// Handler for the coordinator's StatusChanged event. It uses the pushed snapshot instead of
    /// reading CurrentStatus again.
    /// </summary>
    private void OnSyncStatusChanged(object? sender, SyncStatusSnapshot status)
    {
        SyncStatusKind = status.Kind;
        RefreshSyncStatusText(status);
    }

    /// <summary>
    /// Maps a snapshot to the short status text and its tooltip, and reads the coordinator's
    /// current status when no argument is given. The last successful sync time is converted from
    /// UTC to local time in the short general format. An offline state shows the pending count only
    /// when it is above zero, so 3 shows the count while 0 gets the generic waiting tooltip. Any
    /// unlisted kind clears both texts.
    /// </summary>
    private void RefreshSyncStatusText(SyncStatusSnapshot? snapshot = null)
    {
        var status = snapshot ?? _syncCoordinator.CurrentStatus;
        (SyncStatusText, SyncStatusTooltip) = status.Kind switch
        {
            SyncStatusKind.Synced => (
                "● Sincronizado",
                status.LastSuccessfulSyncUtc is { } last
                    ? $"Ultima sincronizacao: {last.ToLocalTime():g}"
                    : "Sincronizado"),
            SyncStatusKind.Syncing => (
                "↻ Sincronizando...",
                "Sincronizando alteracoes"),
            SyncStatusKind.OfflinePending => (
                "● Offline - alteracoes pendentes",
                status.PendingCount > 0
                    ? $"{status.PendingCount} alteracao(oes) aguardando conexao"
                    : "Aguardando conexao"),
            SyncStatusKind.Error => (
                "⚠ Erro de sincronizacao",
                "Nao foi possivel sincronizar - tentaremos novamente"),
            _ => (string.Empty, string.Empty)
        };
    }

    /// <summary>
    /// Runs after the coordinator has applied remote data; the result argument isn't read.
    /// </summary>
    private void OnSyncDataApplied(object? sender, SyncOnceResult result)
    {
        ReloadExternallyAppliedData();
    }

    /// <summary>
    /// Reloads everything the coordinator may have changed. Groups are reloaded into _groups before
    /// accounts are reconciled and groups are rebuilt, because the rebuild reads both. Passing
    /// reuseExisting false builds fresh group view models from the reloaded models.
    /// AcceptExternalBaselines runs last, once all view-model state reflects the reloaded data.
    /// </summary>
    private void ReloadExternallyAppliedData()
    {
        Games.Load();
        Workspaces.Load();

        _groups.Clear();
        _groups.AddRange(_groupStore.LoadGroups());
        ReconcileAccountsFromStore();
        RebuildAccountGroups(reuseExisting: false);
        RefreshRecentGames();
        AcceptExternalBaselines();
        BrowserStatus = "Sincronizacao aplicada";
    }

    /// <summary>
    /// Only stores that implement IOutboxTrackingStore are told to accept the external state; any
    /// other store is left untouched.
    /// </summary>
    private void AcceptExternalBaselines()
    {
        if (_accountStore is IOutboxTrackingStore accountOutbox)
            accountOutbox.AcceptExternalState();

        if (_groupStore is IOutboxTrackingStore groupOutbox)
            groupOutbox.AcceptExternalState();

        if (_gameStore is IOutboxTrackingStore gameOutbox)
            gameOutbox.AcceptExternalState();

        if (_workspaceStore is IOutboxTrackingStore workspaceOutbox)
            workspaceOutbox.AcceptExternalState();
    }

    /// <summary>
    /// The navigation and zoom commands only raise events for the view. Their CanExecute methods
    /// read CanGoBack, CanGoForward and ZoomPercent, whose change hooks make the commands re-query
    /// them.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNavigateBack))]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand(CanExecute = nameof(CanNavigateForward))]
    private void Forward() => ForwardRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void Refresh() => RefreshRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand(CanExecute = nameof(CanDecreaseZoom))]
    private void DecreaseZoom() => ZoomOutRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand(CanExecute = nameof(CanIncreaseZoom))]
    private void IncreaseZoom() => ZoomInRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void ShowCreateAccountDialog() =>
        CreateAccountDialogRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void ShowCreateGroupDialog() =>
        CreateGroupDialogRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Lists every entry of AccountGroups in display order, including the ungrouped entry at the
    /// end.
    /// </summary>
    public IReadOnlyList<AccountGroupOption> GetGroupOptions() =>
        AccountGroups
            .Select(g => new AccountGroupOption(g.Id, g.Name))
            .ToList();

    /// <summary>
    /// A blank or null name only sets a status message. The new group's sort order is the current
    /// group count, so with three groups it gets 3 and sorts after them. The whole list is saved
    /// before the view models are rebuilt.
    /// </summary>
    public void CreateGroup(string name)
    {
        var normalized = name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            BrowserStatus = "Perfil nao criado: informe um nome.";
            return;
        }

        var group = AccountGroup.Create(normalized, _groups.Count);
        _groups.Add(group);
        _groupStore.SaveGroups(_groups);

        RebuildAccountGroups();
        BrowserStatus = $"Perfil \"{normalized}\" criado";
    }

    /// <summary>
    /// A null Group marks the ungrouped entry, which can't be renamed. Unlike CreateGroup, a blank
    /// name is ignored without any status message. NotifyRenamed refreshes the existing view model,
    /// so no rebuild is needed.
    /// </summary>
    public void RenameGroup(AccountGroupViewModel groupVm, string newName)
    {
        if (groupVm.Group is null)
            return;

        var normalized = newName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        groupVm.Group.Name = normalized;
        groupVm.Group.UpdatedAt = DateTimeOffset.UtcNow;
        groupVm.NotifyRenamed();

        _groupStore.SaveGroups(_groups);
        BrowserStatus = $"Perfil renomeado para \"{normalized}\"";
    }

    /// <summary>
    /// Accounts in the deleted group, matched case-insensitively, move to ungrouped by having
    /// GroupId cleared, and they are saved before the group itself is removed and saved. The name
    /// is read before the rebuild drops this view model from AccountGroups.
    /// </summary>
    public void DeleteGroup(AccountGroupViewModel groupVm)
    {
        if (groupVm.Group is null)
            return;

        foreach (var account in Accounts.Where(a =>
                     string.Equals(a.Profile.GroupId, groupVm.Group.Id, StringComparison.OrdinalIgnoreCase)))
        {
            account.Profile.GroupId = null;
            account.Profile.UpdatedAt = DateTimeOffset.UtcNow;
        }

        SaveAccounts();

        _groups.RemoveAll(g => g.Id == groupVm.Group.Id);
        _groupStore.SaveGroups(_groups);

        var deletedName = groupVm.Name;
        RebuildAccountGroups();
        BrowserStatus = $"Perfil \"{deletedName}\" excluido";
    }

    /// <summary>
    /// Does nothing when the group is unchanged. The comparison ignores case and treats two nulls
    /// as equal, so moving an ungrouped account to null does nothing.
    /// </summary>
    public void MoveAccountToGroup(AccountProfileItemViewModel account, string? groupId)
    {
        if (string.Equals(account.Profile.GroupId, groupId, StringComparison.OrdinalIgnoreCase))
            return;

        account.Profile.GroupId = groupId;
        account.Profile.UpdatedAt = DateTimeOffset.UtcNow;
        SaveAccounts();
        RebuildAccountGroups();
    }

    /// <summary>
    /// Wires the view model's rename and delete requests to this class's dialog events. A null
    /// group produces the ungrouped entry.
    /// </summary>
    private AccountGroupViewModel CreateGroupItem(AccountGroup? group)
    {
        var groupVm = new AccountGroupViewModel(group);
        groupVm.RenameRequested += (_, _) => RenameGroupDialogRequested?.Invoke(this, groupVm);
        groupVm.DeleteRequested += (_, _) => DeleteGroupConfirmationRequested?.Invoke(this, groupVm);
        return groupVm;
    }

    /// <summary>
    /// Rebuilds AccountGroups from _groups and Accounts. With reuseExisting, current view models
    /// are kept by Id, the ungrouped one under the empty string, so the view keeps the same
    /// objects; otherwise new ones are made. An account whose GroupId is blank or names no known
    /// group lands in the ungrouped entry; an account still pointing at a group removed elsewhere
    /// shows up there. The ungrouped entry is added last.
    /// </summary>
    private void RebuildAccountGroups(bool reuseExisting = true)
    {
        var existingById = reuseExisting
            ? AccountGroups.ToDictionary(g => g.Id ?? string.Empty)
            : new Dictionary<string, AccountGroupViewModel>(StringComparer.OrdinalIgnoreCase);

        var orderedGroups = _groups
            .OrderBy(g => g.SortOrder)
            .ThenBy(g => g.CreatedAt)
            .ToList();

        var knownGroupIds = new HashSet<string>(
            orderedGroups.Select(g => g.Id),
            StringComparer.OrdinalIgnoreCase);

        // Cleared before refilling, so groups no longer in _groups drop out and kept view models
        // are re-added in the new order.
        AccountGroups.Clear();

        foreach (var group in orderedGroups)
        {
            if (!existingById.TryGetValue(group.Id, out var groupVm))
                groupVm = CreateGroupItem(group);

            // Each member list is rebuilt from scratch, so an account that moved doesn't stay
            // listed in its old group.
            groupVm.Accounts.Clear();
            foreach (var account in Accounts.Where(a =>
                         string.Equals(a.Profile.GroupId, group.Id, StringComparison.OrdinalIgnoreCase)))
            {
                groupVm.Accounts.Add(account);
            }

            groupVm.NotifyAccountsChanged();
            AccountGroups.Add(groupVm);
        }

        // Found under the empty-string key only when existing view models were indexed; otherwise
        // a new ungrouped entry is built.
        if (!existingById.TryGetValue(string.Empty, out var ungrouped))
            ungrouped = CreateGroupItem(null);

        ungrouped.Accounts.Clear();
        foreach (var account in Accounts.Where(a =>
                     string.IsNullOrWhiteSpace(a.Profile.GroupId) ||
                     !knownGroupIds.Contains(a.Profile.GroupId)))
        {
            ungrouped.Accounts.Add(account);
        }

        ungrouped.NotifyAccountsChanged();
        AccountGroups.Add(ungrouped);
    }

    [RelayCommand]
    private void ShowAccounts() => SelectedSection = WorkspaceSection.Accounts;

    [RelayCommand]
    private void ShowWorkspaces() => SelectedSection = WorkspaceSection.Workspaces;

    [RelayCommand]
    private void ShowSettings() => SelectedSection = WorkspaceSection.Settings;

    [RelayCommand]
    private void ShowGames() => SelectedSection = WorkspaceSection.Games;

    [RelayCommand]
    private void ShowFavorites() => SelectedSection = WorkspaceSection.Favorites;

    [RelayCommand]
    private void ShowRecent() => SelectedSection = WorkspaceSection.Recent;

    /// <summary>
    /// The glyph points to where the sidebar would go; OnIsSidebarCollapsedChanged raises its
    /// change notification.
    /// </summary>
    public string SidebarToggleGlyph => IsSidebarCollapsed ? "›" : "‹";

    [RelayCommand]
    private void ToggleSidebar() => IsSidebarCollapsed = !IsSidebarCollapsed;

    [RelayCommand]
    private void ToggleHeader() => IsHeaderCollapsed = !IsHeaderCollapsed;

    /// <summary>
    /// Derived: true only while both the sidebar and the header are collapsed. Both collapse hooks
    /// raise its change notification.
    /// </summary>
    public bool IsFocusMode => IsSidebarCollapsed && IsHeaderCollapsed;

    [RelayCommand]
    private void ToggleFocusMode()
    {
        var next = !IsFocusMode;
        IsSidebarCollapsed = next;
        IsHeaderCollapsed = next;
    }

    [RelayCommand]
    private void RestoreChrome()
    {
        if (IsFocusMode)
            ToggleFocusMode();
        else
            IsHeaderCollapsed = false;
    }

    [RelayCommand]
    private void ToggleFullscreen() => IsFullscreen = !IsFullscreen;

    public event EventHandler? LogoutRequested;

    [RelayCommand]
    private void RequestLogout() => LogoutRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// An explicitly passed account wins. Otherwise the accounts tied to the game decide: one is
    /// opened directly, several raise AccountChoiceRequested, and none only sets a status message.
    /// </summary>
    public void OpenGame(GameDefinition game, AccountProfileItemViewModel? account = null)
    {
        var related = Accounts.Where(a => a.Profile.GameId == game.Id).ToList();
        if (account is not null)
        {
            SelectAccount(account);
        }
        else if (related.Count == 1)
        {
            SelectAccount(related[0]);
        }
        else if (related.Count > 1)
        {
            AccountChoiceRequested?.Invoke(this, new GameAccountChoice(game, related));
        }
        else
        {
            BrowserStatus = "Crie uma conta para abrir este jogo";
        }
    }

    public event EventHandler<GameAccountChoice>? AccountChoiceRequested;

    /// <summary>
    /// Goes through CreateAccount with the game's Id, so the same name and URL checks apply.
    /// </summary>
    public void CreateGameAccount(GameDefinition game, string name, string url, string? groupId = null) =>
        CreateAccount(name, url, game.Id, groupId);

    public void AddGame(GameDefinition game) => Games.Add(game);

    /// <summary>
    /// Accounts linked to the removed game are detached and saved before the card leaves the
    /// library.
    /// </summary>
    public void RemoveGame(GameCardViewModel card)
    {
        foreach (var account in Accounts.Where(account => account.Profile.GameId == card.Game.Id))
        {
            account.Profile.GameId = null;
            account.Profile.UpdatedAt = DateTimeOffset.UtcNow;
        }

        SaveAccounts();
        Games.RemoveCard(card);
    }

    [RelayCommand]
    private void ShowSaveWorkspaceDialog() => ShowCreateWorkspaceDialog();

    /// <summary>
    /// A new workspace starts from the current layout and the accounts of all four slots, hidden
    /// ones included. Its null Id makes SaveWorkspaceFromDialog create a preset.
    /// </summary>
    private void ShowCreateWorkspaceDialog()
    {
        var snapshot = BuildCurrentWorkspaceSlotSnapshot();
        var request = new WorkspaceDialogRequest(null, string.Empty, SelectedLayout, snapshot.SlotAccountIds, BuildWorkspaceAccountOptions());
        WorkspaceDialogRequested?.Invoke(this, request);
    }

    /// <summary>
    /// Editing starts from the stored preset values, not from the current window state.
    /// </summary>
    private void ShowEditWorkspaceDialog(WorkspacePresetItemViewModel item)
    {
        var request = new WorkspaceDialogRequest(
            item.Preset.Id,
            item.Preset.Name,
            item.Preset.LayoutMode,
            item.Preset.SlotAccountIds,
            BuildWorkspaceAccountOptions());
        WorkspaceDialogRequested?.Invoke(this, request);
    }

    /// <summary>
    /// Options are sorted by account name, ignoring case under the current culture.
    /// </summary>
    private IReadOnlyList<WorkspaceAccountOption> BuildWorkspaceAccountOptions()
    {
        return Accounts
            .OrderBy(account => account.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(account => new WorkspaceAccountOption(account.Profile.Id, BuildAccountOptionLabel(account)))
            .ToList();
    }

    /// <summary>
    /// Appends the group name in parentheses when a real group lists the account, so an account in
    /// group G reads "Name (G)". Ungrouped accounts show their bare name.
    /// </summary>
    private string BuildAccountOptionLabel(AccountProfileItemViewModel account)
    {
        var group = AccountGroups.FirstOrDefault(g =>
            !g.IsUngrouped && g.Accounts.Any(a => a.Profile.Id == account.Profile.Id));

        return group is null ? account.Name : $"{account.Name} ({group.Name})";
    }

    /// <summary>
    /// A null workspaceId creates a preset. A non-null one must match a loaded preset; if it
    /// doesn't, only a status message is set.
    /// </summary>
    public void SaveWorkspaceFromDialog(
        string? workspaceId,
        string name,
        WorkspaceLayoutMode layout,
        IReadOnlyDictionary<int, string> slotAccountIds)
    {
        if (workspaceId is null)
        {
            Workspaces.SaveFromDialog(name, layout, slotAccountIds);
            BrowserStatus = $"Workspace \"{name}\" salvo";
            return;
        }

        var item = Workspaces.Presets.FirstOrDefault(preset => preset.Preset.Id == workspaceId);
        if (item is null)
        {
            BrowserStatus = "Workspace nao encontrado para atualizar.";
            return;
        }

        Workspaces.UpdateFromDialog(item, name, layout, slotAccountIds);
        BrowserStatus = $"Workspace \"{name}\" atualizado";
    }

    /// <summary>
    /// Overwrites the preset with the current window state, including the active slot number that
    /// the create dialog leaves out.
    /// </summary>
    public void UpdateWorkspaceWithCurrent(WorkspacePresetItemViewModel item)
    {
        var snapshot = BuildCurrentWorkspaceSlotSnapshot();
        Workspaces.UpdateWithCurrent(item, SelectedLayout, snapshot.SlotAccountIds, snapshot.ActiveSlotNumber);
        BrowserStatus = $"Workspace \"{item.Preset.Name}\" atualizado";
    }

    /// <summary>
    /// Applies a preset to the window. Each slot gets the preset's account or none. A listed
    /// account that no longer exists triggers the warning status, and an account listed for two
    /// slots stays only in the lower-numbered one. Slots are assigned without saving; then the
    /// layout is set, with undefined values falling back to Single, and the active slot is chosen.
    /// The closing SaveWorkspaceSettings persists the result even when neither the layout nor the
    /// active slot changed.
    /// </summary>
    public void OpenWorkspace(WorkspacePresetItemViewModel item)
    {
        var preset = item.Preset;
        SelectedSection = WorkspaceSection.Accounts;

        var layout = Enum.IsDefined(preset.LayoutMode)
            ? preset.LayoutMode
            : WorkspaceLayoutMode.Single;
        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hasMissingAccount = false;

        foreach (var slot in AllSlots)
        {
            AccountProfileItemViewModel? account = null;
            if (preset.SlotAccountIds.TryGetValue(slot.SlotNumber, out var accountId) &&
                !string.IsNullOrWhiteSpace(accountId))
            {
                account = FindAccount(accountId);
                if (account is null)
                    hasMissingAccount = true;
                else if (!assigned.Add(account.Profile.Id))
                    account = null;
            }

            AssignAccountToSlot(slot, account, persist: false);
        }

        SetLayout(layout);

        var activeSlotNumber = preset.ActiveSlotNumber;
        // Prefers the preset's active slot if it is visible and filled, then the first visible
        // filled slot, then the first visible slot.
        var activeSlot = activeSlotNumber is null
            ? null
            : VisibleSlots.FirstOrDefault(slot => slot.SlotNumber == activeSlotNumber && slot.HasAccount);
        ActiveSlot = activeSlot ??
            VisibleSlots.FirstOrDefault(slot => slot.HasAccount) ??
            VisibleSlots.FirstOrDefault();

        // Stamping LastOpenedAt before TouchLastOpened lets the library save the updated time.
        preset.LastOpenedAt = DateTimeOffset.UtcNow;
        Workspaces.TouchLastOpened(item);
        SaveWorkspaceSettings();
        BrowserStatus = hasMissingAccount
            ? "Uma conta deste workspace nao esta mais disponivel."
            : $"Workspace \"{preset.Name}\" aplicado";
    }

    /// <summary>
    /// Captures all four slots and maps empty ones to null. The active slot number is kept only
    /// when that slot is visible and has an account, so no empty or hidden slot is recorded as
    /// active.
    /// </summary>
    private (Dictionary<int, string?> SlotAccountIds, int? ActiveSlotNumber) BuildCurrentWorkspaceSlotSnapshot()
    {
        var slotAccounts = AllSlots.ToDictionary(
            slot => slot.SlotNumber,
            slot => slot.AssignedAccount?.Profile.Id);
        var activeSlotNumber = ActiveSlot is { } activeSlot &&
            VisibleSlots.Contains(activeSlot) &&
            activeSlot.HasAccount
                ? activeSlot.SlotNumber
                : (int?)null;
        return (slotAccounts, activeSlotNumber);
    }

    [RelayCommand]
    private void SelectAccount(AccountProfileItemViewModel? account)
    {
        if (account is null)
            return;

        SelectedSection = WorkspaceSection.Accounts;

        var existingSlot = VisibleSlots.FirstOrDefault(slot =>
            slot.AssignedAccount?.Profile.Id == account.Profile.Id);

        if (existingSlot is not null)
        {
            ActiveSlot = existingSlot;
            return;
        }

        var targetSlot = ActiveSlot is not null && VisibleSlots.Contains(ActiveSlot)
            ? ActiveSlot
            : VisibleSlots.FirstOrDefault();

        if (targetSlot is null)
            return;

        ClearHiddenDuplicate(account.Profile.Id);
        AssignAccountToSlot(targetSlot, account, persist: true);
        ActiveSlot = targetSlot;
    }

    [RelayCommand]
    private void ActivateSlot(BrowserSlotViewModel? slot)
    {
        if (slot is not null && VisibleSlots.Contains(slot))
            ActiveSlot = slot;
    }

    [RelayCommand]
    private void UseSingleLayout() => SetLayout(WorkspaceLayoutMode.Single);

    [RelayCommand]
    private void UseTwoLayout() => SetLayout(WorkspaceLayoutMode.Two);

    [RelayCommand]
    private void UseThreeLayout() => SetLayout(WorkspaceLayoutMode.Three);

    [RelayCommand]
    private void UseFourLayout() => SetLayout(WorkspaceLayoutMode.Four);

    /// <summary>
    /// After trimming, the name must not be blank, and the URL must be blank or an absolute http or
    /// https address; a blank URL is stored as an empty string. The new account is saved, placed in
    /// its group and opened at once through SelectAccount.
    /// </summary>
    public void CreateAccount(string name, string startUrl, string? gameId = null, string? groupId = null)
    {
        var normalizedName = name?.Trim() ?? string.Empty;
        var normalizedUrl = string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedName) ||
            !TryNormalizeOptionalHttpUrl(startUrl, out normalizedUrl))
        {
            BrowserStatus = "Conta nao criada: dados invalidos";
            return;
        }

        var profile = AccountProfile.Create(normalizedName, normalizedUrl);
        profile.GameId = gameId;
        profile.GroupId = groupId;
        var account = CreateAccountItem(profile);
        Accounts.Add(account);
        Performance.RegisteredProfileCount = Accounts.Count;
        SaveAccounts();
        RebuildAccountGroups();
        SelectAccount(account);
    }

    /// <summary>
    /// Rejects input the same way CreateAccount does. It records whether the start URL changed,
    /// compared ordinally, and whether HasUsableUrl held before the edit, because the browser
    /// reaction depends on both.
    /// </summary>
    public void UpdateAccount(AccountProfileItemViewModel account, string name, string url)
    {
        var normalizedName = name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedName) ||
            !TryNormalizeOptionalHttpUrl(url, out var normalizedUrl))
        {
            BrowserStatus = "Conta nao atualizada: dados invalidos";
            return;
        }

        var urlChanged = !string.Equals(
            account.Profile.StartUrl,
            normalizedUrl,
            StringComparison.Ordinal);
        var wasUsable = account.Profile.HasUsableUrl;

        account.Profile.Name = normalizedName;
        account.Profile.StartUrl = normalizedUrl;
        // Clear any previously remembered URL so the new start URL takes effect
        // on the next navigation.
        account.Profile.LastUrl = normalizedUrl.Length == 0 ? null : normalizedUrl;
        account.Profile.UpdatedAt = DateTimeOffset.UtcNow;
        account.NotifyProfileChanged();
        SaveAccounts();

        // Every slot showing the account is refreshed, hidden ones included.
        foreach (var slot in AllSlots.Where(slot => slot.AssignedAccount?.Profile.Id == account.Profile.Id))
        {
            // Rebind the card's detail rows (name/url) now that the profile changed.
            slot.NotifyAccountDetailsChanged();
        }

        if (ActiveSlot?.AssignedAccount?.Profile.Id == account.Profile.Id)
        {
            CurrentProfile = account.Profile;
            CurrentUrl = normalizedUrl;
        }

        var isUsable = account.Profile.HasUsableUrl;
        // When HasUsableUrl flips, for example from a blank URL to a real one, SlotAccountChanged
        // is raised for each slot showing the account. A change between two usable URLs raises
        // BrowserSessionUrlChanged once instead.
        if (wasUsable != isUsable)
        {
            foreach (var slot in AllSlots.Where(slot => slot.AssignedAccount?.Profile.Id == account.Profile.Id))
                SlotAccountChanged?.Invoke(this, slot);
        }
        else if (urlChanged && isUsable)
        {
            // Hot-swap the open browser session instead of recreating the panel.
            BrowserSessionUrlChanged?.Invoke(this, new AccountUrlChange(account.Profile.Id, normalizedUrl));
        }

        BrowserStatus = "Conta atualizada";
    }

    /// <summary>
    /// Records the page an account's browser is on. Relative URLs and other schemes are ignored,
    /// and an unchanged value skips the save.
    /// </summary>
    public void UpdateAccountLastUrl(string accountId, string url)
    {
        if (!TryNormalizeHttpUrl(url, out var normalizedUrl))
            return;

        var account = Accounts.FirstOrDefault(candidate => candidate.Profile.Id == accountId);
        if (account is null || account.Profile.LastUrl == normalizedUrl)
            return;

        account.Profile.LastUrl = normalizedUrl;
        SaveAccounts();
    }

    /// <summary>
    /// Every slot showing the account gets the sample, hidden ones included, before it is forwarded
    /// to Performance.
    /// </summary>
    public void UpdateSessionResourceUsage(BrowserSessionResourceUsage usage)
    {
        foreach (var slot in AllSlots.Where(slot => slot.AssignedAccount?.Profile.Id == usage.AccountId))
        {
            slot.UpdateResourceUsage(usage.MemoryBytes, usage.CpuPercentage, usage.SessionDuration);
        }

        Performance.UpdateUsage(usage);
    }

    /// <summary>
    /// Visibility is refreshed right after registering, so a new session for an account already in
    /// a visible slot is counted as visible.
    /// </summary>
    public void RegisterBrowserSession(AccountProfile profile)
    {
        Performance.RegisterSession(profile);
        UpdatePerformanceVisibility();
    }

    public void UnregisterBrowserSession(string accountId)
    {
        Performance.RemoveSession(accountId);
    }

    public void ReloadBrowserSession(string accountId)
    {
        BrowserSessionReloadRequested?.Invoke(this, accountId);
    }

    /// <summary>
    /// Refuses to delete the last account. Subscribers to ReleaseProfileRequested are awaited
    /// before slots are cleared, the item is unsubscribed and removed, and the list is saved. Only
    /// then are the profile's local files deleted, and a failure at that step only changes the
    /// status text, since the account is already gone from Accounts.
    /// </summary>
    public async Task DeleteAccountAsync(AccountProfileItemViewModel account)
    {
        if (Accounts.Count <= 1)
        {
            BrowserStatus = "A ultima conta nao pode ser excluida";
            return;
        }

        BrowserStatus = "Liberando perfil local";
        IsBrowserTransitioning = VisibleSlots.Any(slot =>
            slot.AssignedAccount?.Profile.Id == account.Profile.Id);
        await ReleaseProfileAsync(account.Profile);

        foreach (var slot in AllSlots.Where(slot => slot.AssignedAccount?.Profile.Id == account.Profile.Id))
        {
            slot.SetAssignedAccount(null);
            SlotAccountChanged?.Invoke(this, slot);
        }

        account.DeleteRequested -= OnAccountDeleteRequested;
        account.EditRequested -= OnAccountEditRequested;
        Accounts.Remove(account);
        Performance.RegisteredProfileCount = Accounts.Count;
        SaveAccounts();
        RebuildAccountGroups();
        BrowserStatus = "Removendo dados locais";
        var (dataDeleted, dataMessage) = await _accountStore.TryDeleteProfileDataAsync(account.Profile.Id);
        BrowserStatus = dataDeleted
            ? "Conta excluida"
            : $"Conta removida. Nao foi possivel apagar todos os dados locais: {dataMessage}";

        // If the active slot ended up empty, it is refilled. The first account shown in no slot
        // goes into the first visible slot, or into slot 1 if none is visible, without saving.
        // When no free account exists, that slot just becomes active while empty.
        if (ActiveSlot?.HasAccount != true)
        {
            var assignedIds = new HashSet<string>(
                AllSlots.Where(s => s.HasAccount).Select(s => s.AssignedAccount!.Profile.Id),
                StringComparer.OrdinalIgnoreCase);

            var nextAccount = Accounts.FirstOrDefault(candidate => !assignedIds.Contains(candidate.Profile.Id));
            var targetSlot = VisibleSlots.FirstOrDefault() ?? AllSlots[0];
            if (nextAccount is not null)
                AssignAccountToSlot(targetSlot, nextAccount, persist: false);

            ActiveSlot = targetSlot;
        }

        // Persists the final slot state once, after all the assignments above.
        SaveWorkspaceSettings();
    }

    /// <summary>
    /// Loads accounts at startup. A profile with no game whose start URL equals a fixed address is
    /// linked to the library game with that same start URL, if the library has one. The list is
    /// saved afterwards so any such link is stored.
    /// </summary>
    private void LoadAccounts()
    {
        Accounts.Clear();
        var defaultGame = Games.Games.FirstOrDefault(game =>
            string.Equals(game.StartUrl, "https://ravoxidle.com.br/jogar", StringComparison.OrdinalIgnoreCase));
        foreach (var profile in _accountStore.LoadAccounts())
        {
            if (profile.GameId is null &&
                string.Equals(profile.StartUrl, "https://ravoxidle.com.br/jogar", StringComparison.OrdinalIgnoreCase) &&
                defaultGame is not null)
            {
                profile.GameId = defaultGame.Id;
            }

            Accounts.Add(CreateAccountItem(profile));
        }

        SaveAccounts();
        Performance.RegisteredProfileCount = Accounts.Count;
    }

    /// <summary>
    /// Brings Accounts in line with the store after an external change, keeping existing view-model
    /// instances so that slots, groups and selection keep their references. Accounts missing from
    /// the store are unsubscribed and taken out of their slots, known ones are overwritten field by
    /// field, and new ones get fresh items. ToList copies the removal set because Accounts changes
    /// during the loop.
    /// </summary>
    private void ReconcileAccountsFromStore()
    {
        var loaded = _accountStore.LoadAccounts()
            .ToDictionary(account => account.Id, StringComparer.OrdinalIgnoreCase);
        var existing = Accounts
            .ToDictionary(account => account.Profile.Id, StringComparer.OrdinalIgnoreCase);

        foreach (var account in Accounts.Where(account => !loaded.ContainsKey(account.Profile.Id)).ToList())
        {
            account.DeleteRequested -= OnAccountDeleteRequested;
            account.EditRequested -= OnAccountEditRequested;
            foreach (var slot in AllSlots.Where(slot => slot.AssignedAccount?.Profile.Id == account.Profile.Id))
            {
                slot.SetAssignedAccount(null);
                SlotAccountChanged?.Invoke(this, slot);
            }

            Accounts.Remove(account);
        }

        foreach (var profile in loaded.Values)
        {
            if (existing.TryGetValue(profile.Id, out var account))
            {
                var wasUsable = account.Profile.HasUsableUrl;
                CopyProfile(profile, account.Profile);
                account.NotifyProfileChanged();
                // Detail rows are refreshed for each slot. SlotAccountChanged is raised only when
                // HasUsableUrl flipped, the same rule UpdateAccount follows.
                foreach (var slot in AllSlots.Where(slot => slot.AssignedAccount?.Profile.Id == account.Profile.Id))
                {
                    slot.NotifyAccountDetailsChanged();
                    if (wasUsable != account.Profile.HasUsableUrl)
                        SlotAccountChanged?.Invoke(this, slot);
                }
            }
            else
            {
                Accounts.Add(CreateAccountItem(profile));
            }
        }

        Performance.RegisteredProfileCount = Accounts.Count;
        UpdatePerformanceVisibility();
        RefreshActiveSlotAfterExternalAccountRefresh();
    }

    /// <summary>
    /// Reapplies the active slot's possibly changed profile to the toolbar without calling
    /// UpdateCurrentProfileFromActiveSlot. As a result, applying a sync doesn't stamp LastOpenedAt
    /// or save accounts.
    /// </summary>
    private void RefreshActiveSlotAfterExternalAccountRefresh()
    {
        var activeAccount = ActiveSlot?.AssignedAccount;
        if (activeAccount is not null)
        {
            CurrentProfile = activeAccount.Profile;
            CurrentUrl = ResolveDisplayUrl(activeAccount.Profile);
            UpdateSelectedAccount(activeAccount.Profile.Id);
            return;
        }

        CurrentUrl = string.Empty;
        CanGoBack = false;
        CanGoForward = false;
        UpdateSelectedAccount(null);
    }

    /// <summary>
    /// Copies every field except Id, which already matches because the target was looked up by it.
    /// </summary>
    private static void CopyProfile(AccountProfile source, AccountProfile target)
    {
        target.Name = source.Name;
        target.StartUrl = source.StartUrl;
        target.CreatedAt = source.CreatedAt;
        target.LastUrl = source.LastUrl;
        target.GameId = source.GameId;
        target.LastOpenedAt = source.LastOpenedAt;
        target.GroupId = source.GroupId;
        target.UpdatedAt = source.UpdatedAt;
    }

    /// <summary>
    /// Restores the layout and slot assignments at startup, and undefined layout values fall back
    /// to Single. A saved account is placed only in the first slot that lists it; a missing or
    /// repeated one empties its slot. The explicit UpdateCurrentProfileFromActiveSlot covers the
    /// case where ActiveSlot receives its current value and no hook runs. The final save writes
    /// back the cleaned state.
    /// </summary>
    private void LoadWorkspaceSettings()
    {
        var settings = _settingsStore.Load();
        SelectedLayout = settings.WorkspaceLayout;

        if (!Enum.IsDefined(SelectedLayout))
            SelectedLayout = WorkspaceLayoutMode.Single;

        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in AllSlots)
        {
            if (settings.SlotAccounts.TryGetValue(slot.SlotNumber, out var accountId))
            {
                var account = FindAccount(accountId);
                if (account is not null && assigned.Add(account.Profile.Id))
                    slot.SetAssignedAccount(account);
                else
                    slot.SetAssignedAccount(null);
            }
        }

        // Slot 1 falls back to the first account, so the window shows a session whenever any
        // account exists.
        if (AllSlots[0].AssignedAccount is null && Accounts.Count > 0)
            AllSlots[0].SetAssignedAccount(Accounts[0]);

        RefreshVisibleSlots();

        var activeSlotNumber = settings.ActiveSlotNumber;
        var activeSlot = activeSlotNumber is null
            ? null
            : VisibleSlots.FirstOrDefault(slot => slot.SlotNumber == activeSlotNumber && slot.HasAccount);
        ActiveSlot = activeSlot ??
            VisibleSlots.FirstOrDefault(slot => slot.HasAccount) ??
            VisibleSlots.FirstOrDefault();

        UpdateCurrentProfileFromActiveSlot();
        SaveWorkspaceSettings();
    }

    private AccountProfileItemViewModel CreateAccountItem(AccountProfile profile)
    {
        var account = new AccountProfileItemViewModel(profile);
        account.DeleteRequested += OnAccountDeleteRequested;
        account.EditRequested += OnAccountEditRequested;
        return account;
    }

    /// <summary>
    /// Checks for the last account before even asking for confirmation; DeleteAccountAsync checks
    /// again because it is public.
    /// </summary>
    private void OnAccountDeleteRequested(object? sender, EventArgs e)
    {
        if (sender is not AccountProfileItemViewModel account)
            return;

        if (Accounts.Count <= 1)
        {
            BrowserStatus = "A ultima conta nao pode ser excluida";
            return;
        }

        DeleteAccountConfirmationRequested?.Invoke(this, account);
    }

    private void OnAccountEditRequested(object? sender, EventArgs e)
    {
        if (sender is AccountProfileItemViewModel account)
            EditAccountDialogRequested?.Invoke(this, account);
    }

    /// <summary>
    /// An id that matches no account is ignored.
    /// </summary>
    private void OnPerformanceOpenSessionRequested(object? sender, string accountId)
    {
        var account = FindAccount(accountId);
        if (account is not null)
            SelectAccount(account);
    }

    private void OnPerformanceReloadSessionRequested(object? sender, string accountId)
    {
        var account = FindAccount(accountId);
        if (account is not null)
            ReloadSessionConfirmationRequested?.Invoke(this, account);
    }

    /// <summary>
    /// Handles a slot's own account picker, and the slot becomes active first. An unknown id
    /// empties the slot. An account already shown in any other slot, hidden ones included, is
    /// refused: the picker is reverted and focus moves to the slot holding that account.
    /// </summary>
    private void OnSlotAccountSelectionRequested(object? sender, string accountId)
    {
        if (sender is not BrowserSlotViewModel slot)
            return;

        ActiveSlot = slot;
        var account = FindAccount(accountId);
        if (account is null)
        {
            AssignAccountToSlot(slot, null, persist: true);
            return;
        }

        var occupied = AllSlots.FirstOrDefault(candidate =>
            !ReferenceEquals(candidate, slot) &&
            candidate.AssignedAccount?.Profile.Id == account.Profile.Id);

        if (occupied is not null)
        {
            BrowserStatus = "Esta conta ja esta aberta em outro painel.";
            slot.RevertAssignedAccountId();
            ActiveSlot = occupied;
            return;
        }

        AssignAccountToSlot(slot, account, persist: true);
    }

    /// <summary>
    /// Common path for putting an account in a slot. It updates the toolbar if the slot is active,
    /// tells the view to rebuild that panel and refreshes which sessions Performance treats as
    /// visible. It saves the slot layout only when persist is true, so callers that assign several
    /// slots pass false and save once themselves.
    /// </summary>
    private void AssignAccountToSlot(BrowserSlotViewModel slot, AccountProfileItemViewModel? account, bool persist)
    {
        slot.SetAssignedAccount(account);
        if (ReferenceEquals(slot, ActiveSlot))
            UpdateCurrentProfileFromActiveSlot();

        SlotAccountChanged?.Invoke(this, slot);
        UpdatePerformanceVisibility();

        if (persist)
            SaveWorkspaceSettings();
    }

    /// <summary>
    /// Empties hidden slots holding the account, so it can move into a visible slot without
    /// appearing twice.
    /// </summary>
    private void ClearHiddenDuplicate(string accountId)
    {
        foreach (var slot in AllSlots.Where(slot =>
                     !VisibleSlots.Contains(slot) &&
                     slot.AssignedAccount?.Profile.Id == accountId))
        {
            AssignAccountToSlot(slot, null, persist: false);
        }
    }

    /// <summary>
    /// Does nothing for the current layout. Otherwise it recomputes the visible slots, and if the
    /// active slot is now hidden it moves focus to the first visible one; going from Four to Two
    /// with slot 3 active makes slot 1 active. It then saves and refreshes visibility.
    /// </summary>
    private void SetLayout(WorkspaceLayoutMode layout)
    {
        if (SelectedLayout == layout)
            return;

        SelectedLayout = layout;
        RefreshVisibleSlots();

        if (ActiveSlot is null || !VisibleSlots.Contains(ActiveSlot))
            ActiveSlot = VisibleSlots.FirstOrDefault();

        SaveWorkspaceSettings();
        UpdatePerformanceVisibility();
    }

    /// <summary>
    /// Takes the first N slots, where N is the layout's numeric value, so a value of 3 shows slots
    /// 1 to 3.
    /// </summary>
    private void RefreshVisibleSlots()
    {
        VisibleSlots.Clear();
        foreach (var slot in AllSlots.Take((int)SelectedLayout))
            VisibleSlots.Add(slot);

        OnPropertyChanged(nameof(LayoutRows));
        OnPropertyChanged(nameof(LayoutColumns));
        UpdatePerformanceVisibility();
    }

    /// <summary>
    /// Sends Performance the ids of accounts in visible slots, skipping empty slots.
    /// </summary>
    private void UpdatePerformanceVisibility()
    {
        Performance.UpdateVisibleAccounts(
            VisibleSlots
                .Select(slot => slot.AssignedAccount?.Profile.Id)
                .Where(accountId => !string.IsNullOrWhiteSpace(accountId))
                .Cast<string>());
    }

    private AccountProfileItemViewModel? FindAccount(string accountId) =>
        Accounts.FirstOrDefault(account => account.Profile.Id == accountId);

    /// <summary>
    /// Writes the whole profile list on each call.
    /// </summary>
    private void SaveAccounts() =>
        _accountStore.SaveAccounts(Accounts.Select(account => account.Profile));

    /// <summary>
    /// Loads the current settings and overwrites only the layout, the slot map and the active slot
    /// number, so other settings fields are kept. Empty slots are stored with a null id.
    /// </summary>
    private void SaveWorkspaceSettings()
    {
        var settings = _settingsStore.Load();
        settings.WorkspaceLayout = SelectedLayout;
        settings.SlotAccounts = AllSlots.ToDictionary(
            slot => slot.SlotNumber,
            slot => slot.AssignedAccount?.Profile.Id);
        settings.ActiveSlotNumber = ActiveSlot?.SlotNumber;
        _settingsStore.Save(settings);
    }

    /// <summary>
    /// Invoking a multicast Func returning Task directly would return only the last handler's task.
    /// Walking the invocation list instead awaits each handler in turn, and an exception from one
    /// stops the rest.
    /// </summary>
    private async Task ReleaseProfileAsync(AccountProfile profile)
    {
        var handlers = ReleaseProfileRequested?.GetInvocationList();
        if (handlers is null)
            return;

        foreach (var handler in handlers.Cast<Func<AccountProfile, Task>>())
            await handler(profile);
    }

    private bool CanNavigateBack() => CanGoBack;

    private bool CanNavigateForward() => CanGoForward;

    /// <summary>
    /// Zoom out is allowed above 25 percent and zoom in below 300, so at exactly 25 only zoom in
    /// stays enabled.
    /// </summary>
    private bool CanDecreaseZoom() => ZoomPercent > 25;

    private bool CanIncreaseZoom() => ZoomPercent < 300;

    /// <summary>
    /// Builds every store against one path provider, which is scoped to the signed-in user's Id
    /// unless an override is passed. Sync events are subscribed and the status text is set before
    /// any store exists. Games is created before LoadAccounts because the default-game link reads
    /// it, and the slots exist before settings are loaded. ApplyStartupBehavior runs last so that
    /// it can override the restored slots.
    /// </summary>
    public MainWindowViewModel(AuthSessionService authSession, ISyncCoordinator syncCoordinator, AppPathProvider? pathProviderOverride = null)
    {
        // Local function given to each outbox store as its change callback. It reads
        // _syncCoordinator only when called, and that field is assigned before any store is built.
        void NotifyMutation() =>
            _syncCoordinator.RequestSync(SyncTrigger.Mutation);

        var pathProvider = pathProviderOverride
            ?? new AppPathProvider(null, authSession.CurrentUser?.Id);
        _syncCoordinator = syncCoordinator;
        _syncCoordinator.StatusChanged += OnSyncStatusChanged;
        _syncCoordinator.DataApplied += OnSyncDataApplied;
        SyncStatusKind = _syncCoordinator.CurrentStatus.Kind;
        RefreshSyncStatusText();
        _themeService = new ThemeService(pathProvider);
        _accountStore = new OutboxTrackingAccountProfileStore(
            new JsonAccountProfileStore(pathProvider),
            new JsonOutboxStore(pathProvider),
            NotifyMutation);
        _groupStore = new OutboxTrackingAccountGroupStore(
            new JsonAccountGroupStore(pathProvider),
            new JsonOutboxStore(pathProvider),
            NotifyMutation);
        // Initial model list; RebuildAccountGroups builds AccountGroups from it once the accounts
        // are loaded.
        _groups = _groupStore.LoadGroups().ToList();
        _settingsStore = new AppSettingsStore(pathProvider);
        _gameStore = new OutboxTrackingGameDefinitionStore(
            new JsonGameDefinitionStore(pathProvider),
            new JsonOutboxStore(pathProvider),
            NotifyMutation);
        Games = new GameLibraryViewModel(_gameStore);
        Games.AddGameRequested += (_, _) => AddGameDialogRequested?.Invoke(this, EventArgs.Empty);
        Games.OpenRequested += (_, card) => OpenGame(card.Game);
        Games.NewAccountRequested += (_, card) =>
            NewGameAccountDialogRequested?.Invoke(this, card.Game);
        Games.RemoveRequested += (_, card) => RemoveGameConfirmationRequested?.Invoke(this, card);
        _workspaceStore = new OutboxTrackingWorkspacePresetStore(
            new JsonWorkspacePresetStore(pathProvider),
            new JsonOutboxStore(pathProvider),
            NotifyMutation);
        Workspaces = new WorkspacesViewModel(_workspaceStore);
        Workspaces.SaveCurrentRequested += (_, _) => ShowCreateWorkspaceDialog();
        Workspaces.OpenRequested += (_, item) => OpenWorkspace(item);
        Workspaces.EditRequested += (_, item) => ShowEditWorkspaceDialog(item);
        Workspaces.DeleteRequested += (_, item) => DeleteWorkspaceConfirmationRequested?.Invoke(this, item);
        Workspaces.UpdateWithCurrentRequested += (_, item) => UpdateWorkspaceConfirmationRequested?.Invoke(this, item);
        _startupService = new StartupRegistrationService();
        Settings = new SettingsViewModel(_settingsStore, _themeService, _startupService, Workspaces, pathProvider, authSession);
        // The backing fields are written directly, so OnIsLightThemeChanged doesn't run during
        // construction and doesn't apply or persist the theme again.
        isLightTheme = _themeService.ResolveEffectiveTheme(_themeService.LoadThemeMode()) == AppTheme.Light;
        currentThemeName = GetThemeName();
        // Keeps the toggle in step when the theme is applied from elsewhere, such as the settings
        // page.
        _themeService.ThemeApplied += (_, _) => SyncThemeToggle();

        // Creates the four slots and subscribes to each one's account picker.
        for (var number = 1; number <= 4; number++)
        {
            var slot = new BrowserSlotViewModel(number);
            slot.AccountSelectionRequested += OnSlotAccountSelectionRequested;
            AllSlots.Add(slot);
        }

        Performance.OpenSessionRequested += OnPerformanceOpenSessionRequested;
        Performance.ReloadSessionRequested += OnPerformanceReloadSessionRequested;
        LoadAccounts();
        RebuildAccountGroups();
        LoadWorkspaceSettings();
        ApplyStartupBehavior();
    }

    private void SyncThemeToggle()
    {
        // The flag brackets the assignment so the change hook only updates the theme name.
        _isSyncingThemeToggle = true;
        IsLightTheme = _themeService.ResolveEffectiveTheme(_themeService.LoadThemeMode()) == AppTheme.Light;
        _isSyncingThemeToggle = false;
    }

    /// <summary>
    /// OpenWorkspace opens the configured preset if it still exists; otherwise the restored slots
    /// stay as they are. OpenEmpty clears every slot without saving each one, then saves once. Any
    /// other behavior keeps what LoadWorkspaceSettings restored.
    /// </summary>
    private void ApplyStartupBehavior()
    {
        var settings = _settingsStore.Load();

        switch (settings.StartupBehavior)
        {
            case StartupBehavior.OpenWorkspace:
                if (!string.IsNullOrWhiteSpace(settings.StartupWorkspaceId))
                {
                    var item = Workspaces.Presets.FirstOrDefault(i => i.Preset.Id == settings.StartupWorkspaceId);
                    if (item is not null)
                        OpenWorkspace(item);
                }
                break;
            case StartupBehavior.OpenEmpty:
                foreach (var slot in AllSlots)
                    AssignAccountToSlot(slot, null, persist: false);
                SaveWorkspaceSettings();
                break;
        }
    }

    /// <summary>
    /// Copies the active slot's account into the toolbar state. A missing or empty slot resets the
    /// URL, navigation and zoom. A filled one stamps LastOpenedAt and saves accounts, so every
    /// switch to a filled slot writes the account store. It also refreshes the recent list, shows
    /// the last valid URL or else the start URL, and resets navigation and zoom for the new panel.
    /// </summary>
    private void UpdateCurrentProfileFromActiveSlot()
    {
        var account = ActiveSlot?.AssignedAccount;
        var profile = account?.Profile;
        if (profile is null)
        {
            CurrentUrl = string.Empty;
            BrowserStatus = "Selecione uma conta para este painel";
            CanGoBack = false;
            CanGoForward = false;
            ZoomPercent = 100;
            UpdateSelectedAccount(null);
            return;
        }

        CurrentProfile = profile;
        profile.LastOpenedAt = DateTimeOffset.UtcNow;
        SaveAccounts();
        RefreshRecentGames();
        CurrentUrl = ResolveDisplayUrl(profile);
        BrowserStatus = "Preparando perfil local";
        IsBrowserTransitioning = true;
        CanGoBack = false;
        CanGoForward = false;
        ZoomPercent = 100;
        UpdateSelectedAccount(profile.Id);
    }

    /// <summary>
    /// Marks only the matching account as selected; null clears every selection.
    /// </summary>
    private void UpdateSelectedAccount(string? accountId)
    {
        foreach (var account in Accounts)
            account.IsSelected = account.Profile.Id == accountId;
    }

    /// <summary>
    /// Runs only while the Recent section is shown. Game ids come from accounts that have both a
    /// last-open time and a game, newest first, with each game once; two accounts of game A opened
    /// after one of game B give A, then B.
    /// </summary>
    private void RefreshRecentGames()
    {
        if (SelectedSection == WorkspaceSection.Recent)
        {
            Games.SetRecent(Accounts
                .Select(account => account.Profile)
                .Where(profile => profile.LastOpenedAt is not null && profile.GameId is not null)
                .OrderByDescending(profile => profile.LastOpenedAt)
                .Select(profile => profile.GameId!)
                .Distinct());
        }
    }

    private string GetThemeName() => IsLightTheme ? "Claro" : "Escuro";

    /// <summary>
    /// Generated hook for SelectedSection. The game library learns which of its three views to show
    /// only when a games section is chosen.
    /// </summary>
    partial void OnSelectedSectionChanged(WorkspaceSection value)
    {
        OnPropertyChanged(nameof(IsAccountsSection));
        OnPropertyChanged(nameof(IsWorkspacesSection));
        OnPropertyChanged(nameof(IsGamesSection));
        OnPropertyChanged(nameof(IsSettingsSection));
        if (IsGamesSection)
            Games.Section = value;
        if (value is WorkspaceSection.Recent)
            RefreshRecentGames();
    }

    partial void OnSelectedLayoutChanged(WorkspaceLayoutMode value)
    {
        OnPropertyChanged(nameof(IsSingleLayout));
        OnPropertyChanged(nameof(IsTwoLayout));
        OnPropertyChanged(nameof(IsThreeLayout));
        OnPropertyChanged(nameof(IsFourLayout));
        OnPropertyChanged(nameof(LayoutRows));
        OnPropertyChanged(nameof(LayoutColumns));
    }

    /// <summary>
    /// Moves the IsActive marker, refreshes the toolbar, tells the view which panel to focus and
    /// saves the active slot number. No event is raised when the active slot becomes null.
    /// </summary>
    partial void OnActiveSlotChanged(BrowserSlotViewModel? oldValue, BrowserSlotViewModel? newValue)
    {
        if (oldValue is not null)
            oldValue.IsActive = false;

        if (newValue is not null)
            newValue.IsActive = true;

        UpdateCurrentProfileFromActiveSlot();

        if (newValue is not null)
            ActiveSlotChanged?.Invoke(this, newValue);

        SaveWorkspaceSettings();
    }

    /// <summary>
    /// Makes the zoom buttons re-evaluate their bounds whenever the percentage changes.
    /// </summary>
    partial void OnZoomPercentChanged(int value)
    {
        DecreaseZoomCommand.NotifyCanExecuteChanged();
        IncreaseZoomCommand.NotifyCanExecuteChanged();
    }

    partial void OnCanGoBackChanged(bool value) => BackCommand.NotifyCanExecuteChanged();

    partial void OnCanGoForwardChanged(bool value) => ForwardCommand.NotifyCanExecuteChanged();

    partial void OnSyncStatusKindChanged(SyncStatusKind value)
    {
        OnPropertyChanged(nameof(IsSyncSynced));
        OnPropertyChanged(nameof(IsSyncSyncing));
        OnPropertyChanged(nameof(IsSyncOfflinePending));
        OnPropertyChanged(nameof(IsSyncError));
    }

    /// <summary>
    /// The theme name follows every change, but only a user toggle applies and persists the theme.
    /// Updates coming from SyncThemeToggle stop after the name.
    /// </summary>
    partial void OnIsLightThemeChanged(bool value)
    {
        CurrentThemeName = GetThemeName();
        if (_isSyncingThemeToggle)
            return;

        _themeService.ApplyTheme(
            value ? AppTheme.Light : AppTheme.Dark,
            persistPreference: true);
    }

    partial void OnIsSidebarCollapsedChanged(bool value)
    {
        OnPropertyChanged(nameof(SidebarToggleGlyph));
        OnPropertyChanged(nameof(IsFocusMode));
    }

    partial void OnIsHeaderCollapsedChanged(bool value) =>
        OnPropertyChanged(nameof(IsFocusMode));

    /// <summary>
    /// Prefers the last visited URL while it is still a valid absolute http or https address;
    /// otherwise it uses the start URL, which may be empty.
    /// </summary>
    private static string ResolveDisplayUrl(AccountProfile profile)
    {
        return TryNormalizeHttpUrl(profile.LastUrl, out var lastUrl)
            ? lastUrl
            : profile.StartUrl;
    }

    /// <summary>
    /// Blank input is accepted as an empty URL, so an account can exist without a start page;
    /// anything else must pass TryNormalizeHttpUrl.
    /// </summary>
    private static bool TryNormalizeOptionalHttpUrl(string? value, out string normalizedUrl)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            normalizedUrl = string.Empty;
            return true;
        }

        return TryNormalizeHttpUrl(value, out normalizedUrl);
    }

    /// <summary>
    /// Trims the input, requires an absolute URI with the http or https scheme and returns its
    /// AbsoluteUri form, which for example adds a trailing slash to a bare host. Relative paths and
    /// other schemes fail and leave the output empty.
    /// </summary>
    private static bool TryNormalizeHttpUrl(string? value, out string normalizedUrl)
    {
        normalizedUrl = string.Empty;

        if (string.IsNullOrWhiteSpace(value) ||
            !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        normalizedUrl = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Payload raised by OpenGame when more than one account is linked to the game.
    /// </summary>
    public sealed record GameAccountChoice(GameDefinition Game, IReadOnlyList<AccountProfileItemViewModel> Accounts);

    /// <summary>
    /// A null WorkspaceId means the dialog creates a preset. The slot map may hold null for empty
    /// slots.
    /// </summary>
    public sealed record WorkspaceDialogRequest(
        string? WorkspaceId,
        string InitialName,
        WorkspaceLayoutMode InitialLayout,
        IReadOnlyDictionary<int, string?> InitialSlotAccountIds,
        IReadOnlyList<WorkspaceAccountOption> AvailableAccounts);

    /// <summary>
    /// Carries an account's new normalized start URL when its open session can navigate without its
    /// panel being rebuilt.
    /// </summary>
    public sealed record AccountUrlChange(string AccountId, string Url);
}
