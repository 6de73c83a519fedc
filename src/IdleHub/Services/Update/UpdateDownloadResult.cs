/*
 * Pairs a download outcome with the installer path: the shared failure values carry a null path,
 * and Success is the factory that sets one.
 */
namespace IdleHub.Services.Update;

public sealed record UpdateDownloadResult(
    UpdateDownloadOutcome Outcome,
    string? InstallerFilePath)
{
    public static readonly UpdateDownloadResult InvalidUrl = new(UpdateDownloadOutcome.InvalidUrl, InstallerFilePath: null);
    public static readonly UpdateDownloadResult NetworkError = new(UpdateDownloadOutcome.NetworkError, InstallerFilePath: null);
    public static readonly UpdateDownloadResult ChecksumMismatch = new(UpdateDownloadOutcome.ChecksumMismatch, InstallerFilePath: null);
    public static readonly UpdateDownloadResult Cancelled = new(UpdateDownloadOutcome.Cancelled, InstallerFilePath: null);

    /// <summary>
    /// Records compare by value, so a result built elsewhere with the same outcome and a null path
    /// equals the shared instance.
    /// </summary>
    public static UpdateDownloadResult Success(string filePath) =>
        new(UpdateDownloadOutcome.Success, filePath);
}
