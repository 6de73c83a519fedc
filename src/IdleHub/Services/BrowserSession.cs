/*
 * Holds one account's WebView2 control and the URL to open first, plus settable state that callers
 * use to track its environment, initialization time, pending initialization, whether it has
 * navigated and whether event handlers are attached.
 */
using System;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using IdleHub.Models;

namespace IdleHub.Services;

public sealed class BrowserSession
{
    public BrowserSession(AccountProfile profile, WebView2 browser, string initialUrl)
    {
        Profile = profile;
        Browser = browser;
        InitialUrl = initialUrl;
    }

    public AccountProfile Profile { get; }

    public WebView2 Browser { get; }

    public string InitialUrl { get; }

    public CoreWebView2Environment? Environment { get; set; }

    public DateTimeOffset? InitializedAt { get; set; }

    public bool HasNavigated { get; set; }

    public bool EventsAttached { get; set; }

    public bool IsInitialized { get; set; }

    /// <summary>The initialization under way, while one is.</summary>
    public Task? Initialization { get; set; }
}
