/*
 * Declares the update steps: check for an update, download and validate a manifest's file, then
 * launch an installer from a path.
 */
using System.Threading;
using System.Threading.Tasks;

namespace IdleHub.Services.Update;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken = default);
    Task<UpdateDownloadResult> DownloadAndValidateAsync(UpdateManifestDto manifest, CancellationToken cancellationToken = default);
    bool LaunchInstaller(string installerFilePath);
}
