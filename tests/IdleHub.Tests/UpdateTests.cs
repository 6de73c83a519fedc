/*
 * Tests the update service through an HttpMessageHandler that answers only the manifest URL and
 * the installer URL and returns 404 for anything else, so no request leaves the process. Manifest
 * writes the JSON with a chosen version, URL and hash, and Service fixes the running version at
 * 1.2.0, which decides whether an offered version counts as newer. The remaining tests cover the
 * periodic checker's status text, HappyEyeballsConnector with injected resolver and connect
 * delegates, and the relaunch argument.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using IdleHub.Services.Update;

namespace IdleHub.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// Against 1.2.0, a manifest for 2.0.0 is an update and one for 1.2.0 is not.
    /// </summary>
    private static readonly Version Running = new(1, 2, 0);
    /// <summary>
    /// Fixed content, so the test can compute the expected SHA-256 itself.
    /// </summary>
    private static readonly byte[] Installer = Encoding.UTF8.GetBytes("instalador do IdleDock");
    private const string InstallerUrl = "https://app-vendor.example/downloads/IdleDock-Setup.exe";

    /// <summary>Serves the update manifest and the installer, as the vendor's site would.</summary>
    private sealed class VendorSite(string manifestJson) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Requests are matched on the exact absolute URI string.
            var response = request.RequestUri!.AbsoluteUri switch
            {
                UpdateService.ManifestUrl => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifestJson) },
                InstallerUrl => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) },
                _ => new HttpResponseMessage(HttpStatusCode.NotFound)
            };
            return Task.FromResult(response);
        }
    }

    private static UpdateService Service(string manifestJson) => new(new HttpClient(new VendorSite(manifestJson)), Running);

    /// <summary>
    /// By default the hash is empty and the URL is the installer's.
    /// </summary>
    private static string Manifest(string version, string sha256 = "", string url = InstallerUrl) =>
        $$"""{ "version": "{{version}}", "url": "{{url}}", "sha256": "{{sha256}}", "mandatory": false, "notes": "Correções" }""";

    [Fact]
    public async Task Check_FailsOnAMalformedVersionOrManifest()
    {
        // A non-numeric version and a body that is not JSON both give Failed.
        Assert.Equal(UpdateCheckOutcome.Failed, (await Service(Manifest("versão nova")).CheckForUpdateAsync()).Outcome);
        Assert.Equal(UpdateCheckOutcome.Failed, (await Service("{ não é json").CheckForUpdateAsync()).Outcome);
    }

    [Fact]
    public async Task Download_KeepsTheInstallerOnlyWhenItsSha256Matches()
    {
        // ToHexString yields uppercase hex; passing the lowercase form below shows the comparison
        // accepts lowercase.
        var hash = Convert.ToHexString(SHA256.HashData(Installer));
        var service = Service(Manifest("1.3.0"));

        var good = await service.DownloadAndValidateAsync(new UpdateManifestDto("1.3.0", InstallerUrl, hash.ToLowerInvariant(), false, ""));
        Assert.Equal(UpdateDownloadOutcome.Success, good.Outcome);
        Assert.Equal(Installer, File.ReadAllBytes(good.InstallerFilePath!));

        // Sixty-four zeros have the right length but the wrong value.
        var tampered = await service.DownloadAndValidateAsync(new UpdateManifestDto("1.3.0", InstallerUrl, new string('0', 64), false, ""));
        Assert.Equal(UpdateDownloadOutcome.ChecksumMismatch, tampered.Outcome);
        // After the mismatch, the file from the earlier good download no longer exists.
        Assert.False(File.Exists(good.InstallerFilePath));

        // A 10-character prefix of the right hash is reported as a mismatch, not as a separate
        // format error.
        var malformed = await service.DownloadAndValidateAsync(new UpdateManifestDto("1.3.0", InstallerUrl, hash[..10], false, ""));
        Assert.Equal(UpdateDownloadOutcome.ChecksumMismatch, malformed.Outcome);

        // A correct hash on a different host still gets InvalidUrl.
        var offHost = await service.DownloadAndValidateAsync(new UpdateManifestDto("1.3.0", "https://mirror.example/IdleDock-Setup.exe", hash, false, ""));
        Assert.Equal(UpdateDownloadOutcome.InvalidUrl, offHost.Outcome);
    }

    [Fact]
    public async Task PeriodicChecker_RaisesTheUpdateAndSetsStatusOnAManualCheck()
    {
        var checker = new PeriodicUpdateChecker(Service(Manifest("2.0.0")));
        UpdateManifestDto? offered = null;
        checker.UpdateAvailable += (_, manifest) => offered = manifest;

        await checker.CheckManuallyAsync();
        Assert.Equal("2.0.0", offered!.Version);
        // IsChecking is false again once the awaited check returns.
        Assert.False(checker.IsChecking);
        Assert.Contains("2.0.0", checker.StatusMessage);

        var upToDate = new PeriodicUpdateChecker(Service(Manifest("1.2.0")));
        await upToDate.CheckOnStartupAsync();
        // A startup check that finds no update leaves StatusMessage null; only the manual check
        // sets the up-to-date text.
        Assert.Null(upToDate.StatusMessage);
        await upToDate.CheckManuallyAsync();
        Assert.Equal("Você já está usando a versão mais recente.", upToDate.StatusMessage);
    }

    [Fact]
    public async Task HappyEyeballs_ReachesTheListenerWhenAnEarlierAddressFails()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var attempted = new List<IPAddress>();
        // The resolver lists IPv4 before IPv6, and the connect delegate refuses IPv6 and makes a
        // real TCP connection for IPv4.
        var connector = new HappyEyeballsConnector(
            (_, _) => Task.FromResult<IReadOnlyList<IPAddress>>([IPAddress.Parse("127.0.0.1"), IPAddress.IPv6Loopback]),
            async (address, targetPort, cancellationToken) =>
            {
                // Attempts may run concurrently, so the list is locked.
                lock (attempted) attempted.Add(address);
                if (address.Equals(IPAddress.IPv6Loopback))
                    throw new SocketException((int)SocketError.ConnectionRefused);
                var client = new TcpClient();
                await client.ConnectAsync(address, targetPort, cancellationToken);
                return client.GetStream();
            });

        await using var stream = await connector.ConnectAsync("idledock.test", port, CancellationToken.None);
        // Accepting a client confirms a real connection reached the listener.
        using var accepted = await listener.AcceptTcpClientAsync();
        // IPv6 is attempted first although the resolver listed IPv4 first.
        Assert.Equal(IPAddress.IPv6Loopback, attempted[0]);
        Assert.Contains(IPAddress.Loopback, attempted);
        listener.Stop();

        var allFail = new HappyEyeballsConnector(
            (_, _) => Task.FromResult<IReadOnlyList<IPAddress>>([IPAddress.Loopback]),
            (_, _, _) => throw new SocketException((int)SocketError.ConnectionRefused));
        // When every address fails, the failures surface together as an AggregateException.
        await Assert.ThrowsAsync<AggregateException>(async () => await allFail.ConnectAsync("idledock.test", port, CancellationToken.None));
    }

    [Fact]
    public void RelaunchArgument_IsAcceptedOnlyForTheRunningVersion()
    {
        Assert.Equal("1.2.0", UpdatedVersionArgument.TryGetConfirmedUpdatedVersion(["--updated-to=1.2.0"], new Version(1, 2, 0, 0)));
        Assert.Null(UpdatedVersionArgument.TryGetConfirmedUpdatedVersion(["--updated-to=1.1.9"], new Version(1, 2, 0, 0)));
        // An older version or no argument at all yields null.
        Assert.Null(UpdatedVersionArgument.TryGetConfirmedUpdatedVersion([], new Version(1, 2, 0, 0)));
    }
}
