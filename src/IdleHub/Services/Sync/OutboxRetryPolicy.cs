using System;
using System.Linq;

namespace IdleHub.Services.Sync;

/// <summary>
/// Retry decisions for the sync-outbox drain loop.
///
/// Error codes starting with <c>SYNC_INVALID_</c>, as well as <c>SYNC_DUPLICATE_SLOT_NUMBER</c>
/// and <c>SYNC_NOT_FOUND</c>, are permanent and are not retried.
///
/// All other failures retry via the 15s→30s→60s→120s→300s ladder.
/// </summary>
public static class OutboxRetryPolicy
{
    /// <summary>No delay for the first attempt; 15s, 30s, 60s, 120s, 300s for repeats.</summary>
    private static readonly TimeSpan[] Ladder =
    [
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120),
        TimeSpan.FromSeconds(300),
    ];

    /// <summary>True when the server responded with a non-retryable contract error.</summary>
    public static bool IsPermanent(string? errorCode)
    {
        // Prefix match is ordinal and case-sensitive; a null code counts as retryable.
        return errorCode is not null
            && (errorCode.StartsWith("SYNC_INVALID_", StringComparison.Ordinal)
                || errorCode == "SYNC_DUPLICATE_SLOT_NUMBER"
                || errorCode == "SYNC_NOT_FOUND");
    }

    public static bool IsDue(OutboxOperation operation, DateTime nowUtc)
    {
        if (operation.AttemptCount == 0)
        {
            return true;
        }

        // After a failure, a null NextAttemptAtUtc is a permanent failure and never becomes due.
        return operation.NextAttemptAtUtc.HasValue && operation.NextAttemptAtUtc.Value <= nowUtc;
    }

    public static bool IsPermanentlyFailed(OutboxOperation operation)
    {
        return operation.AttemptCount > 0 && !operation.NextAttemptAtUtc.HasValue;
    }

    public static void RecordFailure(OutboxOperation operation, string? errorCode, DateTime nowUtc)
    {
        // Incremented before the delay is chosen, so the first failure maps to ladder index 0.
        operation.AttemptCount += 1;
        operation.LastAttemptAtUtc = nowUtc;
        operation.LastErrorCode = errorCode;

        // Index is clamped: failure 1 waits 15s, failure 3 waits 60s, and failure 5 and every
        // later one wait 300s.
        operation.NextAttemptAtUtc = IsPermanent(errorCode)
            ? null
            : nowUtc + Ladder[Math.Min(operation.AttemptCount - 1, Ladder.Length - 1)];
    }
}
