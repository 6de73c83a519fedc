/*
 * Offers a manual download route when the automatic update cannot finish: the download command
 * opens the download site and dismisses, or logs the exception and shows an error while staying
 * open. The process launcher can be passed in, so tests can avoid starting a real browser.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Services.Update;

namespace IdleHub.ViewModels;

public sealed partial class UpdateManualFallbackDialogViewModel : ObservableObject
{
    private const string WebsiteUrl = "https://downloads.example/";
    private readonly Action<ProcessStartInfo> _startProcess;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    public UpdateManualFallbackDialogViewModel(Action<ProcessStartInfo>? startProcess = null)
    {
        // Without an injected launcher, Process.Start is used directly.
        _startProcess = startProcess ?? (psi => Process.Start(psi));
    }

    public event EventHandler? DismissRequested;

    [RelayCommand]
    private void DownloadFromWebsite()
    {
        try
        {
            // UseShellExecute makes the system open the address in the default browser instead of
            // running it as a program.
            var psi = new ProcessStartInfo { FileName = WebsiteUrl, UseShellExecute = true };
            _startProcess(psi);
            // Clearing the error and dismissing happen only after the launch returned without
            // throwing.
            ErrorMessage = string.Empty;
            DismissRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(UpdateService.FormatBrowserLaunchFailureLogLine(ex));
            ErrorMessage = "Não foi possível abrir o navegador. Acesse downloads.example para baixar a atualização.";
        }
    }

    [RelayCommand]
    private void Dismiss() => DismissRequested?.Invoke(this, EventArgs.Empty);
}
