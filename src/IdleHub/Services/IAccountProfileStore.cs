/*
 * Declares load and save for account profiles, async per-profile data deletion returning an
 * optional error message, and pruning against active profile ids.
 */
using IdleHub.Models;

namespace IdleHub.Services;

public interface IAccountProfileStore
{
    IReadOnlyList<AccountProfile> LoadAccounts();
    void SaveAccounts(IEnumerable<AccountProfile> accounts);
    Task<(bool Success, string? ErrorMessage)> TryDeleteProfileDataAsync(string profileId);
    void PruneOrphanedProfiles(IEnumerable<string> activeProfileIds);
}
