namespace IdleHub.Services.Auth;

/// <summary>
/// Decides whether an <see cref="OfflineSessionSnapshot"/> may still open the app
/// while the server cannot be reached.
/// </summary>
public static class OfflineGracePolicy
{
    /// <summary>How long after the last confirmed online validation the app may run offline.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(3);

    public static bool IsValid(OfflineSessionSnapshot snapshot, DateTime nowUtc)
    {
        if (!snapshot.CanUseApplication)
        {
            return false;
        }

        // A clock set back before the last online validation is not trusted.
        if (nowUtc < snapshot.LastSuccessfulOnlineValidationUtc)
        {
            return false;
        }

        if (nowUtc >= snapshot.KnownEntitlementEndUtc)
        {
            return false;
        }

        return nowUtc - snapshot.LastSuccessfulOnlineValidationUtc <= GracePeriod;
    }
}
