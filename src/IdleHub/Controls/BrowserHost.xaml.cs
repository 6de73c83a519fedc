/*
 * Hosts one WebView2 browser per account inside up to four slot panels placed by the view model's
 * layout, and copies navigation, zoom, loading and connection state back into MainWindowViewModel.
 * The view model drives the control through events subscribed in AttachViewModel. Slot containers
 * register as they load, and ShowSlotAsync then moves the account's session browser into its
 * container, initializes that browser once per session and navigates it on its first show.
 * Sessions are kept in BrowserSessionManager apart from the slots: on a layout change, those
 * picked by ComputeHiddenSessionAccountIds are suspended, and a session is disposed only when no
 * slot holds its account or a release is requested. _activeSession follows the active slot, so
 * toolbar commands and the shared status apply only to that browser.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IdleHub.Infrastructure;
using IdleHub.Models;
using IdleHub.Services;
using IdleHub.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace IdleHub.Controls;

public partial class BrowserHost : UserControl
{
    private readonly BrowserSessionManager _sessionManager;
    private readonly WebViewEnvironmentService _environmentService;
    private readonly IResourceMonitorService _resourceMonitorService;
    /// <summary>
    /// Maps a slot number to the Grid hosting that slot's browser. It is filled when a container
    /// loads and emptied when it unloads, so ShowSlotAsync skips any slot whose container is not
    /// loaded.
    /// </summary>
    private readonly Dictionary<int, Grid> _slotContainers = [];
    /// <summary>
    /// Marks that the first load with a view model has already shown the visible slots, so a later
    /// reload of the control skips that pass.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Every handler checks this for null because unloading or a data context change clears it.
    /// </summary>
    private MainWindowViewModel? _viewModel;
    /// <summary>
    /// Session of the active slot, which back, forward, refresh and zoom act on; null while the
    /// active slot has no running browser.
    /// </summary>
    private BrowserSession? _activeSession;

    public BrowserHost()
    {
        InitializeComponent();
        _environmentService = new WebViewEnvironmentService(new AppPathProvider());
        _sessionManager = new BrowserSessionManager();
        _resourceMonitorService = new ResourceMonitorService();
        // This handler is removed again in DisposeResources.
        _resourceMonitorService.UsageUpdated += OnResourceUsageUpdated;
    }

    /// <summary>
    /// Runs on every Loaded. AttachViewModel returns early for the same instance, but it subscribes
    /// again after OnUnloaded detached it. Only the first load with a non-null view model shows
    /// every visible slot; later shows come from container loads and view model events.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        AttachViewModel(DataContext as MainWindowViewModel);
        ArrangeSlotHosts();
        if (_isInitialized || _viewModel is null)
        {
            return;
        }

        // Set before the await, so a Loaded raised during it does not start a second pass.
        _isInitialized = true;
        await ShowVisibleSlotsAsync();
    }

    /// <summary>
    /// Only the view model events are dropped; sessions and their browsers stay alive, so a reload
    /// reuses them.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) => DetachViewModel();

    /// <summary>
    /// Unloaded alone does not release browsers; this disposes every session and the resource
    /// monitor.
    /// </summary>
    public void DisposeResources()
    {
        _sessionManager.DisposeAll();
        _resourceMonitorService.UsageUpdated -= OnResourceUsageUpdated;
        _resourceMonitorService.Dispose();
        _activeSession = null;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        AttachViewModel(e.NewValue as MainWindowViewModel);
    }

    /// <summary>
    /// Each slot container registers under its slot number when it loads, then shows its slot so an
    /// account that is already assigned gets its browser.
    /// </summary>
    private async void OnSlotBrowserContainerLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Grid container || container.DataContext is not BrowserSlotViewModel slot)
        {
            return;
        }

        _slotContainers[slot.SlotNumber] = container;
        await ShowSlotAsync(slot);
    }

    private void OnSlotBrowserContainerUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Grid container || container.DataContext is not BrowserSlotViewModel slot)
        {
            return;
        }

        // Clearing the children takes the browser out of the visual tree without disposing its
        // session, so a later show can move it into a new container.
        container.Children.Clear();
        _slotContainers.Remove(slot.SlotNumber);
    }

    private void OnSlotMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BrowserSlotViewModel slot } || _viewModel is null)
        {
            return;
        }

        // Clicking a slot goes through the same command as any other activation, so CanExecute
        // rules still apply.
        if (_viewModel.ActivateSlotCommand.CanExecute(slot))
        {
            _viewModel.ActivateSlotCommand.Execute(slot);
        }
    }

    /// <summary>
    /// The old view model is unsubscribed first, so events never arrive from two view models. After
    /// subscribing, the slot layout and back/forward flags are refreshed from the new state.
    /// </summary>
    private void AttachViewModel(MainWindowViewModel? viewModel)
    {
        if (ReferenceEquals(_viewModel, viewModel))
        {
            return;
        }

        DetachViewModel();
        _viewModel = viewModel;
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.BackRequested += OnBackRequested;
        _viewModel.ForwardRequested += OnForwardRequested;
        _viewModel.RefreshRequested += OnRefreshRequested;
        _viewModel.ZoomInRequested += OnZoomInRequested;
        _viewModel.ZoomOutRequested += OnZoomOutRequested;
        _viewModel.ActiveSlotChanged += OnActiveSlotChanged;
        _viewModel.SlotAccountChanged += OnSlotAccountChanged;
        _viewModel.ReleaseProfileRequested += OnReleaseProfileRequested;
        _viewModel.BrowserSessionReloadRequested += OnBrowserSessionReloadRequested;
        _viewModel.BrowserSessionUrlChanged += OnBrowserSessionUrlChanged;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        ArrangeSlotHosts();
        UpdateNavigationState();
    }

    private void DetachViewModel()
    {
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.BackRequested -= OnBackRequested;
        _viewModel.ForwardRequested -= OnForwardRequested;
        _viewModel.RefreshRequested -= OnRefreshRequested;
        _viewModel.ZoomInRequested -= OnZoomInRequested;
        _viewModel.ZoomOutRequested -= OnZoomOutRequested;
        _viewModel.ActiveSlotChanged -= OnActiveSlotChanged;
        _viewModel.SlotAccountChanged -= OnSlotAccountChanged;
        _viewModel.ReleaseProfileRequested -= OnReleaseProfileRequested;
        _viewModel.BrowserSessionReloadRequested -= OnBrowserSessionReloadRequested;
        _viewModel.BrowserSessionUrlChanged -= OnBrowserSessionUrlChanged;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel = null;
    }

    private async void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a layout change matters here.
        if (e.PropertyName is not nameof(MainWindowViewModel.SelectedLayout))
        {
            return;
        }

        // Order matters: arranging first lets newly visible containers load, showing resumes their
        // sessions, and only then are the remaining sessions suspended.
        ArrangeSlotHosts();
        await ShowVisibleSlotsAsync();
        await SuspendHiddenSessionsAsync();
    }

    private async Task SuspendHiddenSessionsAsync()
    {
        if (_viewModel is null)
        {
            return;
        }

        // Empty slots contribute nothing; only assigned accounts count as visible.
        var visibleAccountIds = _viewModel.VisibleSlots
            .Where(slot => slot.AssignedAccount is not null)
            .Select(slot => slot.AssignedAccount!.Profile.Id);
        // Each id returned that still has a session is suspended in turn, one await at a time.
        var hiddenAccountIds = BrowserSessionManager.ComputeHiddenSessionAccountIds(
            _sessionManager.Sessions.Select(session => session.Profile.Id),
            visibleAccountIds);

        foreach (var accountId in hiddenAccountIds)
        {
            if (_sessionManager.TryGetSession(accountId, out var session))
            {
                await TrySuspendSessionAsync(session);
            }
        }
    }

    /// <summary>
    /// Skips browsers that were never initialized or are already suspended. A suspend that throws
    /// is ignored and the session keeps running.
    /// </summary>
    private static async Task TrySuspendSessionAsync(BrowserSession session)
    {
        var coreWebView2 = session.Browser.CoreWebView2;
        if (coreWebView2 is null || coreWebView2.IsSuspended)
        {
            return;
        }

        try
        {
            await coreWebView2.TrySuspendAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Called on every show, so a session suspended by a layout change runs again once its slot is
    /// displayed.
    /// </summary>
    private static void ResumeSessionIfSuspended(BrowserSession session)
    {
        var coreWebView2 = session.Browser.CoreWebView2;
        if (coreWebView2 is null || !coreWebView2.IsSuspended)
        {
            return;
        }

        coreWebView2.Resume();
    }

    /// <summary>
    /// Showing the slot again points _activeSession and the toolbar state at that slot's browser.
    /// </summary>
    private async void OnActiveSlotChanged(object? sender, BrowserSlotViewModel slot)
    {
        await ShowSlotAsync(slot);
    }

    private async void OnSlotAccountChanged(object? sender, BrowserSlotViewModel slot)
    {
        // Showing comes first so the new account's session exists before the orphan sweep runs.
        await ShowSlotAsync(slot);
        ReleaseOrphanedSessions();
    }

    private void ReleaseOrphanedSessions()
    {
        if (_viewModel is null)
        {
            return;
        }

        // AllSlots rather than VisibleSlots, so accounts in hidden slots keep their sessions (at
        // most suspended) instead of losing them.
        var protectedAccountIds = _viewModel.AllSlots
            .Where(slot => slot.AssignedAccount is not null)
            .Select(slot => slot.AssignedAccount!.Profile.Id);
        var activeAccountIds = _sessionManager.Sessions.Select(session => session.Profile.Id);

        foreach (var accountId in
                 BrowserSessionManager.ComputeOrphanedAccountIds(activeAccountIds, protectedAccountIds))
        {
            ReleaseSessionIfExists(accountId);
        }
    }

    /// <summary>
    /// Release is synchronous, so the handler returns an already completed task.
    /// </summary>
    private Task OnReleaseProfileRequested(AccountProfile profile)
    {
        ReleaseSessionIfExists(profile.Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Teardown order: events are unhooked first so the departing browser no longer updates slot
    /// state or last URLs, then the browser leaves the visual tree, tracking stops, the view model
    /// forgets it, and the manager disposes it.
    /// </summary>
    private void ReleaseSessionIfExists(string profileId)
    {
        var session = _sessionManager.Sessions.FirstOrDefault(candidate => candidate.Profile.Id == profileId);
        if (session is not null)
        {
            DetachBrowserEvents(session);
            RemoveBrowserFromParent(session.Browser);
            _resourceMonitorService.UntrackSession(profileId);
            _viewModel?.UnregisterBrowserSession(profileId);
            _sessionManager.DisposeSession(profileId);
        }

        // Runs even when no session was found, so an active slot whose session is gone still has
        // its back/forward and zoom state reset.
        if (_activeSession?.Profile.Id == profileId)
        {
            _activeSession = null;
            ResetBrowserState();
        }
    }

    /// <summary>
    /// Each slot is awaited before the next, so sessions initialize one after another.
    /// </summary>
    private async Task ShowVisibleSlotsAsync()
    {
        if (_viewModel is null)
        {
            return;
        }

        foreach (var slot in _viewModel.VisibleSlots)
        {
            await ShowSlotAsync(slot);
        }
    }

    /// <summary>
    /// Puts an account's browser into a slot's container. A slot with no account or no usable URL
    /// is cleared; otherwise the session is fetched or created, moved in, initialized, resumed and
    /// navigated once. Status text and the transition flag are touched only for the active slot,
    /// and any exception marks the slot as Error.
    /// </summary>
    private async Task ShowSlotAsync(BrowserSlotViewModel slot)
    {
        if (!_slotContainers.TryGetValue(slot.SlotNumber, out var container))
        {
            return;
        }

        // An empty slot only clears its container; the previous account's session survives until
        // ReleaseOrphanedSessions decides.
        if (slot.AssignedAccount is null)
        {
            container.Children.Clear();
            slot.ConnectionState = SlotConnectionState.Empty;
            if (IsActiveSlot(slot))
            {
                _activeSession = null;
                ResetBrowserState();
            }

            return;
        }

        // Perfil sem URL utilizável (default vazio/placeholder da migração): não abre
        // WebView2 e nem rodapé de erro — slot fica em estado reservado/aguardando.
        if (!slot.AssignedAccount.HasUsableUrl)
        {
            // Unlike the empty-slot case, this account's session is released at once.
            ReleaseSessionIfExists(slot.AssignedAccount.Profile.Id);
            container.Children.Clear();
            slot.ConnectionState = SlotConnectionState.Empty;
            if (IsActiveSlot(slot) && _viewModel is not null)
            {
                _activeSession = null;
                ResetBrowserState();
                _viewModel.IsBrowserTransitioning = false;
                _viewModel.BrowserStatus = "Nenhum jogo conectado";
            }

            return;
        }

        try
        {
            // Reset before the session is fetched, so the toolbar does not keep the previous
            // browser's history flags or zoom while this one prepares.
            if (IsActiveSlot(slot) && _viewModel is not null)
            {
                _viewModel.BrowserStatus = "Preparando perfil local";
                _viewModel.IsBrowserTransitioning = true;
                ResetBrowserState();
            }

            var result = _sessionManager.GetOrCreate(slot.AssignedAccount.Profile);
            // Must come before initialization: EnsureSessionInitializedAsync waits for the
            // browser's Loaded event, which WPF raises only once the browser sits in a loaded
            // tree.
            MoveBrowserToContainer(result.Session.Browser, container);

            if (IsActiveSlot(slot))
            {
                // Assigned before the await so toolbar commands reach this session during
                // initialization, and again afterwards if the slot is still active.
                _activeSession = result.Session;
            }

            await EnsureSessionInitializedAsync(result.Session);
            ResumeSessionIfSuspended(result.Session);

            // HasNavigated makes the initial URL load once per session; later shows keep the
            // current page and report Connected immediately.
            if (!result.Session.HasNavigated)
            {
                slot.ConnectionState = SlotConnectionState.Connecting;
                if (IsActiveSlot(slot) && _viewModel is not null)
                {
                    _viewModel.BrowserStatus = "Abrindo jogo";
                }

                // The outcome arrives through OnNavigationStarting and OnNavigationCompleted,
                // which move the slot to Connecting and then Connected or Error.
                result.Session.Browser.Source = new Uri(result.Session.InitialUrl);
                result.Session.HasNavigated = true;
            }
            else
            {
                slot.ConnectionState = SlotConnectionState.Connected;
                if (IsActiveSlot(slot) && _viewModel is not null)
                {
                    _viewModel.BrowserStatus = "Pronto · Conectado";
                    _viewModel.IsBrowserTransitioning = false;
                }
            }

            if (IsActiveSlot(slot))
            {
                _activeSession = result.Session;
                UpdateCurrentUrl();
                UpdateZoomDisplay();
                UpdateNavigationState();
            }
        }
        catch (Exception ex)
        {
            // Catches initialization failures rethrown by EnsureSessionInitializedAsync, and a
            // malformed InitialUrl rejected by the Uri constructor.
            slot.ConnectionState = SlotConnectionState.Error;
            if (IsActiveSlot(slot) && _viewModel is not null)
            {
                _viewModel.BrowserStatus = $"Nao foi possivel iniciar este perfil: {ex.Message}";
                _viewModel.IsBrowserTransitioning = false;
            }
        }
    }

    /// <summary>
    /// Initializes a session's WebView2 once: it waits for the control to load, creates a
    /// per-profile environment and ensures CoreWebView2, then hooks events, starts resource
    /// tracking and registers the session with the view model.
    /// </summary>
    private async Task EnsureSessionInitializedAsync(BrowserSession session)
    {
        if (session.IsInitialized)
        {
            return;
        }

        // A second show of a session still initializing waits for that run: a second
        // environment for the same browser would fail and track the session twice.
        if (session.Initialization is { } running)
        {
            await running;
            return;
        }

        // Published on the session before any await, so a concurrent show finds it. On failure the
        // exception is stored for waiters and rethrown to this caller. The finally clears the
        // field and IsInitialized stays false, so the next show retries from the start.
        var initialization = new TaskCompletionSource();
        session.Initialization = initialization.Task;
        try
        {
            await WaitForBrowserLoadedAsync(session.Browser);

            var environment = await _environmentService.CreateForProfileAsync(session.Profile);
            await session.Browser.EnsureCoreWebView2Async(environment);
            session.Environment = environment;
            // ??= keeps the time of the first successful initialization.
            session.InitializedAt ??= DateTimeOffset.UtcNow;
            session.IsInitialized = true;
            // Hooked only after EnsureCoreWebView2Async, so CoreWebView2 exists and HistoryChanged
            // can be attached.
            AttachBrowserEvents(session);
            _resourceMonitorService.TrackSession(session);
            _viewModel?.RegisterBrowserSession(session.Profile);
            initialization.SetResult();
        }
        catch (Exception ex)
        {
            initialization.SetException(ex);
            throw;
        }
        finally
        {
            session.Initialization = null;
        }
    }

    /// <summary>
    /// Reloads by account id whether or not the session is active; does nothing when the session is
    /// missing or not yet initialized.
    /// </summary>
    private void OnBrowserSessionReloadRequested(object? sender, string accountId)
    {
        if (_sessionManager.TryGetSession(accountId, out var session))
        {
            session.Browser.CoreWebView2?.Reload();
        }
    }

    private void OnBrowserSessionUrlChanged(
        object? sender,
        MainWindowViewModel.AccountUrlChange change)
    {
        // Only URLs accepted by AccountProfile.IsHttpUrl are applied. Setting Source navigates the
        // existing session in place.
        if (!AccountProfile.IsHttpUrl(change.Url))
        {
            return;
        }

        if (_sessionManager.TryGetSession(change.AccountId, out var session))
        {
            session.Browser.Source = new Uri(change.Url);
        }
    }

    private void OnResourceUsageUpdated(object? sender, BrowserSessionResourceUsage usage)
    {
        // The update is queued on the dispatcher before the view model is touched, and the caller
        // does not wait for it.
        _ = Dispatcher.BeginInvoke(() => _viewModel?.UpdateSessionResourceUsage(usage));
    }

    /// <summary>
    /// Completes at once for a loaded browser. Otherwise a one-shot handler removes itself on the
    /// first Loaded and completes the task; if Loaded never comes, the task never completes.
    /// </summary>
    private static Task WaitForBrowserLoadedAsync(WebView2 browser)
    {
        if (browser.IsLoaded)
        {
            return Task.CompletedTask;
        }

        var completion = new TaskCompletionSource();
        RoutedEventHandler? loadedHandler = null;
        loadedHandler = (_, _) =>
        {
            browser.Loaded -= loadedHandler;
            completion.TrySetResult();
        };

        browser.Loaded += loadedHandler;
        return completion.Task;
    }

    private static void MoveBrowserToContainer(WebView2 browser, Grid container)
    {
        // Already hosted here: leaving it avoids a needless remove and re-add.
        if (ReferenceEquals(browser.Parent, container))
        {
            return;
        }

        // A WPF element has a single parent, so the browser leaves its old host before being added
        // here.
        RemoveBrowserFromParent(browser);

        // Clearing drops any other account's browser still shown in this container.
        container.Children.Clear();
        container.Children.Add(browser);
    }

    /// <summary>
    /// Handles Panel and ContentControl parents; any other parent type is left alone.
    /// </summary>
    private static void RemoveBrowserFromParent(WebView2 browser)
    {
        if (browser.Parent is Panel panel)
        {
            panel.Children.Remove(browser);
            return;
        }

        if (browser.Parent is ContentControl contentControl)
        {
            contentControl.Content = null;
        }
    }

    private void AttachBrowserEvents(BrowserSession session)
    {
        // Guards against double subscription, which would run every handler twice per event.
        if (session.EventsAttached)
        {
            return;
        }

        session.Browser.GotKeyboardFocus += OnBrowserGotKeyboardFocus;
        session.Browser.GotFocus += OnBrowserGotFocus;
        session.Browser.NavigationStarting += OnNavigationStarting;
        session.Browser.NavigationCompleted += OnNavigationCompleted;
        session.Browser.SourceChanged += OnSourceChanged;
        if (session.Browser.CoreWebView2 is not null)
        {
            session.Browser.CoreWebView2.HistoryChanged += OnHistoryChanged;
        }

        session.EventsAttached = true;
    }

    private void DetachBrowserEvents(BrowserSession session)
    {
        if (!session.EventsAttached)
        {
            return;
        }

        session.Browser.GotKeyboardFocus -= OnBrowserGotKeyboardFocus;
        session.Browser.GotFocus -= OnBrowserGotFocus;
        session.Browser.NavigationStarting -= OnNavigationStarting;
        session.Browser.NavigationCompleted -= OnNavigationCompleted;
        session.Browser.SourceChanged -= OnSourceChanged;
        if (session.Browser.CoreWebView2 is not null)
        {
            session.Browser.CoreWebView2.HistoryChanged -= OnHistoryChanged;
            // Also stops any navigation still in progress once the handlers are gone.
            session.Browser.CoreWebView2.Stop();
        }

        session.EventsAttached = false;
    }

    /// <summary>
    /// Focus inside a browser activates the slot showing its account, searched only among visible
    /// slots.
    /// </summary>
    private void ActivateSlotForBrowser(WebView2 browser)
    {
        if (_viewModel is null || !_sessionManager.TryGetAccountId(browser, out var accountId))
        {
            return;
        }

        var slot = _viewModel.VisibleSlots.FirstOrDefault(
            candidate => candidate.AssignedAccount?.Profile.Id == accountId);
        if (slot is not null && _viewModel.ActivateSlotCommand.CanExecute(slot))
        {
            _viewModel.ActivateSlotCommand.Execute(slot);
        }
    }

    private void ResetBrowserState()
    {
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.CanGoBack = false;
        _viewModel.CanGoForward = false;
        // Default state for a browser with no history: both flags off and 100 % zoom.
        _viewModel.ZoomPercent = 100;
    }

    private void OnBrowserGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is WebView2 browser)
        {
            ActivateSlotForBrowser(browser);
        }
    }

    private void OnBrowserGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is WebView2 browser)
        {
            ActivateSlotForBrowser(browser);
        }
    }

    private void OnBackRequested(object? sender, EventArgs e)
    {
        // Checked first so GoBack is never called on an empty history; the forward handler works
        // the same way.
        if (_activeSession?.Browser.CoreWebView2?.CanGoBack == true)
        {
            _activeSession.Browser.CoreWebView2.GoBack();
        }
    }

    private void OnForwardRequested(object? sender, EventArgs e)
    {
        if (_activeSession?.Browser.CoreWebView2?.CanGoForward == true)
        {
            _activeSession.Browser.CoreWebView2.GoForward();
        }
    }

    private void OnRefreshRequested(object? sender, EventArgs e)
    {
        _activeSession?.Browser.CoreWebView2?.Reload();
    }

    private void OnZoomInRequested(object? sender, EventArgs e)
    {
        ChangeZoom(0.1);
    }

    private void OnZoomOutRequested(object? sender, EventArgs e)
    {
        ChangeZoom(-0.1);
    }

    /// <summary>
    /// Steps of 0.1, clamped to 0.25–3.0 and rounded to two decimals so repeated steps do not
    /// drift. Example: 2.95 + 0.1 = 3.05, clamped to 3.0; 1.0 + 0.1 gives 1.1 rather than
    /// 1.1000000000000001.
    /// </summary>
    private void ChangeZoom(double delta)
    {
        if (_activeSession is null)
        {
            return;
        }

        var browser = _activeSession.Browser;
        var zoom = Math.Clamp(browser.ZoomFactor + delta, 0.25, 3.0);
        browser.ZoomFactor = Math.Round(zoom, 2);
        UpdateZoomDisplay();
    }

    /// <summary>
    /// Every browser records its last URL and slot state; only the active one changes the shared
    /// loading flags, status and address.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var browser = ResolveBrowserFromEventSender(sender);
        if (_viewModel is null || browser is null)
        {
            return;
        }

        TrackLastUrl(browser, e.Uri);
        UpdateSlotConnectionStateForBrowser(browser, SlotConnectionState.Connecting);
        if (!ReferenceEquals(browser, _activeSession?.Browser))
        {
            return;
        }

        _viewModel.IsLoading = true;
        _viewModel.IsBrowserTransitioning = true;
        _viewModel.BrowserStatus = "Carregando";
        _viewModel.CurrentUrl = e.Uri;
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var browser = ResolveBrowserFromEventSender(sender);
        if (_viewModel is null || browser is null)
        {
            return;
        }

        // Reads browser.Source because the completion arguments carry no URI.
        TrackLastUrl(browser, browser.Source?.AbsoluteUri);
        UpdateSlotConnectionStateForBrowser(
            browser,
            e.IsSuccess ? SlotConnectionState.Connected : SlotConnectionState.Error);
        if (!ReferenceEquals(browser, _activeSession?.Browser))
        {
            return;
        }

        _viewModel.IsLoading = false;
        _viewModel.IsBrowserTransitioning = false;
        _viewModel.BrowserStatus = e.IsSuccess
            ? "Pronto · Conectado"
            : $"Falha ao carregar ({e.WebErrorStatus})";
        UpdateCurrentUrl();
        UpdateNavigationState();
    }

    /// <summary>
    /// Sets the state on every slot, visible or not, whose account matches this browser.
    /// </summary>
    private void UpdateSlotConnectionStateForBrowser(WebView2 browser, SlotConnectionState state)
    {
        if (_viewModel is null || !_sessionManager.TryGetAccountId(browser, out var accountId))
        {
            return;
        }

        foreach (var slot in _viewModel.AllSlots.Where(slot => slot.AssignedAccount?.Profile.Id == accountId))
        {
            slot.ConnectionState = state;
        }
    }

    private void OnSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        // Any browser records its last URL; only the active one refreshes the address shown.
        var browser = ResolveBrowserFromEventSender(sender);
        if (browser is not null)
        {
            TrackLastUrl(browser, browser.Source?.AbsoluteUri);
        }

        if (ReferenceEquals(browser, _activeSession?.Browser))
        {
            UpdateCurrentUrl();
        }
    }

    /// <summary>
    /// Back/forward availability follows history, so only the active browser refreshes the toolbar
    /// flags.
    /// </summary>
    private void OnHistoryChanged(object? sender, object e)
    {
        if (ReferenceEquals(ResolveBrowserFromEventSender(sender), _activeSession?.Browser))
        {
            UpdateNavigationState();
        }
    }

    /// <summary>
    /// WPF WebView2 events send the control itself; CoreWebView2 events send the core object, which
    /// is mapped back by searching the sessions. Returns null when nothing matches.
    /// </summary>
    private WebView2? ResolveBrowserFromEventSender(object? sender)
    {
        if (sender is WebView2 browser)
        {
            return browser;
        }

        if (sender is CoreWebView2 coreWebView)
        {
            return _sessionManager.Sessions
                .FirstOrDefault(session => ReferenceEquals(session.Browser.CoreWebView2, coreWebView))
                ?.Browser;
        }

        return null;
    }

    /// <summary>
    /// Compared by reference: a slot counts as active only if it is the same instance as
    /// ActiveSlot.
    /// </summary>
    private bool IsActiveSlot(BrowserSlotViewModel slot) => ReferenceEquals(slot, _viewModel?.ActiveSlot);

    private void TrackLastUrl(WebView2 browser, string? url)
    {
        // Blank URLs and browsers with no known account are ignored.
        if (string.IsNullOrWhiteSpace(url)
            || !_sessionManager.TryGetAccountId(browser, out var accountId))
        {
            return;
        }

        _viewModel?.UpdateAccountLastUrl(accountId, url);
    }

    private void UpdateCurrentUrl()
    {
        if (_viewModel is null)
        {
            return;
        }

        // Falls back to the current profile's StartUrl when there is no active session or it has
        // no source yet.
        _viewModel.CurrentUrl = _activeSession?.Browser.Source?.AbsoluteUri
                                ?? _viewModel.CurrentProfile.StartUrl;
    }

    private void UpdateNavigationState()
    {
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.CanGoBack = _activeSession?.Browser.CoreWebView2?.CanGoBack == true;
        _viewModel.CanGoForward = _activeSession?.Browser.CoreWebView2?.CanGoForward == true;
    }

    private void UpdateZoomDisplay()
    {
        if (_viewModel is null || _activeSession is null)
        {
            return;
        }

        // Rounds rather than truncates: 0.29 * 100 is 28.999999999999996 in double, which becomes
        // 29 here instead of 28.
        _viewModel.ZoomPercent = (int)Math.Round(_activeSession.Browser.ZoomFactor * 100);
    }

    /// <summary>
    /// Collapses all four hosts, then places the hosts for the chosen layout in rows 0–1 and
    /// columns 0–1. Single: slot 1 spans everything. Two: slots 1 and 2 side by side at full
    /// height. Three: slot 1 fills the left column, and slots 2 and 3 stack on the right. Four: one
    /// cell each. A null view model means Single, and any other value leaves every host collapsed.
    /// </summary>
    private void ArrangeSlotHosts()
    {
        var layout = _viewModel?.SelectedLayout ?? WorkspaceLayoutMode.Single;
        CollapseSlotHost(Slot1Host);
        CollapseSlotHost(Slot2Host);
        CollapseSlotHost(Slot3Host);
        CollapseSlotHost(Slot4Host);

        switch (layout)
        {
            case WorkspaceLayoutMode.Single:
                ShowSlotHost(Slot1Host, row: 0, column: 0, rowSpan: 2, columnSpan: 2);
                break;
            case WorkspaceLayoutMode.Two:
                ShowSlotHost(Slot1Host, row: 0, column: 0, rowSpan: 2, columnSpan: 1);
                ShowSlotHost(Slot2Host, row: 0, column: 1, rowSpan: 2, columnSpan: 1);
                break;
            case WorkspaceLayoutMode.Three:
                ShowSlotHost(Slot1Host, row: 0, column: 0, rowSpan: 2, columnSpan: 1);
                ShowSlotHost(Slot2Host, row: 0, column: 1, rowSpan: 1, columnSpan: 1);
                ShowSlotHost(Slot3Host, row: 1, column: 1, rowSpan: 1, columnSpan: 1);
                break;
            case WorkspaceLayoutMode.Four:
                ShowSlotHost(Slot1Host, row: 0, column: 0, rowSpan: 1, columnSpan: 1);
                ShowSlotHost(Slot2Host, row: 0, column: 1, rowSpan: 1, columnSpan: 1);
                ShowSlotHost(Slot3Host, row: 1, column: 0, rowSpan: 1, columnSpan: 1);
                ShowSlotHost(Slot4Host, row: 1, column: 1, rowSpan: 1, columnSpan: 1);
                break;
        }
    }

    /// <summary>
    /// Sets the position and spans before making the host visible.
    /// </summary>
    private static void ShowSlotHost(ContentControl host, int row, int column, int rowSpan, int columnSpan)
    {
        Grid.SetRow(host, row);
        Grid.SetColumn(host, column);
        Grid.SetRowSpan(host, rowSpan);
        Grid.SetColumnSpan(host, columnSpan);
        host.Visibility = Visibility.Visible;
    }

    private static void CollapseSlotHost(ContentControl host)
    {
        host.Visibility = Visibility.Collapsed;
        // Spans go back to 1 whenever a host is hidden.
        Grid.SetRowSpan(host, 1);
        Grid.SetColumnSpan(host, 1);
    }
}
