/*
 * Enumerations for a slot's connection status and a browser session's activity state.
 */
namespace IdleHub.Models;

public enum SlotConnectionState
{
    Empty,
    Connecting,
    Connected,
    Error
}

public enum BrowserSessionState
{
    Active,
    Background,
    Suspended
}
