namespace IdleHub.Services.Auth;

/// <summary>
/// Holds the API root. Production value is pinned here.
/// </summary>
public sealed class ApiConfiguration
{
    private const string ProductionBaseUrl = "https://api.app-backend.example";

    public ApiConfiguration(Infrastructure.AppPathProvider pathProvider)
    {
        BaseUrl = ProductionBaseUrl;
    }

    public string BaseUrl { get; }

    private sealed class DevSettings
    {
        public string? ApiBaseUrl { get; set; }
        public bool SkipAuthentication { get; set; }
    }
}
