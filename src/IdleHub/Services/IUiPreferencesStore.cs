/*
 * Declares loading and saving one UiPreferences object as a whole.
 */
using IdleHub.Models;

namespace IdleHub.Services;

public interface IUiPreferencesStore
{
    UiPreferences Load();
    void Save(UiPreferences preferences);
}
