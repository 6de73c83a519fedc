/*
 * Persists the signed-in session and an offline snapshot as JSON encrypted with DPAPI for the
 * current Windows user, plus a plain-text device GUID that Clear leaves in place. Every public
 * member goes through Read, Write or Delete, or takes the lock directly for the device id, and all
 * of them share one lock, so calls on one instance never interleave their file access. Reads treat
 * a missing, undecryptable or malformed file as absent.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IdleHub.Infrastructure;

namespace IdleHub.Services.Auth;

/// <summary>
/// Keeps the stored session and the offline snapshot in the data folder, encrypted with
/// DPAPI for the current Windows user. The device identifier is kept apart so that a
/// logout (<see cref="Clear"/>) does not turn this machine into a new device.
/// </summary>
public sealed class DpapiSecureTokenStore : ISecureTokenStore
{
    /// <summary>
    /// Mixed into every Protect and Unprotect call. Changing it makes every file written earlier
    /// undecryptable, which Read then reports as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("IdleDock.Auth");

    private readonly string _sessionPath;
    private readonly string _offlineSnapshotPath;
    private readonly string _deviceIdentifierPath;
    private readonly object _gate = new();

    public DpapiSecureTokenStore(AppPathProvider pathProvider)
    {
        _sessionPath = pathProvider.AuthSessionFilePath;
        // The snapshot sits beside the session file with the same name and an .offline extension;
        // for example, session.bin gives session.offline.
        _offlineSnapshotPath = Path.ChangeExtension(_sessionPath, ".offline");
        _deviceIdentifierPath = Path.Combine(pathProvider.DataPath, "device.id");
    }

    public StoredSession? Load() => Read<StoredSession>(_sessionPath);

    public void Save(StoredSession session) => Write(_sessionPath, session);

    public void Clear()
    {
        Delete(_sessionPath);
        ClearOfflineSnapshot();
    }

    public string GetOrCreateDeviceIdentifier()
    {
        lock (_gate)
        {
            // A missing file, or content that is not a GUID once trimmed, falls through and is
            // replaced by a new identifier.
            if (File.Exists(_deviceIdentifierPath))
            {
                var existing = File.ReadAllText(_deviceIdentifierPath).Trim();
                if (Guid.TryParse(existing, out _))
                {
                    return existing;
                }
            }

            var created = Guid.NewGuid().ToString("D");
            // Unlike the session data, the identifier is stored unencrypted.
            AtomicFileWriter.WriteAllText(_deviceIdentifierPath, created);
            return created;
        }
    }

    public OfflineSessionSnapshot? LoadOfflineSnapshot() => Read<OfflineSessionSnapshot>(_offlineSnapshotPath);

    public void SaveOfflineSnapshot(OfflineSessionSnapshot snapshot) => Write(_offlineSnapshotPath, snapshot);

    public void ClearOfflineSnapshot() => Delete(_offlineSnapshotPath);

    private T? Read<T>(string path) where T : class
    {
        lock (_gate)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var clear = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
                // A JSON null literal also yields null here, so callers cannot tell it from a
                // missing file.
                return JsonSerializer.Deserialize<T>(clear);
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
            {
                // Unreadable (other user, corrupted): treat as absent.
                return null;
            }
        }
    }

    private void Write<T>(string path, T value)
    {
        lock (_gate)
        {
            var protectedBytes = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(value), Entropy, DataProtectionScope.CurrentUser);
            // Creates the data folder on first use, then overwrites any existing file in place.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, protectedBytes);
        }
    }

    private void Delete(string path)
    {
        lock (_gate)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
