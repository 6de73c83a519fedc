using System;
using System.Collections.Generic;
using System.Linq;

namespace IdleHub.Services.Update;

public static class UpdateUrlValidator
{
    private static readonly HashSet<string> AllowedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "app-vendor.example",
    };

    public static bool IsAllowedInstallerUrl(Uri? uri) =>
        uri is not null
        && uri.IsAbsoluteUri
        && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
        && AllowedHosts.Contains(uri.Host);

    public static bool TryValidate(string? url, out Uri? validatedUri)
    {
        // Uri.TryCreate fails for null or relative strings, so those never reach the host check.
        if (Uri.TryCreate(url, UriKind.Absolute, out var candidate) && IsAllowedInstallerUrl(candidate))
        {
            validatedUri = candidate;
            return true;
        }

        validatedUri = null;
        return false;
    }
}
