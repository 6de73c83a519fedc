/*
 * Covers local library persistence, the sync outbox, dialog validation and first-sign-in
 * provisioning. Most tests wrap a temp folder in a UserLibrary and read back its files or its
 * Outbox: saving through a store both writes JSON and queues sync operations keyed by resource
 * type and id. Other tests check view models over those stores. They also check the flow that
 * decides whether older local data joins a per-user dataset, the outbox retry schedule, and how
 * settings read from disk are repaired. xUnit builds a new class instance for each test, so each
 * test gets its own _root.
 */
using IdleHub.Infrastructure;
using IdleHub.Models;
using IdleHub.Services;
using IdleHub.Services.Sync;
using IdleHub.ViewModels;

namespace IdleHub.Tests;

public sealed class LibraryTests
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder, so stores of different tests
    /// never see each other's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("idledock-lib-").FullName;

    /// <summary>
    /// Expects exactly one queued operation for the resource; this is how coalescing is checked,
    /// since repeated saves of one id must not add entries.
    /// </summary>
    private static OutboxOperation Single(UserLibrary library, SyncResourceKind kind, string id) =>
        Assert.Single(library.Outbox.Load(), op => op.ResourceType == kind && op.ResourceId == id);

    [Fact]
    public async Task GameAccounts_AreSavedQueuedCoalescedAndDeletedWithTheirProfileFolder()
    {
        var library = new UserLibrary(_root);
        var accounts = library.Accounts.LoadAccounts().ToList();
        var account = AccountProfile.Create("Fazenda 2", "https://farm.example/");
        accounts.Add(account);
        library.Accounts.SaveAccounts(accounts);
        Assert.Contains("Fazenda 2", File.ReadAllText(library.Paths.AccountsFilePath));

        // UpdatedAt moves forward on every edit, so each save carries a later timestamp than the
        // one before.
        for (var edit = 1; edit <= 3; edit++)
        {
            account.Name = $"Fazenda {edit}";
            account.UpdatedAt = DateTimeOffset.UtcNow.AddSeconds(edit);
            library.Accounts.SaveAccounts(accounts);
        }

        var queued = Single(library, SyncResourceKind.GameAccount, account.Id);
        Assert.Equal("Fazenda 3", queued.GameAccountSnapshot!.Name);
        // Four mutations counted (one create plus three edits), yet the outbox holds a single
        // entry whose snapshot is the last edit.
        Assert.Equal(4, library.Mutations);

        // The folder exists after this call, since a file is written into it straight away.
        var profileFolder = library.Paths.GetWebViewUserDataFolder(account.Id);
        File.WriteAllText(Path.Combine(profileFolder, "Cookies"), "sessao");
        accounts.Remove(account);
        // Removing the account and saving keeps one outbox entry for it, now marked as a deletion.
        library.Accounts.SaveAccounts(accounts);
        Assert.NotNull(Single(library, SyncResourceKind.GameAccount, account.Id).DeletedAtUtc);
        Assert.DoesNotContain(account.Id, File.ReadAllText(library.Paths.AccountsFilePath));

        // Deletion returns (Success, error); create: false asks for the profile path without
        // making it, so the Exists check means something.
        Assert.Equal((true, null), await library.Accounts.TryDeleteProfileDataAsync(account.Id));
        Assert.False(Directory.Exists(library.Paths.GetProfilePath(account.Id, create: false)));
        // An id that climbs out of the profile root with relative segments is refused.
        Assert.False((await library.Accounts.TryDeleteProfileDataAsync("../../fora")).Success);

        // Two stored accounts with one id: the first keeps the id and its browser data, the second gets a new id.
        var shared = Guid.NewGuid().ToString("D");
        var cookies = Path.Combine(library.Paths.GetWebViewUserDataFolder(shared), "Cookies");
        File.WriteAllText(cookies, "sessao");
        // Both entries share one id, written straight to disk to bypass the store's own checks.
        File.WriteAllText(library.Paths.AccountsFilePath,
            $$"""[{ "Id": "{{shared}}", "Name": "Primeira" }, { "Id": "{{shared}}", "Name": "Segunda" }]""");
        var loaded = library.Accounts.LoadAccounts();
        Assert.Equal(shared, loaded[0].Id);
        Assert.NotEqual(shared, loaded[1].Id);
        // The browser data under the shared id survives the reassignment, since the first account
        // keeps that id.
        Assert.True(File.Exists(cookies));

        // An accounts file that cannot be read is kept aside before the default account replaces it.
        File.WriteAllText(library.Paths.AccountsFilePath, """[{ "Name": "Primeira", "CreatedAt": "ontem" }]""");
        Assert.Equal("Conta principal", Assert.Single(library.Accounts.LoadAccounts()).Name);
        Assert.Contains("ontem", File.ReadAllText(Assert.Single(Directory.GetFiles(library.Paths.DataPath, "accounts.json.*.bak"))));
    }

    [Fact]
    public void Groups_AreCreatedRenamedAndDeletedAndOnlyRealGroupsCanBeManaged()
    {
        var library = new UserLibrary(_root);
        var group = AccountGroup.Create("Principais", 0);
        library.Groups.SaveGroups([group]);
        group.Name = "Secundárias";
        group.UpdatedAt = DateTimeOffset.UtcNow.AddSeconds(1);
        library.Groups.SaveGroups([group]);
        // A fresh store over the same paths reads the file itself, so this checks what reached
        // disk.
        Assert.Equal("Secundárias", new JsonAccountGroupStore(library.Paths).LoadGroups().Single().Name);
        Assert.Equal("Secundárias", Single(library, SyncResourceKind.AccountGroup, group.Id).AccountGroupSnapshot!.Name);

        // Saving an empty list deletes the group: the file holds no groups and its single outbox
        // entry is marked deleted.
        library.Groups.SaveGroups([]);
        Assert.Empty(new JsonAccountGroupStore(library.Paths).LoadGroups());
        Assert.NotNull(Single(library, SyncResourceKind.AccountGroup, group.Id).DeletedAtUtc);

        var real = new AccountGroupViewModel(group);
        var renameRequested = false;
        real.RenameRequested += (_, _) => renameRequested = true;
        real.RequestRenameCommand.Execute(null);
        Assert.True(renameRequested);
        // A view model built without a group offers no delete, so only real groups can be managed.
        Assert.False(new AccountGroupViewModel(null).RequestDeleteCommand.CanExecute(null));
    }

    [Fact]
    public void GameLibrary_AddsSearchesFavoritesAndRemoves()
    {
        var library = new UserLibrary(_root);
        var games = new GameLibraryViewModel(library.Games);
        Assert.True(games.IsEmpty);
        games.Add(GameDefinition.Create("Cookie Clicker", "https://orteil.example/cookie", "Biscoitos"));
        games.Add(GameDefinition.Create("Idle Miner", "https://miner.example/", "Mineração"));

        // Search matches the URL as well as the name: only the second game's URL contains this
        // text.
        games.SearchText = "miner.example";
        Assert.Equal("Idle Miner", Assert.Single(games.VisibleGames).Name);
        games.SearchText = "cookie";
        var cookie = Assert.Single(games.VisibleGames);
        games.SearchText = "zzz";
        // A search with no match leaves IsEmpty false and HasSearchResults true; both flip further
        // down once the favorites section is empty and no search is set.
        Assert.True(games.HasSearchResults && !games.IsEmpty);
        games.SearchText = string.Empty;

        games.ToggleFavoriteCommand.Execute(cookie);
        games.Section = WorkspaceSection.Favorites;
        Assert.Equal("Cookie Clicker", Assert.Single(games.VisibleGames).Name);
        // Toggling a favorite is written through to the game store, not just to the card.
        Assert.True(new JsonGameDefinitionStore(library.Paths).LoadGames().Single(g => g.Name == "Cookie Clicker").IsFavorite);

        games.Section = WorkspaceSection.Recent;
        // SetRecent takes ids in order; within the Recent section, search still narrows the list.
        games.SetRecent(games.Games.Select(g => g.Id).Reverse());
        games.SearchText = "idle";
        Assert.Equal("Idle Miner", Assert.Single(games.VisibleGames).Name);
        games.SearchText = string.Empty;
        games.Section = WorkspaceSection.Favorites;

        // Removing the only favorite removes the game from the library: the store keeps one of two
        // games and the section shows its favorites message.
        games.RemoveCard(games.VisibleGames[0]);
        Assert.True(games.IsEmpty && !games.HasSearchResults);
        Assert.Equal("Você ainda não adicionou favoritos.", games.EmptyMessage);
        Assert.Single(library.Games.LoadGames());
    }

    [Fact]
    public void Workspaces_AreSavedDuplicatedAndDeleted()
    {
        var library = new UserLibrary(_root);
        var workspaces = new WorkspacesViewModel(library.Workspaces);
        Assert.True(workspaces.IsEmpty);

        // Slots 1 and 2 take accounts "a" and "b"; a duplicate gets the " - Copia" suffix and
        // copies the slot map, so slot 2 of the copy is still "b".
        workspaces.SaveFromDialog("Manhã", WorkspaceLayoutMode.Two, new Dictionary<int, string?> { [1] = "a", [2] = "b" });
        workspaces.DuplicatePreset(workspaces.Presets.Single());
        Assert.Equal(["Manhã", "Manhã - Copia"], library.Workspaces.LoadWorkspaces().Select(w => w.Name));
        Assert.Equal("b", library.Workspaces.LoadWorkspaces()[1].SlotAccountIds[2]);

        var original = workspaces.Presets.Single(p => p.Name == "Manhã");
        workspaces.RemovePreset(original);
        Assert.Equal("Manhã - Copia", Assert.Single(library.Workspaces.LoadWorkspaces()).Name);
        // Two entries: the copy's, and the original's, coalesced into one entry marked deleted.
        Assert.Equal(2, library.Outbox.Load().Count);
        Assert.NotNull(Single(library, SyncResourceKind.Workspace, original.Preset.Id).DeletedAtUtc);
    }

    [Fact]
    public void WorkspaceDialog_KeepsOnlyTheVisibleSlotsAndRefusesAnAccountTwice()
    {
        var accounts = new[] { new WorkspaceAccountOption("a", "Conta A"), new WorkspaceAccountOption("b", "Conta B") };
        var dialog = new WorkspaceDialogViewModel(null, "Tarde", WorkspaceLayoutMode.Four,
            new Dictionary<int, string?> { [1] = "a", [3] = "b" }, accounts);

        // Switching from four slots to two keeps keys 1 to 4 but clears the hidden ones: slot 3
        // loses "b", slot 1 keeps "a".
        dialog.SelectLayoutCommand.Execute("2");
        Assert.Equal(new Dictionary<int, string?> { [1] = "a", [2] = null, [3] = null, [4] = null }, dialog.BuildSlotAccountIds());

        // Index 1 is the second slot; giving it the account slot 1 already holds must block
        // acceptance with a message.
        dialog.SlotOptions[1].SelectedOption = accounts[0];
        dialog.AcceptCommand.Execute(null);
        Assert.NotEmpty(dialog.ValidationMessage);
    }

    [Fact]
    public void Dialogs_RefuseAnEmptyNameOrANonHttpUrl()
    {
        var addGame = new AddGameDialogViewModel { Name = "Jogo", Url = "ftp://jogo.example" };
        addGame.AcceptCommand.Execute(null);
        Assert.Equal("Use uma URL HTTP ou HTTPS válida.", addGame.ValidationMessage);
        // A blank name with the same ftp URL yields the name message, so a whitespace-only name
        // counts as empty and is checked before the URL.
        addGame.Name = " ";
        addGame.AcceptCommand.Execute(null);
        Assert.Equal("Informe nome e URL.", addGame.ValidationMessage);

        // A host without a scheme fails, an empty start URL passes (the URL is optional here), and
        // an empty name fails.
        var create = new CreateAccountDialogViewModel([]) { AccountName = "Conta", StartUrl = "jogo.example" };
        Assert.False(create.Validate());
        create.StartUrl = string.Empty;
        Assert.True(create.Validate());
        create.AccountName = "";
        Assert.False(create.Validate());

        var edit = new EditAccountDialogViewModel("", "https://jogo.example/");
        var accepted = false;
        edit.Accepted += (_, _) => accepted = true;
        edit.AcceptCommand.Execute(null);
        Assert.Equal("Informe o nome da conta.", edit.ValidationMessage);
        edit.AccountName = "Conta";
        // A javascript: URL is refused and Accepted is never raised.
        edit.Url = "javascript:alert(1)";
        edit.AcceptCommand.Execute(null);
        Assert.False(accepted);

        var group = new GroupNameDialogViewModel("  ");
        group.AcceptCommand.Execute(null);
        Assert.Equal("Informe um nome para o perfil.", group.ValidationMessage);

        var workspace = new WorkspaceDialogViewModel(null, "", WorkspaceLayoutMode.Single, new Dictionary<int, string?>(), []);
        workspace.AcceptCommand.Execute(null);
        Assert.Equal("Informe um nome para o workspace.", workspace.ValidationMessage);
    }

    [Fact]
    public void FirstSignIn_LinksOrLeavesOlderLocalDataAndProvisionsOnlyWhenDecided()
    {
        // A provider without a user id points at the older shared location; one with a user id
        // points at that user's own dataset.
        var legacy = new AppPathProvider(_root);
        var flow = new ClaimFlowCoordinator(new LegacyDatasetMigrationService(legacy));
        var prompts = 0;

        var freshUser = Guid.NewGuid();
        // With no older data, provisioning succeeds without prompting and records the user as
        // owner of the new sync state.
        Assert.True(flow.EnsureUserDatasetProvisioned(freshUser, () => { prompts++; return ClaimPromptOutcome.Cancelled; }, out _));
        Assert.Equal(0, prompts);
        Assert.Equal(freshUser, new JsonSyncStateStore(new AppPathProvider(_root, freshUser)).Load().OwnerUserId);

        var game = GameDefinition.Create("Antigo", "https://antigo.example/", "");
        new JsonGameDefinitionStore(legacy).SaveGames([game]);

        var cancelled = Guid.NewGuid();
        // Once older data exists the user is asked; cancelling returns false with no message and
        // writes no sync state.
        Assert.False(flow.EnsureUserDatasetProvisioned(cancelled, () => ClaimPromptOutcome.Cancelled, out var message));
        Assert.Null(message);
        Assert.False(File.Exists(new AppPathProvider(_root, cancelled).SyncStateFilePath));

        var startsEmpty = Guid.NewGuid();
        Assert.True(flow.EnsureUserDatasetProvisioned(startsEmpty, () => ClaimPromptOutcome.StartEmpty, out _));
        Assert.Empty(new JsonGameDefinitionStore(new AppPathProvider(_root, startsEmpty)).LoadGames());

        var links = Guid.NewGuid();
        // Linking carries the older game over with its id unchanged.
        Assert.True(flow.EnsureUserDatasetProvisioned(links, () => ClaimPromptOutcome.LinkToAccount, out _));
        Assert.Equal(game.Id, new JsonGameDefinitionStore(new AppPathProvider(_root, links)).LoadGames().Single().Id);
        // A second call for an already provisioned user must not prompt; the throwing delegate
        // would fail the test if it did.
        Assert.True(flow.EnsureUserDatasetProvisioned(links, () => throw new InvalidOperationException("já provisionado"), out _));

        // A legacy file that cannot be read fails the link instead of being left behind.
        File.WriteAllText(legacy.WorkspacesFilePath, "[{ quebrado");
        var unreadable = Guid.NewGuid();
        // An unreadable older workspaces file makes linking fail with a message.
        Assert.False(flow.EnsureUserDatasetProvisioned(unreadable, () => ClaimPromptOutcome.LinkToAccount, out message));
        Assert.NotNull(message);
    }

    [Fact]
    public void OutboxRetry_BacksOffAndStopsOnPermanentErrors()
    {
        var now = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);
        var op = new OutboxOperation { ResourceType = SyncResourceKind.Workspace, ResourceId = "w", ClientUpdatedAtUtc = now };
        // A new operation is due at once.
        Assert.True(OutboxRetryPolicy.IsDue(op, now));

        OutboxRetryPolicy.RecordFailure(op, "NETWORK_ERROR", now);
        // The first transient failure delays the next attempt by 15 seconds; after seven failures
        // in all, the delay is 300 seconds.
        Assert.Equal(now.AddSeconds(15), op.NextAttemptAtUtc);
        Assert.False(OutboxRetryPolicy.IsDue(op, now.AddSeconds(14)));
        for (var i = 0; i < 6; i++)
            OutboxRetryPolicy.RecordFailure(op, "NETWORK_ERROR", now);
        Assert.Equal(now.AddSeconds(300), op.NextAttemptAtUtc);

        // SYNC_INVALID_NAME marks the operation permanently failed, so it is not due even a day
        // later.
        OutboxRetryPolicy.RecordFailure(op, "SYNC_INVALID_NAME", now);
        Assert.True(OutboxRetryPolicy.IsPermanentlyFailed(op));
        Assert.False(OutboxRetryPolicy.IsDue(op, now.AddDays(1)));
    }

    [Fact]
    public void SettingsStore_RepairsOutOfRangeValues()
    {
        var paths = new AppPathProvider(_root);
        // The theme, close behavior and layout values are out of range and fall back to Dark, Ask
        // and Single. Slot keys 0 and 5 are dropped while 2 is kept, and ActiveSlotNumber 6
        // becomes null.
        File.WriteAllText(Path.Combine(paths.RootPath, "settings.json"),
            """{ "Theme": 9, "CloseBehavior": 7, "WorkspaceLayout": 5, "SlotAccounts": { "0": "x", "2": "y", "5": "z" }, "ActiveSlotNumber": 6 }""");

        var settings = new AppSettingsStore(paths).Load();
        Assert.Equal((AppTheme.Dark, CloseBehavior.Ask, WorkspaceLayoutMode.Single), (settings.Theme, settings.CloseBehavior, settings.WorkspaceLayout));
        Assert.Equal(new Dictionary<int, string> { [2] = "y" }, settings.SlotAccounts);
        Assert.Null(settings.ActiveSlotNumber);

        // A file that is not valid JSON still loads, with defaults.
        File.WriteAllText(Path.Combine(paths.RootPath, "settings.json"), "{ quebrado");
        Assert.Equal(CloseBehavior.Ask, new AppSettingsStore(paths).Load().CloseBehavior);
    }
}
