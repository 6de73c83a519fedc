/*
 * Connects the main view model to the desktop: each request event from the view model opens a
 * dialog or a yes/no box, and the view model is called back only when the user confirms. The
 * window also turns auth session events (offline expiry, entitlement loss, device revocation) and
 * a confirmed logout into its own events for the shell. Before raising them it sets
 * _isExplicitExit, so a later close skips the close-behavior prompt. Other duties are fullscreen
 * with saved window properties, the F10/F11/Escape keys, and a tray icon created on first use
 * whose menu is rebuilt on each opening. It also runs the startup update check and the
 * download-and-install flow, and OnClosing chooses between hiding to the tray and ShutDownApp.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IdleHub.Controls;
using IdleHub.Models;
using System.Windows.Controls.Primitives;
using IdleHub.Services.Auth;
using IdleHub.Services.Sync;
using IdleHub.Services.Update;
using IdleHub.ViewModels;
using IdleHub.ViewModels.Auth;
using IdleHub.Views.Auth;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace IdleHub.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created by EnsureTrayIcon the first time the window is minimized to the tray. It is null
    /// before that and again after ShutDownApp disposes it.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Set just before Close() or before raising a return-to-login event. OnClosing reads it to
    /// skip the close-behavior prompt and go straight to ShutDownApp. Nothing in this class sets it
    /// back to false.
    /// </summary>
    private bool _isExplicitExit;
    private readonly AuthSessionService _authSession;
    /// <summary>
    /// These three fields hold the window chrome saved when fullscreen is entered, so leaving
    /// fullscreen puts it back. Until fullscreen is first enabled they keep their default values.
    /// </summary>
    private WindowStyle _restoreWindowStyle;
    private WindowState _restoreWindowState;
    private ResizeMode _restoreResizeMode;
    /// <summary>
    /// Loaded can be raised more than once in WPF, so this flag makes the startup update check and
    /// the start of periodic checks run only once.
    /// </summary>
    private bool _hasCheckedForUpdatesOnStartup;
    /// <summary>
    /// Refers to the token source of the update download in progress, so ShutDownApp can cancel it.
    /// It is null when no download is running.
    /// </summary>
    private CancellationTokenSource? _updateDownloadCts;

    /// <summary>
    /// Final version of an update just installed on this launch (for example "0.2.1"), shown as a
    /// one-time "updated successfully" notice at startup. Null on a normal launch.
    /// </summary>
    private readonly string? _justUpdatedToVersion;

    /// <summary>Raised when the user confirms logout, so the shell can return to the login window.</summary>
    public event EventHandler? LoggedOut;

    /// <summary>Raised when the shell must return to the login window because the offline session expired.</summary>
    public event EventHandler? SessionExpired;

    /// <summary>Raised when the shell must return to the login window because the entitlement was lost while offline.</summary>
    public event EventHandler? EntitlementLost;

    /// <summary>Raised when the shell must return to the login window because this device ended up out of the device list.</summary>
    public event EventHandler? DeviceSessionRevoked;

    public MainWindow(AuthSessionService authSession, ISyncCoordinator syncCoordinator, string? justUpdatedToVersion = null)
    {
        InitializeComponent();
        _justUpdatedToVersion = justUpdatedToVersion;

        _authSession = authSession;
        // These three handlers are detached again in the Closed handler below.
        _authSession.OfflineSessionExpired += OnOfflineSessionExpired;
        _authSession.EntitlementLost += OnEntitlementLost;
        _authSession.DeviceSessionRevoked += OnDeviceSessionRevoked;
        // Detaching once the window has closed stops the passed-in session service from calling
        // into this window's handlers and from keeping the window referenced through them.
        Closed += (_, _) =>
        {
            _authSession.OfflineSessionExpired -= OnOfflineSessionExpired;
            _authSession.EntitlementLost -= OnEntitlementLost;
            _authSession.DeviceSessionRevoked -= OnDeviceSessionRevoked;
        };

        // The view model does not open UI itself. It raises one event per step that needs the
        // user, and the handlers below show the dialog and pass the result back.
        ViewModel = new MainWindowViewModel(authSession, syncCoordinator);
        ViewModel.CreateAccountDialogRequested += OnCreateAccountDialogRequested;
        ViewModel.DeleteAccountConfirmationRequested += OnDeleteAccountConfirmationRequested;
        ViewModel.EditAccountDialogRequested += OnEditAccountDialogRequested;
        ViewModel.ReloadSessionConfirmationRequested += OnReloadSessionConfirmationRequested;
        ViewModel.AddGameDialogRequested += OnAddGameDialogRequested;
        ViewModel.NewGameAccountDialogRequested += OnNewGameAccountDialogRequested;
        ViewModel.RemoveGameConfirmationRequested += OnRemoveGameConfirmationRequested;
        ViewModel.AccountChoiceRequested += OnAccountChoiceRequested;
        ViewModel.WorkspaceDialogRequested += OnWorkspaceDialogRequested;
        ViewModel.DeleteWorkspaceConfirmationRequested += OnDeleteWorkspaceConfirmationRequested;
        ViewModel.UpdateWorkspaceConfirmationRequested += OnUpdateWorkspaceConfirmationRequested;
        ViewModel.LogoutRequested += OnLogoutRequested;
        ViewModel.CreateGroupDialogRequested += OnCreateGroupDialogRequested;
        ViewModel.RenameGroupDialogRequested += OnRenameGroupDialogRequested;
        ViewModel.DeleteGroupConfirmationRequested += OnDeleteGroupConfirmationRequested;
        ViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        // Settings raises its own events for screens opened from the settings area, including
        // update availability, so those are subscribed on the nested view model.
        ViewModel.Settings.DevicesScreenRequested += OnDevicesScreenRequested;
        ViewModel.Settings.PlansScreenRequested += OnPlansScreenRequested;
        ViewModel.Settings.SupportFeedbackRequested += OnSupportFeedbackRequested;
        ViewModel.Settings.UpdateAvailable += OnUpdateAvailable;
        DataContext = ViewModel;
        KeyDown += OnWindowKeyDown;
        Loaded += OnMainWindowLoaded;
    }

    private MainWindowViewModel ViewModel { get; }

    /// <summary>
    /// The account is created only when the dialog returns true. Cancelling or closing the dialog
    /// discards everything typed.
    /// </summary>
    private void OnCreateAccountDialogRequested(object? sender, EventArgs e)
    {
        var groupOptions = ViewModel.GetGroupOptions();
        var dialog = new CreateAccountDialog(groupOptions)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            ViewModel.CreateAccount(
                dialog.ViewModel.AccountName,
                dialog.ViewModel.StartUrl,
                groupId: dialog.ViewModel.SelectedGroupId);
        }
    }

    /// <summary>
    /// Opens the New Account dialog pre-filled with the game's start URL, then creates an account for that game.
    /// </summary>
    private void OnNewGameAccountDialogRequested(object? sender, GameDefinition game)
    {
        // Reuses the plain account dialog, retitled with the game's name.
        var dialog = new CreateAccountDialog(ViewModel.GetGroupOptions())
        {
            Owner = this,
            Title = $"Nova conta - {game.Name}"
        };
        // Setting StartUrl after construction overwrites the dialog's initial value with the
        // game's URL. The user can still edit it, and the edited value is what gets passed on.
        dialog.ViewModel.StartUrl = game.StartUrl;
        if (dialog.ShowDialog() == true)
        {
            ViewModel.CreateGameAccount(
                game,
                dialog.ViewModel.AccountName,
                dialog.ViewModel.StartUrl,
                groupId: dialog.ViewModel.SelectedGroupId);
        }
    }

    private void OnAddGameDialogRequested(object? sender, EventArgs e)
    {
        var dialog = new AddGameDialog
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            var game = dialog.ViewModel;
            // The game is built from the dialog's name, URL and description only after
            // confirmation.
            ViewModel.AddGame(GameDefinition.Create(game.Name, game.Url, game.Description));
        }
    }

    private void OnRemoveGameConfirmationRequested(object? sender, GameCardViewModel card)
    {
        // Linked accounts are counted by GameId. With 3 linked accounts the prompt names the 3 and
        // says they are kept. With 0, a short prompt is used instead.
        var accountCount = ViewModel.Accounts.Count(a => a.Profile.GameId == card.Game.Id);
        var message = accountCount == 0
            ? "Remover este jogo da biblioteca?"
            : $"Existem {accountCount} contas associadas a este jogo.\n\nRemover o jogo não excluirá suas contas ou sessões.";

        if (MessageBox.Show(this, message, "Remover jogo",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            ViewModel.RemoveGame(card);
        }
    }

    private void OnAccountChoiceRequested(object? sender, MainWindowViewModel.GameAccountChoice choice)
    {
        var dialog = new ChooseAccountDialog(choice.Accounts)
        {
            Owner = this,
            Title = $"Abrir {choice.Game.Name}"
        };
        // The game opens only if the dialog was confirmed and an account was selected. If either
        // is missing, nothing happens.
        if (dialog.ShowDialog() == true && dialog.SelectedAccount is not null)
        {
            ViewModel.OpenGame(choice.Game, dialog.SelectedAccount);
        }
    }

    /// <summary>
    /// This handler is async void because it is an event handler. The await lets the deletion
    /// finish without blocking the UI thread after the dialog closes.
    /// </summary>
    private async void OnDeleteAccountConfirmationRequested(object? sender, AccountProfileItemViewModel account)
    {
        var dialog = new DeleteAccountDialog(account)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            await ViewModel.DeleteAccountAsync(account);
        }
    }

    private void OnEditAccountDialogRequested(object? sender, AccountProfileItemViewModel account)
    {
        // The dialog starts with the profile's current name and start URL, and both edited values
        // are sent back together.
        var dialog = new EditAccountDialog(account.Profile.Name, account.Profile.StartUrl)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            ViewModel.UpdateAccount(account, dialog.ViewModel.AccountName, dialog.ViewModel.Url);
        }
    }

    private void OnReloadSessionConfirmationRequested(object? sender, AccountProfileItemViewModel account)
    {
        if (MessageBox.Show(
            this, "Recarregar esta pagina?", account.Name,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // The reload targets the browser session by profile id, not by the item's display
            // name.
            ViewModel.ReloadBrowserSession(account.Profile.Id);
        }
    }

    private void OnWorkspaceDialogRequested(object? sender, MainWindowViewModel.WorkspaceDialogRequest request)
    {
        // Every initial value comes from the request. On confirm, the request's WorkspaceId is
        // passed back unchanged, together with the dialog's name, layout and slot-to-account ids.
        var dialog = new WorkspaceDialog(
            request.WorkspaceId,
            request.InitialName,
            request.InitialLayout,
            request.InitialSlotAccountIds,
            request.AvailableAccounts)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            ViewModel.SaveWorkspaceFromDialog(
                request.WorkspaceId,
                dialog.ViewModel.Name,
                dialog.ViewModel.SelectedLayout,
                dialog.ViewModel.BuildSlotAccountIds());
        }
    }

    private void OnDeleteWorkspaceConfirmationRequested(object? sender, WorkspacePresetItemViewModel item)
    {
        if (MessageBox.Show(
            this,
            $"Excluir workspace \"{item.Preset.Name}\"?\n\nIsso não excluirá contas nem sessões.",
            "Excluir workspace",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // Removal goes straight to the Workspaces collection rather than through a
            // MainWindowViewModel method.
            ViewModel.Workspaces.RemovePreset(item);
        }
    }

    private void OnUpdateWorkspaceConfirmationRequested(object? sender, WorkspacePresetItemViewModel item)
    {
        if (MessageBox.Show(
            this,
            "Atualizar este workspace com a configuração atual?",
            item.Preset.Name,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            ViewModel.UpdateWorkspaceWithCurrent(item);
        }
    }

    private void OnDevicesScreenRequested(object? sender, EventArgs e)
    {
        var window = new DevicesWindow(_authSession)
        {
            Owner = this
        };

        // The devices window shares this session object.
        window.ShowDialog();
        // Called once the modal closes, whatever the user did there, so the settings view model
        // refreshes anything shown about the entitlement.
        ViewModel.Settings.NotifyEntitlementChanged();
    }

    private void OnPlansScreenRequested(object? sender, EventArgs e)
    {
        var window = new PlansWindow(_authSession, PlansWindowMode.Normal)
        {
            Owner = this
        };

        window.ShowDialog();
        // Same refresh as after the devices screen, because the plans window also works on the
        // shared session.
        ViewModel.Settings.NotifyEntitlementChanged();
    }

    private void OnSupportFeedbackRequested(object? sender, EventArgs e)
    {
        var window = new SupportFeedbackDialog(_authSession)
        {
            Owner = this
        };
        window.ShowDialog();
    }

    /// <summary>
    /// The flag is set before the first await, so a second Loaded raised while the check is still
    /// running returns early.
    /// </summary>
    private async void OnMainWindowLoaded(object? sender, RoutedEventArgs e)
    {
        if (_hasCheckedForUpdatesOnStartup)
        {
            return;
        }

        _hasCheckedForUpdatesOnStartup = true;

        if (ViewModel.Settings.CheckForUpdatesAutomatically)
        {
            // The automatic check is awaited first, so the "updated" notice below appears only
            // after it finishes.
            await ViewModel.Settings.CheckForUpdatesOnStartupAsync();
        }

        // Periodic checks start whether or not automatic startup checks are enabled.
        ViewModel.Settings.StartPeriodicUpdateChecks();

        // Only a launch that was told about a just-installed version shows the one-time notice.
        if (_justUpdatedToVersion is not null)
        {
            var completed = new UpdateCompletedDialog(_justUpdatedToVersion) { Owner = this };
            completed.ShowDialog();
        }
    }

    /// <summary>
    /// The download task is discarded so this handler returns at once. The download reports its own
    /// outcome through dialogs.
    /// </summary>
    private void OnUpdateAvailable(object? sender, UpdateManifestDto manifest)
    {
        var dialog = new UpdateAvailableDialog(manifest) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _ = DownloadAndInstallUpdateAsync(manifest);
        }
    }

    /// <summary>
    /// Outcomes: a cancelled download returns silently, as when ShutDownApp cancels it. Any other
    /// failure, or a success with no installer path, shows a warning. If the installer does not
    /// launch, a manual-update dialog is shown. If it launches, the window closes as an explicit
    /// exit.
    /// </summary>
    private async Task DownloadAndInstallUpdateAsync(UpdateManifestDto manifest)
    {
        // The using block disposes the token source when the method ends. The finally below clears
        // the field first, so ShutDownApp does not cancel a source that has already finished.
        using var cts = new CancellationTokenSource();
        _updateDownloadCts = cts;

        using var updateService = new UpdateService();
        UpdateDownloadResult result;
        try
        {
            result = await updateService.DownloadAndValidateAsync(manifest, cts.Token);
        }
        finally
        {
            // Runs whether the download succeeds, throws or is cancelled.
            _updateDownloadCts = null;
        }

        if (result.Outcome == UpdateDownloadOutcome.Cancelled)
        {
            return;
        }

        if (result.Outcome != UpdateDownloadOutcome.Success || result.InstallerFilePath is null)
        {
            MessageBox.Show(
                this,
                "Não foi possível baixar ou validar a atualização. Tente novamente mais tarde.",
                "Atualização",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (!updateService.LaunchInstaller(result.InstallerFilePath))
        {
            var manual = new UpdateManualFallbackDialog { Owner = this };
            manual.ShowDialog();
            return;
        }

        // The explicit-exit flag makes OnClosing shut down instead of prompting or hiding to the
        // tray while the installer runs.
        _isExplicitExit = true;
        Close();
    }

    /// <summary>
    /// The window does not close itself here. LoggedOut is raised only after LogoutAsync completes,
    /// and the explicit-exit flag makes any later Close by the shell shut down without the prompt.
    /// </summary>
    private async void OnLogoutRequested(object? sender, EventArgs e)
    {
        if (MessageBox.Show(
            this,
            "Deseja sair da sua conta?\n\nVocê retornará à tela de login. Suas sessões de jogo continuam salvas neste computador.",
            "Sair da conta",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        await _authSession.LogoutAsync();
        _isExplicitExit = true;

        LoggedOut?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// This handler and the two after it share one pattern: mark the exit as explicit, then raise
    /// the matching event for the shell.
    /// </summary>
    private void OnOfflineSessionExpired(object? sender, EventArgs e)
    {
        _isExplicitExit = true;
        SessionExpired?.Invoke(this, EventArgs.Empty);
    }

    private void OnEntitlementLost(object? sender, EventArgs e)
    {
        _isExplicitExit = true;
        EntitlementLost?.Invoke(this, EventArgs.Empty);
    }

    private void OnDeviceSessionRevoked(object? sender, EventArgs e)
    {
        _isExplicitExit = true;
        DeviceSessionRevoked?.Invoke(this, EventArgs.Empty);
    }

    private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsFullscreen changes touch the window chrome here. Other property changes are
        // ignored.
        if (e.PropertyName == nameof(MainWindowViewModel.IsFullscreen))
        {
            ApplyFullscreenState(ViewModel.IsFullscreen);
        }
    }

    /// <summary>
    /// Entering fullscreen saves the current style, state and resize mode, then removes the border,
    /// locks resizing and maximizes. Leaving restores the three saved values. Restoring before any
    /// entry applies default values.
    /// </summary>
    private void ApplyFullscreenState(bool enabled)
    {
        if (enabled)
        {
            _restoreWindowStyle = WindowStyle;
            _restoreWindowState = WindowState;
            _restoreResizeMode = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = _restoreWindowStyle;
            ResizeMode = _restoreResizeMode;
            WindowState = _restoreWindowState;
        }
    }

    /// <summary>
    /// F11 flips the view model's flag, and the PropertyChanged handler applies it. Escape leaves
    /// fullscreen first and leaves focus mode only when the window is not fullscreen. With both on,
    /// the first Escape exits fullscreen and the second exits focus mode.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11)
        {
            ViewModel.IsFullscreen = !ViewModel.IsFullscreen;
            return;
        }

        if (e.Key == Key.F10)
        {
            ViewModel.ToggleFocusModeCommand.Execute(null);
            return;
        }

        if (e.Key == Key.Escape)
        {
            if (ViewModel.IsFullscreen)
            {
                ViewModel.IsFullscreen = false;
                return;
            }

            if (ViewModel.IsFocusMode)
            {
                ViewModel.ToggleFocusModeCommand.Execute(null);
            }
        }
    }

    /// <summary>
    /// The "Mover para perfil" submenu is found by its header text and rebuilt from the current
    /// groups on every click. The account's own group is shown checked and disabled, and group ids
    /// are compared ignoring case. If no item has that header, the menu still opens without the
    /// list.
    /// </summary>
    private void OnAccountMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null)
        {
            return;
        }

        if (button.DataContext is AccountProfileItemViewModel account)
        {
            MenuItem? moveMenu = button.ContextMenu.Items
                .OfType<MenuItem>()
                .FirstOrDefault(item => Equals(item.Header, "Mover para perfil"));
            if (moveMenu is not null)
            {
                moveMenu.Items.Clear();
                foreach (AccountGroupViewModel group in ViewModel.AccountGroups)
                {
                    bool isCurrent = string.Equals(account.Profile.GroupId, group.Id, StringComparison.OrdinalIgnoreCase);
                    var item = new MenuItem
                    {
                        Header = group.Name,
                        IsEnabled = !isCurrent,
                        IsCheckable = true,
                        IsChecked = isCurrent
                    };

                    // The id is copied into a local so each item's click handler moves the account
                    // to that item's group.
                    string targetGroupId = group.Id;
                    item.Click += (_, _) => ViewModel.MoveAccountToGroup(account, targetGroupId);
                    moveMenu.Items.Add(item);
                }
            }
        }

        // Setting PlacementTarget makes the menu open at the button when it is opened on a left
        // click through IsOpen.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    private void OnGroupMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is null)
        {
            return;
        }

        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    private void OnCreateGroupDialogRequested(object? sender, EventArgs e)
    {
        var dialog = new GroupNameDialog("Novo perfil")
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            ViewModel.CreateGroup(dialog.ViewModel.Name);
        }
    }

    private void OnRenameGroupDialogRequested(object? sender, AccountGroupViewModel group)
    {
        var dialog = new GroupNameDialog("Renomear perfil", group.Name)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            ViewModel.RenameGroup(group, dialog.ViewModel.Name);
        }
    }

    private void OnDeleteGroupConfirmationRequested(object? sender, AccountGroupViewModel group)
    {
        // With 2 accounts, the prompt says both move to "Sem perfil" and none is deleted. With 0,
        // only the name is asked about.
        string message = group.AccountCount > 0
            ? $"Excluir o perfil \"{group.Name}\"?\n\nAs {group.AccountCount} conta(s) deste perfil serão movidas para \"Sem perfil\" - nenhuma conta será apagada."
            : $"Excluir o perfil \"{group.Name}\"?";

        if (MessageBox.Show(this, message, "Excluir perfil",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            ViewModel.DeleteGroup(group);
        }
    }

    /// <summary>
    /// Order of checks: an explicit exit shuts down at once. With the Ask setting, a dialog chooses
    /// the behavior, and cancelling it keeps the window open. MinimizeToTray cancels the close and
    /// hides the window. Any other behavior calls ShutDownApp and lets the close proceed.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // User-initiated shutdown (tray "Sair" or logout) skips the close-behavior dialog entirely.
        if (_isExplicitExit)
        {
            ShutDownApp();
            return;
        }

        CloseBehavior behavior = ViewModel.Settings.CloseBehavior;
        if (behavior == CloseBehavior.Ask)
        {
            var dialog = new CloseBehaviorDialog
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true)
            {
                e.Cancel = true;
                return;
            }

            // The chosen behavior applies to this close even if it is not remembered.
            // RememberChoice only decides whether it is saved in settings.
            behavior = dialog.ViewModel.SelectedBehavior;

            if (dialog.ViewModel.RememberChoice)
            {
                ViewModel.Settings.CloseBehavior = behavior;
            }
        }

        if (behavior == CloseBehavior.MinimizeToTray)
        {
            // Cancelling the close keeps the window and its view model alive while it is hidden.
            e.Cancel = true;
            EnsureTrayIcon();

            if (_trayIcon is not null)
            {
                _trayIcon.Visible = true;
            }

            Hide();
            return;
        }

        ShutDownApp();
    }

    /// <summary>
    /// The icon is created only once. Menu items are filled in on each Opening, so the workspace
    /// list reflects the presets at that moment. The icon starts hidden, and OnClosing makes it
    /// visible.
    /// </summary>
    private void EnsureTrayIcon()
    {
        if (_trayIcon is not null)
        {
            return;
        }

        var menu = new System.Windows.Forms.ContextMenuStrip();
        // The handler captures this menu instance, which is cleared and refilled on every opening.
        menu.Opening += (_, _) => BuildTrayMenu(menu);

        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = TryGetAppIcon(),
            Text = "IdleDock",
            Visible = false,
            ContextMenuStrip = menu
        };

        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    /// <summary>Best-effort app icon for the system tray: extracts the icon from the running executable.</summary>
    private static System.Drawing.Icon? TryGetAppIcon()
    {
        try
        {
            // Environment.ProcessPath can be null, and the icon extraction can throw. Either case
            // falls through to the default icon.
            string? processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                System.Drawing.Icon? icon = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
                if (icon is not null)
                {
                    return icon;
                }
            }
        }
        catch
        {
            // Fall back to the framework's default application icon below.
        }

        return System.Drawing.SystemIcons.Application;
    }

    private void BuildTrayMenu(System.Windows.Forms.ContextMenuStrip menu)
    {
        // Clearing first stops repeated openings from stacking duplicate items.
        menu.Items.Clear();

        var openItem = new System.Windows.Forms.ToolStripMenuItem("Abrir IdleDock");
        openItem.Click += (_, _) => RestoreFromTray();
        menu.Items.Add(openItem);

        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        var workspacesItem = new System.Windows.Forms.ToolStripMenuItem("Workspaces");
        // When no presets exist, a disabled placeholder entry keeps the submenu from being empty.
        if (ViewModel.Workspaces.Presets.Count == 0)
        {
            var empty = new System.Windows.Forms.ToolStripMenuItem("Nenhum workspace salvo")
            {
                Enabled = false
            };
            workspacesItem.DropDownItems.Add(empty);
        }
        else
        {
            foreach (WorkspacePresetItemViewModel preset in ViewModel.Workspaces.Presets)
            {
                var presetItem = new System.Windows.Forms.ToolStripMenuItem(preset.Name);
                presetItem.Click += (_, _) =>
                {
                    // The window is restored before the workspace opens, so the workspace shows in
                    // a visible window.
                    RestoreFromTray();
                    ViewModel.OpenWorkspace(preset);
                };
                workspacesItem.DropDownItems.Add(presetItem);
            }
        }

        menu.Items.Add(workspacesItem);

        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        var exitItem = new System.Windows.Forms.ToolStripMenuItem("Sair");
        exitItem.Click += (_, _) =>
        {
            // The flag makes the Close below shut down through OnClosing instead of hiding to the
            // tray again.
            _isExplicitExit = true;
            Close();
        };
        menu.Items.Add(exitItem);
    }

    /// <summary>
    /// Show brings back a hidden window. WindowState is always set to Normal here, and Activate
    /// brings the window to the front.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Runs when a close goes ahead. It stops the entitlement countdown and the periodic update
    /// checks, cancels any running download, and disposes browser resources.
    /// </summary>
    private void ShutDownApp()
    {
        ViewModel.Settings.StopEntitlementCountdown();
        ViewModel.Settings.StopPeriodicUpdateChecks();
        _updateDownloadCts?.Cancel();
        BrowserHost.DisposeResources();

        // The tray icon is hidden before it is disposed and then cleared, so no icon stays in the
        // notification area.
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
    }
}
