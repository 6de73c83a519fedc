/*
 * Declares storage for the signed-in session, a persistent device identifier, and a separate
 * offline session snapshot.
 */
namespace IdleHub.Services.Auth;

public interface ISecureTokenStore
{
    StoredSession? Load();
    void Save(StoredSession session);
    void Clear();
    string GetOrCreateDeviceIdentifier();

    OfflineSessionSnapshot? LoadOfflineSnapshot();
    void SaveOfflineSnapshot(OfflineSessionSnapshot snapshot);
    void ClearOfflineSnapshot();
}
