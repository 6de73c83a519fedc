namespace IdleHub.Services.Auth;

/// <summary>
/// Holds the API root. Production value is pinned here.
/// </summary>
public sealed class ApiConfiguration
{
    private const string ProductionBaseUrl = "https://api.app-backend.example";

    public ApiConfiguration(Infrastructure.AppPathProvider pathProvider)
    {
        // The dev settings file overrides the production root only when it sets a non-empty
        // ApiBaseUrl; a missing file, unparsable JSON or an empty value falls back.
        BaseUrl = ReadDevSettings(pathProvider.DevSettingsFilePath)?.ApiBaseUrl is { Length: > 0 } devUrl
            ? devUrl
            : ProductionBaseUrl;
    }

    public string BaseUrl { get; }

    private static DevSettings? ReadDevSettings(string path)
    {
        if (!System.IO.File.Exists(path))
            return null;

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<DevSettings>(
                System.IO.File.ReadAllText(path),
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private sealed class DevSettings
    {
        public string? ApiBaseUrl { get; set; }
        public bool SkipAuthentication { get; set; }
    }
}
