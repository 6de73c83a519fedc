/*
 * Keeps at most one WebView2-backed session per account id in a dictionary, creating it on first
 * request and disposing its control on removal. GetOrCreate reports through Created whether the
 * caller got a new session, so one-time setup can key off it. Lookups run by account id and, by
 * reference identity, from a control back to its account. Static helpers pick a start URL and list
 * session ids missing from a referenced or visible set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IdleHub.Models;
using Microsoft.Web.WebView2.Wpf;

namespace IdleHub.Services;

public sealed record BrowserSessionResourceUsage(
    string AccountId,
    long? MemoryBytes,
    double? CpuPercentage,
    TimeSpan SessionDuration);

public sealed record BrowserSessionResult(
    BrowserSession Session,
    bool Created);

public sealed class BrowserSessionManager
{
    private readonly Dictionary<string, BrowserSession> _sessions = new();

    public BrowserSessionResult GetOrCreate(AccountProfile profile)
    {
        if (_sessions.TryGetValue(profile.Id, out var existing))
        {
            return new BrowserSessionResult(existing, Created: false);
        }

        // The initial URL is fixed here, so a later call for the same profile id returns the
        // stored session even if the profile's URLs have changed since.
        var browser = new WebView2();
        var session = new BrowserSession(profile, browser, ResolveInitialUrl(profile));

        _sessions[profile.Id] = session;
        return new BrowserSessionResult(session, Created: true);
    }

    public bool TryGetAccountId(WebView2 browser, out string accountId)
    {
        foreach (var session in _sessions.Values)
        {
            // Matching is by reference, so a control not created here never matches, and the
            // search is linear over all sessions.
            if (ReferenceEquals(session.Browser, browser))
            {
                accountId = session.Profile.Id;
                return true;
            }
        }

        accountId = string.Empty;
        return false;
    }

    public bool TryGetSession(string accountId, out BrowserSession session)
    {
        return _sessions.TryGetValue(accountId, out session!);
    }

    public void DisposeSession(string accountId)
    {
        if (!_sessions.Remove(accountId, out var session))
        {
            return;
        }

        session.Browser.Dispose();
    }

    public void DisposeAll()
    {
        // Every control is disposed before the dictionary is cleared.
        foreach (var session in _sessions.Values)
        {
            session.Browser.Dispose();
        }

        _sessions.Clear();
    }

    public IReadOnlyCollection<BrowserSession> Sessions => _sessions.Values;

    /// <summary>
    /// The last URL wins over the start URL when it passes IsHttpUrl. If neither passes, the result
    /// is an empty string.
    /// </summary>
    internal static string ResolveInitialUrl(AccountProfile profile)
    {
        if (AccountProfile.IsHttpUrl(profile.LastUrl))
        {
            return profile.LastUrl;
        }

        if (AccountProfile.IsHttpUrl(profile.StartUrl))
        {
            return profile.StartUrl;
        }

        return string.Empty;
    }

    internal static IReadOnlyList<string> ComputeOrphanedAccountIds(
        IEnumerable<string> sessionAccountIds,
        IEnumerable<string> referencedAccountIds)
    {
        var referenced = new HashSet<string>(referencedAccountIds);
        // Order and duplicates of the session ids are kept, so sessions [a, b, a] with referenced
        // [b] give [a, a].
        return sessionAccountIds.Where(id => !referenced.Contains(id)).ToList();
    }

    internal static IReadOnlyList<string> ComputeHiddenSessionAccountIds(
        IEnumerable<string> sessionAccountIds,
        IEnumerable<string> visibleAccountIds)
    {
        var visible = new HashSet<string>(visibleAccountIds);
        return sessionAccountIds.Where(id => !visible.Contains(id)).ToList();
    }
}
