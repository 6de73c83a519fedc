/*
 * Copies the legacy shared dataset into a per-user dataset and checks the copy. The legacy stores
 * load and normalize the old files, user-scoped stores save and reload them, and the claim
 * succeeds only if ids, account references and workspace slots all survive. The sync state file is
 * written last, and it is what UserDatasetExists checks. Its presence therefore means a claim
 * succeeded or CreateEmptyUserDataset ran.
 */
using System.IO;
using System.Text.Json;
using IdleHub.Infrastructure;
using IdleHub.Models;
using IdleHub.Services.Sync;

namespace IdleHub.Services;

public sealed class LegacyDatasetMigrationService : ILegacyDatasetMigrationService
{
    private static readonly JsonSerializerOptions DetectionJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private AppPathProvider _legacyPaths;

    public LegacyDatasetMigrationService(AppPathProvider legacyPaths)
    {
        _legacyPaths = legacyPaths;
    }

    /// <summary>
    /// True once a sync state file exists for this user, whether written by a successful claim or
    /// by CreateEmptyUserDataset.
    /// </summary>
    public bool UserDatasetExists(Guid userId)
    {
        return File.Exists(UserPathsFor(userId).SyncStateFilePath);
    }

    /// <summary>
    /// True if any of the four legacy files holds at least one parsed record; missing or invalid
    /// files count as empty.
    /// </summary>
    public bool LegacyDatasetHasRelevantData()
    {
        return HasRecords<AccountProfile>(_legacyPaths.AccountsFilePath)
               || HasRecords<AccountGroup>(_legacyPaths.AccountGroupsFilePath)
               || HasRecords<GameDefinition>(_legacyPaths.GamesFilePath)
               || HasRecords<WorkspacePreset>(_legacyPaths.WorkspacesFilePath);
    }

    /// <summary>
    /// Each step in order: check the files parse, load through the legacy stores, save to the user
    /// paths, reload, compare, then write the sync state. Any exception, including one from the
    /// parse check, returns false with no sync state written.
    /// </summary>
    public bool ClaimLegacyDataset(Guid userId)
    {
        try
        {
            // The stores read a file they cannot parse as empty (or as the default account):
            // such a file fails the claim instead of being left behind.
            EnsureReadable<AccountProfile>(_legacyPaths.AccountsFilePath);
            EnsureReadable<AccountGroup>(_legacyPaths.AccountGroupsFilePath);
            EnsureReadable<GameDefinition>(_legacyPaths.GamesFilePath);
            EnsureReadable<WorkspacePreset>(_legacyPaths.WorkspacesFilePath);

            var legacyAccountStore = new JsonAccountProfileStore(_legacyPaths);
            var legacyGroupStore = new JsonAccountGroupStore(_legacyPaths);
            var legacyGameStore = new JsonGameDefinitionStore(_legacyPaths);
            var legacyWorkspaceStore = new JsonWorkspacePresetStore(_legacyPaths);

            // Loading has side effects on the legacy location: LoadAccounts rewrites the accounts
            // file with normalized data (or a default account), and it may rename profile folders
            // under the legacy paths.
            var accounts = legacyAccountStore.LoadAccounts();
            var groups = legacyGroupStore.LoadGroups();
            var games = legacyGameStore.LoadGames();
            var workspaces = legacyWorkspaceStore.LoadWorkspaces();

            var userPaths = UserPathsFor(userId);
            var accountStore = new JsonAccountProfileStore(userPaths);
            var groupStore = new JsonAccountGroupStore(userPaths);
            var gameStore = new JsonGameDefinitionStore(userPaths);
            var workspaceStore = new JsonWorkspacePresetStore(userPaths);

            accountStore.SaveAccounts(accounts);
            groupStore.SaveGroups(groups);
            gameStore.SaveGames(games);
            workspaceStore.SaveWorkspaces(workspaces);

            // Reloading runs normalization again on the user-scoped copies, so this checks the
            // data as later loads will see it, not just what was written.
            var claimedAccounts = accountStore.LoadAccounts();
            var claimedGroups = groupStore.LoadGroups();
            var claimedGames = gameStore.LoadGames();
            var claimedWorkspaces = workspaceStore.LoadWorkspaces();

            // The set checks compare ids only; the reference and slot checks catch accounts that
            // keep their id but lose GroupId or GameId, and workspaces whose slots change.
            if (!IdSetsMatch(accounts.Select(a => a.Id), claimedAccounts.Select(a => a.Id))
                || !IdSetsMatch(groups.Select(g => g.Id), claimedGroups.Select(g => g.Id))
                || !IdSetsMatch(games.Select(g => g.Id), claimedGames.Select(g => g.Id))
                || !IdSetsMatch(workspaces.Select(w => w.Id), claimedWorkspaces.Select(w => w.Id))
                || !AccountReferencesPreserved(accounts, claimedAccounts)
                || !WorkspaceSlotsPreserved(workspaces, claimedWorkspaces))
            {
                return false;
            }

            // Written only after every check passes, so a failed claim leaves no sync state and
            // UserDatasetExists stays false.
            WriteInitialSyncState(userPaths, userId);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void CreateEmptyUserDataset(Guid userId)
    {
        WriteInitialSyncState(UserPathsFor(userId), userId);
    }

    /// <summary>
    /// Builds a provider from the legacy root path and the user id; the user-scoped stores read and
    /// write at its paths.
    /// </summary>
    private AppPathProvider UserPathsFor(Guid userId)
    {
        return new AppPathProvider(_legacyPaths.RootPath, userId);
    }

    private static void WriteInitialSyncState(AppPathProvider userPaths, Guid userId)
    {
        var syncStore = new JsonSyncStateStore(userPaths);
        syncStore.Save(new SyncState
        {
            SchemaVersion = 1,
            OwnerUserId = userId,
            LastServerCursorUtc = null,
            InitialSyncCompleted = false
        });
    }

    /// <summary>
    /// Duplicates collapse and case is ignored: source {"A","b"} matches claimed {"a","B","b"}.
    /// </summary>
    internal static bool IdSetsMatch(IEnumerable<string> source, IEnumerable<string> claimed)
    {
        return new HashSet<string>(source, StringComparer.OrdinalIgnoreCase).SetEquals(claimed);
    }

    internal static bool AccountReferencesPreserved(
        IReadOnlyList<AccountProfile> source,
        IReadOnlyList<AccountProfile> claimed)
    {
        // ToDictionary throws on ids that repeat without regard to case, and ClaimLegacyDataset
        // turns that exception into a false result. Only claimed accounts are looked up, because
        // set equality is checked separately.
        var byId = source.ToDictionary(a => a.Id, StringComparer.OrdinalIgnoreCase);
        return claimed.All(account =>
            byId.TryGetValue(account.Id, out var original)
            && string.Equals(original.GroupId, account.GroupId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(original.GameId, account.GameId, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool WorkspaceSlotsPreserved(
        IReadOnlyList<WorkspacePreset> source,
        IReadOnlyList<WorkspacePreset> claimed)
    {
        // Slots must match both in count and in each key-to-account pair. Example: source {1:"x"}
        // against claimed {1:"X"} passes, but against {1:"x", 2:"y"} it fails on the count.
        var byId = source.ToDictionary(w => w.Id, StringComparer.OrdinalIgnoreCase);
        return claimed.All(workspace =>
            byId.TryGetValue(workspace.Id, out var original)
            && original.SlotAccountIds.Count == workspace.SlotAccountIds.Count
            && original.SlotAccountIds.All(slot =>
                workspace.SlotAccountIds.TryGetValue(slot.Key, out var accountId)
                && string.Equals(slot.Value, accountId, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The result is discarded. The point is that invalid JSON throws here, before the stores can
    /// read it as empty. A missing file is skipped.
    /// </summary>
    private static void EnsureReadable<T>(string path)
    {
        if (File.Exists(path))
        {
            JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), DetectionJsonOptions);
        }
    }

    /// <summary>
    /// Returns false for a missing file, invalid JSON, a null result or an empty array.
    /// </summary>
    private static bool HasRecords<T>(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var items = JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path), DetectionJsonOptions);
            return items is { Count: > 0 };
        }
        catch
        {
            return false;
        }
    }
}
