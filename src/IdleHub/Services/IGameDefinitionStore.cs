/*
 * Declares loading and saving the collection of game definitions.
 */
using IdleHub.Models;

namespace IdleHub.Services;

public interface IGameDefinitionStore
{
    IReadOnlyList<GameDefinition> LoadGames();
    void SaveGames(IEnumerable<GameDefinition> games);
}
