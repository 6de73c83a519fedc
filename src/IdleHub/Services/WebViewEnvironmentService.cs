using IdleHub.Infrastructure;
using IdleHub.Models;
using Microsoft.Web.WebView2.Core;

namespace IdleHub.Services;

/// <summary>
/// Creates the WebView2 environment of an account profile over that profile's own user
/// data folder, so each game account keeps its own cookies and storage.
/// </summary>
public sealed class WebViewEnvironmentService
{
    private readonly AppPathProvider _pathProvider;

    public WebViewEnvironmentService(AppPathProvider pathProvider)
    {
        _pathProvider = pathProvider;
    }

    public Task<CoreWebView2Environment> CreateForProfileAsync(AccountProfile profile) =>
        CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: _pathProvider.GetWebViewUserDataFolder(profile.Id));
}
