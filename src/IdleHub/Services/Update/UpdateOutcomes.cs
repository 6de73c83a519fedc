/*
 * Outcomes of an update check and of an update download.
 */
namespace IdleHub.Services.Update;

public enum UpdateCheckOutcome
{
    NoUpdate,
    UpdateAvailable,
    Failed
}

public enum UpdateDownloadOutcome
{
    Success,
    InvalidUrl,
    NetworkError,
    ChecksumMismatch,
    Cancelled
}
