/*
 * Declares loading and saving the list of outbox operations.
 */
namespace IdleHub.Services.Sync;

public interface IOutboxStore
{
    IReadOnlyList<OutboxOperation> Load();
    void Save(IEnumerable<OutboxOperation> operations);
}
