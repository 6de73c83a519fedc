/*
 * Maps a manifest version string to an outcome: strictly newer than the running version means an
 * update, equal or older means none, and unparseable means failure.
 */
using System;

namespace IdleHub.Services.Update;

public static class UpdateManifestEvaluator
{
    public static UpdateCheckOutcome Evaluate(Version currentVersion, string manifestVersion) =>
        Version.TryParse(manifestVersion, out var candidate)
            ? candidate.CompareTo(currentVersion) > 0
                ? UpdateCheckOutcome.UpdateAvailable
                : UpdateCheckOutcome.NoUpdate
            : UpdateCheckOutcome.Failed;
}
