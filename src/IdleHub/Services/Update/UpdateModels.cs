/*
 * Defines the update manifest shape and the result of an update check. The result carries the
 * manifest only when an update is available; NoUpdate and Failed are shared instances whose
 * Manifest is null.
 */
using System;

namespace IdleHub.Services.Update;

public sealed record UpdateManifestDto(
    string Version,
    string Url,
    string Sha256,
    bool Mandatory,
    string Notes);

public sealed record UpdateCheckResult(
    UpdateCheckOutcome Outcome,
    UpdateManifestDto? Manifest)
{
    public static readonly UpdateCheckResult NoUpdate = new(UpdateCheckOutcome.NoUpdate, Manifest: null);
    public static readonly UpdateCheckResult Failed = new(UpdateCheckOutcome.Failed, Manifest: null);

    public static UpdateCheckResult Available(UpdateManifestDto manifest) =>
        new(UpdateCheckOutcome.UpdateAvailable, manifest);
}
