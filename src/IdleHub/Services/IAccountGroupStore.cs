/*
 * Declares loading the account group list and saving it back.
 */
using IdleHub.Models;

namespace IdleHub.Services;

public interface IAccountGroupStore
{
    IReadOnlyList<AccountGroup> LoadGroups();
    void SaveGroups(IEnumerable<AccountGroup> groups);
}
