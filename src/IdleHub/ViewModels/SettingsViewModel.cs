/*
 * Backs the settings screen: the constructor loads current values from the settings store, theme
 * service and startup registration into observable fields, and each generated change handler
 * applies an edit where needed and saves it through Persist. It also relays update-checker state
 * and results, raises navigation events for the devices, plans and support screens, and derives
 * account, plan and trial-countdown text from the auth session. A one-second DispatcherTimer
 * started in the constructor re-announces the countdown until StopEntitlementCountdown is called.
 * PlanSummary is only re-announced through NotifyEntitlementChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Infrastructure;
using IdleHub.Models;
using IdleHub.Services;
using IdleHub.Services.Auth;
using IdleHub.Services.Update;

namespace IdleHub.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly AppSettingsStore _settingsStore;
    private readonly ThemeService _themeService;
    private readonly IStartupRegistrationService _startupService;
    private readonly WorkspacesViewModel _workspaces;
    private readonly AppPathProvider _pathProvider;
    private readonly AuthSessionService _authSession;
    private readonly PeriodicUpdateChecker _updateChecker;
    private readonly DispatcherTimer _entitlementCountdownTimer;

    private bool _isSyncingTheme;

    public event EventHandler? DevicesScreenRequested;
    public event EventHandler? PlansScreenRequested;
    public event EventHandler? SupportFeedbackRequested;
    public event EventHandler<UpdateManifestDto>? UpdateAvailable;

    public IReadOnlyList<CloseBehaviorOption> CloseBehaviorOptions { get; } =
    [
        new(CloseBehavior.Ask, "Perguntar o que fazer"),
        new(CloseBehavior.MinimizeToTray, "Minimizar para bandeja"),
        new(CloseBehavior.Exit, "Sair do IdleDock"),
    ];

    public IReadOnlyList<StartupBehaviorOption> StartupBehaviorOptions { get; } =
    [
        new(StartupBehavior.RestoreLastState, "Restaurar última sessão"),
        new(StartupBehavior.OpenWorkspace, "Abrir workspace específico"),
        new(StartupBehavior.OpenEmpty, "Abrir vazio"),
    ];

    /// <summary>
    /// Writes the backing fields rather than the properties, so loading does not run the change
    /// handlers and re-apply the theme, re-register startup or re-save settings. Start-with-Windows
    /// is read from the startup registration and the theme from the theme service, not from the
    /// settings file.
    /// </summary>
    public SettingsViewModel(
        AppSettingsStore settingsStore,
        ThemeService themeService,
        IStartupRegistrationService startupService,
        WorkspacesViewModel workspaces,
        AppPathProvider pathProvider,
        AuthSessionService authSession)
    {
        _settingsStore = settingsStore;
        _themeService = themeService;
        _startupService = startupService;
        _workspaces = workspaces;
        _pathProvider = pathProvider;
        _authSession = authSession;
        _updateChecker = new PeriodicUpdateChecker(new UpdateService());
        _updateChecker.UpdateAvailable += (_, manifest) => UpdateAvailable?.Invoke(this, manifest);
        // Mirrors the checker's progress into observable properties so bound controls refresh on
        // each state change.
        _updateChecker.StateChanged += (_, _) =>
        {
            IsCheckingForUpdates = _updateChecker.IsChecking;
            UpdateStatusMessage = _updateChecker.StatusMessage;
        };

        var settings = _settingsStore.Load();
        themeMode = _themeService.LoadThemeMode();
        startWithWindows = _startupService.IsEnabled();
        closeBehavior = settings.CloseBehavior;
        startupBehavior = settings.StartupBehavior;
        startupWorkspaceId = settings.StartupWorkspaceId;
        checkForUpdatesAutomatically = settings.CheckForUpdatesAutomatically;

        _themeService.ThemeApplied += (_, _) => SyncThemeMode();

        _entitlementCountdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Only raises PropertyChanged; the getter recomputes the remaining time from the clock on
        // every read.
        _entitlementCountdownTimer.Tick += (_, _) => OnPropertyChanged(nameof(EntitlementCountdownText));
        _entitlementCountdownTimer.Start();
    }

    public ObservableCollection<WorkspacePresetItemViewModel> WorkspacePresets => _workspaces.Presets;

    public bool ShowStartupWorkspacePicker => StartupBehavior == StartupBehavior.OpenWorkspace;

    public string AppVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "-";

    public string DotNetVersion => Environment.Version.ToString();

    public string WebView2RuntimeVersion => TryGetWebView2RuntimeVersion();

    public string DataFolderPath => _pathProvider.RootPath;

    public string? AccountEmail => _authSession.CurrentUser?.Email;

    public string PlanSummary
    {
        get
        {
            var entitlement = _authSession.CurrentEntitlement;
            if (entitlement is null) return "-";

            // With no plan name, a trial status gives the trial label, otherwise the no-plan
            // label; e.g. no name, a trial and 1 of 3 devices gives "Período de teste · 1/3
            // dispositivos".
            var plan = entitlement.PlanName ?? (entitlement.TrialStatus is not null ? "Período de teste" : "Sem plano ativo");
            return entitlement.MaxActiveDevices is { } max
                ? $"{plan} · {entitlement.CurrentActiveDevices}/{max} dispositivos"
                : plan;
        }
    }

    [RelayCommand]
    private void OpenDevices() => DevicesScreenRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenPlans() => PlansScreenRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenSupportFeedback() => SupportFeedbackRequested?.Invoke(this, EventArgs.Empty);

    public void NotifyEntitlementChanged()
    {
        OnPropertyChanged(nameof(PlanSummary));
        OnPropertyChanged(nameof(EntitlementCountdownText));
    }

    public string EntitlementCountdownText
    {
        get
        {
            var entitlement = _authSession.CurrentEntitlement;
            // Empty unless the app is usable under a trial and the session knows an end time.
            if (entitlement?.CanUseApplication != true || entitlement.TrialStatus is null)
                return string.Empty;

            var endUtc = _authSession.KnownEntitlementEndUtc;
            if (endUtc is null) return string.Empty;

            var remaining = endUtc.Value - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return "Expirando...";

            // Shows the largest nonzero unit plus the next two, so 1 day 2 h 30 min 15 s gives "1d
            // 2h 30min" while 45 min 10 s gives "45min 10s".
            if (remaining.Days > 0)
                return $"Tempo restante: {remaining.Days}d {remaining.Hours}h {remaining.Minutes}min";
            if (remaining.Hours > 0)
                return $"Tempo restante: {remaining.Hours}h {remaining.Minutes}min {remaining.Seconds}s";
            if (remaining.Minutes > 0)
                return $"Tempo restante: {remaining.Minutes}min {remaining.Seconds}s";
            return $"Tempo restante: {remaining.Seconds}s";
        }
    }

    public void StopEntitlementCountdown()
    {
        _entitlementCountdownTimer.Stop();
    }

    [RelayCommand]
    private Task CheckForUpdates() => _updateChecker.CheckManuallyAsync();

    public Task CheckForUpdatesOnStartupAsync() => _updateChecker.CheckOnStartupAsync();

    /// <summary>
    /// Starts the checker only if automatic checks are enabled at the moment of the call; a null
    /// interval is passed through.
    /// </summary>
    public void StartPeriodicUpdateChecks(TimeSpan? interval = null)
    {
        if (CheckForUpdatesAutomatically)
            _updateChecker.Start(interval);
    }

    public void StopPeriodicUpdateChecks() => _updateChecker.Stop();

    [RelayCommand]
    private void OpenDataFolder()
    {
        try
        {
            // UseShellExecute lets the shell open the folder path; without it, starting a
            // directory as a process fails.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _pathProvider.RootPath,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // Failures are shown in a warning box instead of propagating out of the command.
            System.Windows.MessageBox.Show(
                $"Não foi possível abrir a pasta de dados.\n\n{ex.Message}",
                "Pasta de dados",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Runs on ThemeService.ThemeApplied to pull a theme applied elsewhere into ThemeMode; the flag
    /// stops OnThemeModeChanged from applying and persisting it a second time.
    /// </summary>
    private void SyncThemeMode()
    {
        _isSyncingTheme = true;
        ThemeMode = _themeService.LoadThemeMode();
        _isSyncingTheme = false;
    }

    /// <summary>
    /// Reloads the stored settings before each edit and saves the whole object, so each save starts
    /// from the current stored state rather than a copy held since construction.
    /// </summary>
    private void Persist(Action<AppSettings> mutate)
    {
        var settings = _settingsStore.Load();
        mutate(settings);
        _settingsStore.Save(settings);
    }

    private static string TryGetWebView2RuntimeVersion()
    {
        try
        {
            // Returns "-" when the call yields null and "Não detectado" when it throws.
            return Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString()
                   ?? "-";
        }
        catch
        {
            return "Não detectado";
        }
    }

    [ObservableProperty]
    private AppTheme themeMode;

    [ObservableProperty]
    private bool startWithWindows;

    [ObservableProperty]
    private CloseBehavior closeBehavior;

    [ObservableProperty]
    private StartupBehavior startupBehavior;

    [ObservableProperty]
    private string? startupWorkspaceId;

    [ObservableProperty]
    private bool checkForUpdatesAutomatically;

    [ObservableProperty]
    private bool isCheckingForUpdates;

    [ObservableProperty]
    private string? updateStatusMessage;

    partial void OnThemeModeChanged(AppTheme value)
    {
        if (_isSyncingTheme)
            return;

        // Only edits made outside SyncThemeMode get past the guard, so they are applied and saved
        // as the preferred theme.
        _themeService.ApplyTheme(value, persistPreference: true);
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        // Updates the OS registration first and also records the flag in settings.
        _startupService.SetEnabled(value);
        Persist(settings => settings.StartWithWindows = value);
    }

    partial void OnCloseBehaviorChanged(CloseBehavior value)
        => Persist(settings => settings.CloseBehavior = value);

    partial void OnStartupBehaviorChanged(StartupBehavior value)
    {
        // The picker's visibility depends on this value, so its change is announced by hand.
        OnPropertyChanged(nameof(ShowStartupWorkspacePicker));
        Persist(settings => settings.StartupBehavior = value);
    }

    partial void OnStartupWorkspaceIdChanged(string? oldValue, string? newValue)
    {
        // Refilling the workspace list empties the ComboBox, which pushes null: keep the saved choice
        // (the setter's PropertyChanged, raised next, hands it back to the ComboBox; nothing to save).
        if (newValue is null)
        {
            // Assigns the field, not the property, so this handler is not re-entered.
            startupWorkspaceId = oldValue;
            return;
        }

        Persist(settings => settings.StartupWorkspaceId = newValue);
    }

    partial void OnCheckForUpdatesAutomaticallyChanged(bool value)
        => Persist(settings => settings.CheckForUpdatesAutomatically = value);
}
