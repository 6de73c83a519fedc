/*
 * Loads, cleans and saves account profiles as JSON, and manages each profile's data folder on
 * disk. LoadAccounts always returns at least one account and writes back what it returns. When it
 * normalizes, it can also rename profile folders, so ids and folders stay paired.
 * TryDeleteProfileDataAsync removes one profile folder, retrying while it is locked.
 * PruneOrphanedProfiles removes GUID-named folders whose ids are not in the active set. Every path
 * comes from the shared AppPathProvider.
 */
using System.IO;
using System.Text.Json;
using IdleHub.Infrastructure;
using IdleHub.Models;

namespace IdleHub.Services;

public sealed class JsonAccountProfileStore : IAccountProfileStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly AppPathProvider _pathProvider;

    public JsonAccountProfileStore(AppPathProvider pathProvider)
    {
        _pathProvider = pathProvider;
    }

    public IReadOnlyList<AccountProfile> LoadAccounts()
    {
        // With no accounts file, a single default account is both written and returned, so the
        // next load finds a file.
        if (!File.Exists(_pathProvider.AccountsFilePath))
        {
            var initialAccounts = new[] { AccountProfile.Default };
            SaveAccounts(initialAccounts);
            return initialAccounts;
        }

        try
        {
            var json = File.ReadAllText(_pathProvider.AccountsFilePath);
            var accounts = JsonSerializer.Deserialize<List<AccountProfile>>(json, JsonOptions);
            // Parsed accounts are written back after normalization, so new ids and cleaned URLs
            // persist. If the list is null or empty, or every entry lacks a name, control falls
            // through to the default account below.
            if (accounts is { Count: > 0 })
            {
                var normalized = NormalizeAccounts(accounts);
                if (normalized.Count > 0)
                {
                    SaveAccounts(normalized);
                    return normalized;
                }
            }
        }
        catch
        {
            // If the JSON is broken, rebuild a safe default instead of crashing
            // the whole app on startup.
            // The broken file is kept aside first.
            File.Copy(_pathProvider.AccountsFilePath, $"{_pathProvider.AccountsFilePath}.{DateTime.UtcNow:yyyyMMddHHmmss}.bak");
        }

        // Reached both after a caught exception and after a parse that produced no usable
        // accounts; either way the file is overwritten with the single default account.
        var fallbackAccounts = new[] { AccountProfile.Default };
        SaveAccounts(fallbackAccounts);
        return fallbackAccounts;
    }

    public void SaveAccounts(IEnumerable<AccountProfile> accounts)
    {
        Directory.CreateDirectory(_pathProvider.DataPath);
        var json = JsonSerializer.Serialize(accounts, JsonOptions);
        AtomicFileWriter.WriteAllText(_pathProvider.AccountsFilePath, json);
    }

    public async Task<(bool Success, string? ErrorMessage)> TryDeleteProfileDataAsync(string? profileId)
    {
        string profilePath;
        try
        {
            // The root ends with exactly one separator, so a sibling such as "Profiles2" cannot
            // pass the prefix test meant for "Profiles".
            var root = Path.GetFullPath(_pathProvider.ProfilesPath)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            profilePath = Path.GetFullPath(_pathProvider.GetProfilePath(profileId, create: false));
            // The full path resolves any ".." segments first, so an id that climbs out of the
            // profiles root fails here and nothing is deleted.
            if (!profilePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return (false, "A pasta do perfil esta fora do diretorio esperado.");
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }

        // A folder that is already gone counts as success.
        if (!Directory.Exists(profilePath))
        {
            return (true, null);
        }

        // The folder may still be locked for a moment. Retry with growing delays
        // before giving up.
        var delays = new[] { 0, 150, 300, 600, 1200, 2000 };
        Exception? lastError = null;

        // Six attempts, waiting 0, 150, 300, 600, 1200 and 2000 ms, about 4.25 seconds in total.
        // Only IOException and UnauthorizedAccessException are retried; any other exception leaves
        // the method.
        foreach (var delay in delays)
        {
            if (delay > 0)
            {
                await Task.Delay(delay);
            }

            try
            {
                if (Directory.Exists(profilePath))
                {
                    Directory.Delete(profilePath, recursive: true);
                }

                return (true, null);
            }
            catch (IOException ex)
            {
                lastError = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                lastError = ex;
            }
        }

        return (false, lastError?.Message ?? "Nao foi possivel remover os dados locais.");
    }

    public void PruneOrphanedProfiles(IEnumerable<string> activeProfileIds)
    {
        try
        {
            if (!Directory.Exists(_pathProvider.ProfilesPath))
            {
                return;
            }

            // Active ids match folder names without case, so a stored id in upper case still
            // protects its lowercase folder.
            var active = new HashSet<string>(activeProfileIds, StringComparer.OrdinalIgnoreCase);
            foreach (var directory in Directory.GetDirectories(_pathProvider.ProfilesPath))
            {
                var name = Path.GetFileName(directory);
                // Only GUID-named folders are candidates, so a folder named "default" or anything
                // else is never pruned.
                if (!Guid.TryParse(name, out _))
                {
                    continue;
                }

                if (active.Contains(name))
                {
                    continue;
                }

                try
                {
                    Directory.Delete(directory, recursive: true);
                }
                catch
                {
                    // Locked folder will be picked up on the next cleanup pass.
                }
            }
        }
        catch
        {
            // Pruning is best-effort.
        }
    }

    /// <summary>
    /// Guarantees every loaded account has a unique GUID id and normalized URLs,
    /// moving the user-data folder of older identifiers to the new id.
    /// </summary>
    private IReadOnlyList<AccountProfile> NormalizeAccounts(IEnumerable<AccountProfile> accounts)
    {
        // One set is shared across all accounts, so an id can be kept by the first account that
        // carries it.
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return accounts
            .Where(account => !string.IsNullOrWhiteSpace(account.Name))
            .Select(account => NormalizeAccount(account, usedIds))
            .ToList();
    }

    private AccountProfile NormalizeAccount(AccountProfile account, HashSet<string> usedIds)
    {
        var rawId = account.Id?.Trim();
        // Takes the trimmed raw id when it is a GUID or "default" and not yet used; otherwise it
        // takes a new GUID.
        var id = IsValidProfileId(rawId) && !usedIds.Contains(rawId!) ? rawId! : Guid.NewGuid().ToString("D");

        // "default" passes IsValidProfileId but is never kept, so an account stored as "default"
        // always gets a GUID, and its folder is moved to that GUID below.
        if (id == "default")
        {
            id = Guid.NewGuid().ToString("D");
        }

        // A duplicate id leaves the folder with the account that keeps the id.
        if (!string.Equals(rawId, id, StringComparison.OrdinalIgnoreCase) && !usedIds.Contains(rawId!))
        {
            // Runs only when the id changed and the old id was not claimed by an earlier account.
            // Example: if a second account repeats the first one's id, it gets a new GUID but no
            // folder, because the first account keeps it.
            TryMoveProfileDirectory(rawId, id);
        }

        account.Id = id;
        usedIds.Add(account.Id);
        account.Name = account.Name.Trim();
        account.StartUrl = AccountProfile.IsHttpUrl(account.StartUrl)
            ? new Uri(account.StartUrl.Trim()).AbsoluteUri
            : string.Empty;
        if (!AccountProfile.IsHttpUrl(account.LastUrl))
        {
            account.LastUrl = null;
        }
        else
        {
            account.LastUrl = new Uri(account.LastUrl.Trim()).AbsoluteUri;
        }

        if (account.CreatedAt == default)
        {
            account.CreatedAt = DateTimeOffset.UtcNow;
        }

        if (account.UpdatedAt == default)
        {
            account.UpdatedAt = account.CreatedAt;
        }

        return account;
    }

    private void TryMoveProfileDirectory(string? oldId, string newId)
    {
        if (string.IsNullOrWhiteSpace(oldId))
        {
            return;
        }

        try
        {
            // The old id is trimmed the same way it was trimmed in NormalizeAccount, so both sides
            // resolve to the folder that actually exists.
            var oldPath = _pathProvider.GetProfilePath(oldId.Trim(), create: false);
            var newPath = _pathProvider.GetProfilePath(newId, create: false);
            // The move happens only when the target folder does not exist yet, so an existing
            // folder for the new id is never overwritten.
            if (Directory.Exists(oldPath) && !Directory.Exists(newPath))
            {
                Directory.Move(oldPath, newPath);
            }
        }
        catch
        {
            // Ignore migration issues and keep the application bootable.
        }
    }

    private static bool IsValidProfileId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        return normalized == "default" || Guid.TryParse(normalized, out _);
    }
}
