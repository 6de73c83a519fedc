using System;

namespace IdleHub.Services.Update;

/// <summary>
/// The installer relaunches the app with <c>--updated-to=&lt;version&gt;</c> after an update.
/// </summary>
public static class UpdatedVersionArgument
{
    public const string Prefix = "--updated-to=";

    /// <summary>The version named by the argument, only when it is the version now running; else null.</summary>
    public static string? TryGetConfirmedUpdatedVersion(string[] args, Version currentVersion)
    {
        foreach (var arg in args)
        {
            if (!arg.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var text = arg[Prefix.Length..].Trim();
            // Only the first argument with the prefix is considered; later ones are never
            // examined. A version that fails to parse or differs yields null.
            return Version.TryParse(text, out var updated) && Normalize(updated) == Normalize(currentVersion)
                ? text
                : null;
        }

        return null;
    }

    /// <summary>
    /// Version reports -1 for an unset build or revision, so mapping to 0 makes "2.1" equal
    /// 2.1.0.0.
    /// </summary>
    private static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
