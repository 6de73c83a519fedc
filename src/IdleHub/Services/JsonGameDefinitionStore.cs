/*
 * Stores game definitions as an indented JSON array. LoadGames keeps only entries with a name and
 * an http(s) start URL, then fills in the id, trimmed text, an icon letter and timestamps in
 * memory; the cleaned list is not written back. A missing file is created as an empty array. Any
 * failure during loading, including the save that creates the missing file, gives an empty list.
 */
using System.IO;
using System.Text.Json;
using IdleHub.Infrastructure;
using IdleHub.Models;

namespace IdleHub.Services;

public sealed class JsonGameDefinitionStore : IGameDefinitionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly AppPathProvider _pathProvider;

    public JsonGameDefinitionStore(AppPathProvider pathProvider)
    {
        _pathProvider = pathProvider;
    }

    public IReadOnlyList<GameDefinition> LoadGames()
    {
        try
        {
            // Writing the empty list here leaves an empty array in the file for later loads.
            if (!File.Exists(_pathProvider.GamesFilePath))
            {
                var emptyGames = Array.Empty<GameDefinition>();
                SaveGames(emptyGames);
                return emptyGames;
            }

            var json = File.ReadAllText(_pathProvider.GamesFilePath);
            // Entries are filtered before the loop, so every game in the loop has a non-blank name
            // and a start URL that parses.
            var games = JsonSerializer.Deserialize<List<GameDefinition>>(json, JsonOptions)
                ?.Where(game => !string.IsNullOrWhiteSpace(game.Name) && IsHttpUrl(game.StartUrl))
                .ToList() ?? [];

            foreach (var game in games)
            {
                // A non-GUID id is replaced; ids are not checked for repeats, so two games with
                // the same GUID both keep it.
                game.Id = Guid.TryParse(game.Id, out _) ? game.Id : Guid.NewGuid().ToString("D");
                game.Name = game.Name.Trim();
                game.StartUrl = new Uri(game.StartUrl.Trim()).AbsoluteUri;
                game.Description = game.Description?.Trim() ?? string.Empty;
                // The name is already trimmed and non-blank, so its first character is a visible
                // letter; for example "  tetris " gives the icon "T".
                game.IconText = string.IsNullOrWhiteSpace(game.IconText) ? game.Name.Substring(0, 1).ToUpperInvariant() : game.IconText;

                if (game.CreatedAt == default)
                {
                    game.CreatedAt = DateTimeOffset.UtcNow;
                }

                if (game.UpdatedAt == default)
                {
                    game.UpdatedAt = game.CreatedAt;
                }
            }

            return games;
        }
        catch
        {
            return Array.Empty<GameDefinition>();
        }
    }

    public void SaveGames(IEnumerable<GameDefinition> games)
    {
        Directory.CreateDirectory(_pathProvider.DataPath);
        var json = JsonSerializer.Serialize(games, JsonOptions);
        AtomicFileWriter.WriteAllText(_pathProvider.GamesFilePath, json);
    }

    private static bool IsHttpUrl(string? value)
    {
        // Only absolute URIs with the http or https scheme pass; relative paths and other schemes
        // are rejected.
        return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
