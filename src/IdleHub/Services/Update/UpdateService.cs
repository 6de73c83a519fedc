/*
 * Checks a remote JSON manifest for a newer version, downloads the installer it names, verifies
 * the file's SHA-256 hash and starts it with silent-install switches. CheckForUpdateAsync fetches
 * and parses the manifest and passes its version string to UpdateManifestEvaluator. The manifest
 * from an UpdateAvailable result goes to DownloadAndValidateAsync, which returns Success with a
 * file path only after the hash matches; that path is what LaunchInstaller takes. Each request
 * runs under its own timeout linked with the caller's token. The HttpClient is disposed only when
 * this instance created it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace IdleHub.Services.Update;

/// <summary>
/// Production implementation of <see cref="IUpdateService"/>. Uses the supplied
/// <see cref="HttpClient"/> or creates its own for transport.
/// The installer is downloaded to %TEMP%\IdleDock\Updates\IdleDock-Setup-update.exe,
/// hash-verified BEFORE return, and only then is considered runnable.
/// </summary>
public sealed class UpdateService : IUpdateService, IDisposable
{
    public const string ManifestUrl = "https://app-vendor.example/updates/windows/latest.json";
    public const string OfficialWebsiteUrl = "https://app-vendor.example/";
    /// <summary>
    /// These per-call limits are enforced through cancellation tokens, not HttpClient.Timeout.
    /// </summary>
    internal static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(10);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the client, so Dispose never disposes a client the
    /// caller supplied.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly Version _currentVersion;
    private readonly TimeProvider _timeProvider;
    private readonly Action<ProcessStartInfo> _startProcess;

    public UpdateService(
        HttpClient? httpClient = null,
        Version? currentVersion = null,
        TimeProvider? timeProvider = null)
        : this(httpClient, currentVersion, timeProvider, startProcess: null)
    {
    }

    internal UpdateService(
        HttpClient? httpClient,
        Version? currentVersion,
        TimeProvider? timeProvider,
        Action<ProcessStartInfo>? startProcess)
    {
        _ownsHttpClient = httpClient is null;
        _http = httpClient ?? CreateDefaultHttpClient();
        // Falls back to the assembly version, then to 0.0.0, in which case any parseable manifest
        // version above 0.0.0 reports an update.
        _currentVersion = currentVersion ?? Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Replaceable through the internal constructor; by default the start info goes straight to
        // Process.Start.
        _startProcess = startProcess ?? (psi => Process.Start(psi));
    }

    internal static HttpClient CreateDefaultHttpClient()
    {
        var connector = new HappyEyeballsConnector();
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (context, cancellationToken) =>
                await connector.ConnectAsync(
                        context.DnsEndPoint.Host,
                        context.DnsEndPoint.Port,
                        cancellationToken)
                    .ConfigureAwait(false),
        };

        // The client timeout is infinite because each request carries its own deadline;
        // HttpClient's default 100-second timeout would otherwise cut off a download well before
        // the 10-minute limit.
        return new HttpClient(handler)
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        // The timer runs on the injected TimeProvider, and the linked token fires on either the
        // caller's cancellation or the 30-second limit.
        using var timeoutCts = new CancellationTokenSource(ManifestTimeout, _timeProvider);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        UpdateManifestDto? manifest;
        UpdateCheckOutcome outcome;

        try
        {
            using var response = await _http.GetAsync(ManifestUrl, linkedCts.Token);
            // A non-success status counts as a failed check, not as "no update".
            if (!response.IsSuccessStatusCode)
            {
                return UpdateCheckResult.Failed;
            }

            manifest = await response.Content.ReadFromJsonAsync<UpdateManifestDto>(JsonOptions, linkedCts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException)
        {
            // Transport errors, timeouts, caller cancellation and malformed JSON all become
            // Failed; cancellation is not reported separately here.
            return UpdateCheckResult.Failed;
        }

        // A JSON body of null deserializes to null rather than throwing.
        if (manifest is null)
        {
            return UpdateCheckResult.Failed;
        }

        // For example, with current version 1.4.0, "1.4.1" gives Available, "1.4.0" gives NoUpdate
        // and "v2" gives Failed.
        outcome = UpdateManifestEvaluator.Evaluate(_currentVersion, manifest.Version);
        return outcome switch
        {
            UpdateCheckOutcome.UpdateAvailable => UpdateCheckResult.Available(manifest),
            UpdateCheckOutcome.NoUpdate => UpdateCheckResult.NoUpdate,
            _ => UpdateCheckResult.Failed,
        };
    }

    public async Task<UpdateDownloadResult> DownloadAndValidateAsync(
        UpdateManifestDto manifest,
        CancellationToken cancellationToken = default)
    {
        // The URL must pass the HTTPS host allow-list before anything touches disk or network.
        if (!UpdateUrlValidator.TryValidate(manifest.Url, out var validatedUri))
        {
            return UpdateDownloadResult.InvalidUrl;
        }

        // Fixed file name, so each download truncates and overwrites the previous file.
        var updateDirectory = Path.Combine(Path.GetTempPath(), "IdleDock", "Updates");
        var filePath = Path.Combine(updateDirectory, "IdleDock-Setup-update.exe");

        using var timeoutCts = new CancellationTokenSource(DownloadTimeout, _timeProvider);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            Directory.CreateDirectory(updateDirectory);

            // ResponseHeadersRead returns once headers arrive, so the body streams to disk instead
            // of being buffered; the same linked token also bounds CopyToAsync.
            using var response = await _http.GetAsync(
                validatedUri,
                HttpCompletionOption.ResponseHeadersRead,
                linkedCts.Token);

            if (!response.IsSuccessStatusCode)
            {
                return UpdateDownloadResult.NetworkError;
            }

            // The stream is disposed when the try block ends, before the hash check reopens the
            // file.
            await using var fileStream = File.Create(filePath);
            await response.Content.CopyToAsync(fileStream, linkedCts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            // Removes any partial file; only the caller's own token counts as Cancelled, so
            // hitting the 10-minute timeout reports NetworkError.
            TryDelete(filePath);
            return cancellationToken.IsCancellationRequested
                ? UpdateDownloadResult.Cancelled
                : UpdateDownloadResult.NetworkError;
        }

        // On mismatch the file is deleted, so no unverified installer remains at the expected
        // path.
        if (!ChecksumMatches(filePath, manifest.Sha256))
        {
            TryDelete(filePath);
            return UpdateDownloadResult.ChecksumMismatch;
        }

        return UpdateDownloadResult.Success(filePath);
    }

    /// <summary>
    /// Returns false instead of throwing when starting the process throws, after writing a trace
    /// line.
    /// </summary>
    public bool LaunchInstaller(string installerFilePath)
    {
        try
        {
            _startProcess(BuildInstallerProcessStartInfo(installerFilePath));
            return true;
        }
        catch (Exception ex)
        {
            LogLaunchFailure(ex, installerFilePath);
            return false;
        }
    }

    private static void LogLaunchFailure(Exception ex, string installerFilePath)
    {
        Trace.WriteLine(FormatLaunchFailureLogLine(ex, installerFilePath));
    }

    /// <summary>Log line format for update-installer launch failures.</summary>
    internal static string FormatLaunchFailureLogLine(Exception ex, string installerFilePath)
    {
        // Only Win32Exception carries an OS error code; others log "n/a". HResult prints as eight
        // hex digits, e.g. -2147467259 becomes 0x80004005.
        var nativeErrorCode = ex is Win32Exception win32 ? win32.NativeErrorCode.ToString() : "n/a";
        // Logs only the installer's file name, not its temp path, with a UTC round-trip timestamp.
        return $"[UpdateService] Installer launch failed at {DateTimeOffset.UtcNow:O} " +
               $"(installer={Path.GetFileName(installerFilePath)}): {ex.GetType().Name} " +
               $"(HResult=0x{ex.HResult:X8}, NativeErrorCode={nativeErrorCode}): {ex.Message}";
    }

    /// <summary>Log line format for browser launch failures in the manual update fallback.</summary>
    internal static string FormatBrowserLaunchFailureLogLine(Exception ex)
    {
        var nativeErrorCode = ex is Win32Exception win32 ? win32.NativeErrorCode.ToString() : "n/a";
        return $"[UpdateManualFallbackDialog] Browser launch failed at {DateTimeOffset.UtcNow:O}: {ex.GetType().Name} " +
               $"(HResult=0x{ex.HResult:X8}, NativeErrorCode={nativeErrorCode}): {ex.Message}";
    }

    /// <summary>
    /// UseShellExecute starts the executable through the shell rather than directly; the switch
    /// string reaches the installer unchanged.
    /// </summary>
    internal static ProcessStartInfo BuildInstallerProcessStartInfo(string installerFilePath) =>
        new()
        {
            FileName = installerFilePath,
            Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /CLOSEAPPLICATIONS /AUTOUPDATE",
            UseShellExecute = true,
        };

    /// <summary>
    /// Streams the file into the hash instead of loading it whole; comparing against the manifest's
    /// hex string is left to ChecksumValidator.
    /// </summary>
    internal static bool ChecksumMatches(string filePath, string expectedSha256Hex)
    {
        using var fileStream = File.OpenRead(filePath);
        return ChecksumValidator.Matches(SHA256.HashData(fileStream), expectedSha256Hex);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Bounded cleanup; never mask the primary outcome.
        }
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }
}
