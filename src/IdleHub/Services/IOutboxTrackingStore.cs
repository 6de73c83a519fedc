/*
 * Single-member interface whose one call takes no arguments and returns nothing.
 */
namespace IdleHub.Services;

public interface IOutboxTrackingStore
{
    void AcceptExternalState();
}
