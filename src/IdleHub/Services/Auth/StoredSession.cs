namespace IdleHub.Services.Auth;

/// <summary>The persisted part of a session: this device and its refresh token.</summary>
public sealed record StoredSession(string DeviceIdentifier, string RefreshToken);
