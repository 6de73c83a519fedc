using IdleHub.Infrastructure;

namespace IdleHub.Services.Auth;

/// <summary>
/// Asked at start-up whether sign-in and the paywall may be skipped. They may not:
/// the answer is false in every build, and no setting (SkipAuthentication included) changes it.
/// </summary>
public static class DevAuthBypass
{
    public static bool IsEnabled(AppPathProvider pathProvider) => false;
}
