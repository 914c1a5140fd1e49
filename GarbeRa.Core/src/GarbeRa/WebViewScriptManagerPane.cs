/*
 * Hosts a WebView2 browser inside a WPF control, loads a local or configured web app into it, and
 * routes JSON messages between that page and a bridge object. Loaded and visibility events both
 * funnel into EnsureWebViewReadyAsync, which shares one initialization task that creates the
 * environment, attaches events, injects a diagnostics script, exposes the bridge, maps the virtual
 * host and navigates. Navigation events reset per-page flags; the page's "ready" message or a
 * five-second fallback timer then hides the loading overlay and pushes initial data exactly once
 * per navigation. Incoming messages are filtered by origin, logged with secrets redacted, and
 * dispatched by type to the bridge. A lock-guarded static field holds the current instance, and
 * Dispose or ShutdownSingleton tears it down on the dispatcher thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace GarbeRa
{
    public partial class WebViewScriptManagerPane : UserControl, IDisposable
    {
        /// <summary>
        /// Current instance; written by the constructor and by GetOrCreateSingleton, cleared by
        /// Dispose only when it still points at the disposing instance.
        /// </summary>
        public static WebViewScriptManagerPane _instance;
        /// <summary>
        /// Guards every read and write of _instance so construction, lookup and shutdown from
        /// different threads see a consistent value.
        /// </summary>
        private static readonly object InstanceLock = new object();
        private static int NextInstanceId = 0;
        /// <summary>
        /// Per-instance number from an interlocked counter, starting at 1, used only to tell
        /// instances apart in log lines.
        /// </summary>
        private readonly int _instanceId;

        private readonly WebViewBridge _bridge;
        /// <summary>
        /// Shared initialization task so concurrent Loaded and IsVisibleChanged calls await one
        /// run; reset to null after a failure so the next call starts a fresh attempt.
        /// </summary>
        private Task _initializationTask;
        /// <summary>
        /// Set only after InitializeWebViewAsync has dispatched the first navigation; an early
        /// return leaves it false.
        /// </summary>
        private bool _isInitialized = false;
        private bool _isDisposed = false;
        /// <summary>
        /// Guards AttachWebViewEventsOnce so CoreWebView2 handlers are added a single time per
        /// instance.
        /// </summary>
        private bool _eventsAttached = false;

        /// <summary>
        /// These four flags describe the current page; NavigationStarting clears them all, and
        /// later steps set them as the page completes, reports ready and receives its data.
        /// </summary>
        private bool _navigationCompleted = false;
        private bool _lastNavigationSucceeded = false;
        private bool _webAppReady = false;
        private bool _initialDataSent = false;
        private bool _requiresWebViewRecreation = false;
        /// <summary>
        /// Compared by IsCurrentWebView to detect that an initialization run no longer belongs to
        /// the live control.
        /// </summary>
        private int _webViewGeneration = 0;
        /// <summary>
        /// Incremented on each NavigationStarting; a fallback timer remembers the value it started
        /// with and does nothing if a newer navigation has begun.
        /// </summary>
        private int _navigationGeneration = 0;

        /// <summary>
        /// URL given to the first Navigate; used to re-navigate after failures and as the origin
        /// that IsWebAppPage accepts.
        /// </summary>
        private string _lastNavigatedUrl = null;

        /// <summary>
        /// Singleton access.
        /// </summary>
        public static WebViewScriptManagerPane GetOrCreateSingleton()
        {
            // Check and creation happen under one lock, so two callers racing here get the same
            // instance.
            lock (InstanceLock)
            {
                // A disposed instance is replaced rather than returned, because its WebView2 has
                // already been disposed.
                if (_instance == null || _instance._isDisposed)
                {
                    // The constructor itself also stores this object in _instance, so this
                    // assignment writes the same reference.
                    _instance = new WebViewScriptManagerPane();
                    DebugLogger.Info(
                        $"[WebViewPane] Singleton created | instanceId={_instance._instanceId}");
                }
                else
                {
                    DebugLogger.Info(
                        $"[WebViewPane] Singleton reused | instanceId={_instance._instanceId} initialized={_instance._isInitialized}");
                }

                return _instance;
            }
        }

        public WebViewScriptManagerPane()
        {
            InitializeComponent();

            // Interlocked increment keeps ids unique even if controls are built on different
            // threads.
            _instanceId = Interlocked.Increment(ref NextInstanceId);
            _bridge = new WebViewBridge();

            // Any construction, not only through GetOrCreateSingleton, makes this object the
            // current instance.
            lock (InstanceLock)
            {
                _instance = this;
            }

            // Initialization is started from Loaded and from becoming visible; the constructor
            // itself never touches the WebView2.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;
            DebugLogger.Warn(
                "[WebViewPane] STANDALONE WEBVIEW WINDOW MODE | WebView2 hosted outside DockablePane and preserved across visibility changes | " +
                $"instanceId={_instanceId}");

            DebugLogger.Info(
                $"[WebViewPane] Constructor | instanceId={_instanceId}");
        }

        /// <summary>
        /// Only logs; the WebView2 is kept so the page and its state survive the control leaving
        /// the visual tree.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            DebugLogger.Info(
                $"[WebViewPane] OnUnloaded | instanceId={_instanceId} initialized={_isInitialized} disposed={_isDisposed}");

            DebugLogger.Warn(
                "[WebViewPane] STANDALONE WEBVIEW WINDOW MODE | preserving WebView2 on unload | " +
                $"instanceId={_instanceId}");
        }

        private async void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Re-posts itself to the dispatcher when raised off the UI thread, since the handler
            // reads and writes UI-bound state.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => OnIsVisibleChanged(sender, e)));
                return;
            }

            if (_isDisposed)
                return;

            var isVisible = (bool)e.NewValue;

            DebugLogger.Info(
                $"[WebViewPane] IsVisibleChanged | isVisible={isVisible} | instanceId={_instanceId} initialized={_isInitialized}");

            // Hiding keeps the browser and its page alive; nothing is torn down or paused.
            if (!isVisible)
            {
                DebugLogger.Warn(
                    "[WebViewPane] STANDALONE WEBVIEW WINDOW MODE | preserving WebView2 while window is hidden | " +
                    $"instanceId={_instanceId}");
                return;
            }

            // On the first show this runs initialization; on later shows the completed task is
            // reused and only the health check runs, which may reload a failed page.
            try
            {
                await EnsureWebViewReadyAsync("IsVisibleChanged");
            }
            catch (Exception ex)
            {
                // async void handler: exceptions must be caught here because nothing awaits this
                // method.
                HandleWebViewInitializationFailure("OnIsVisibleChanged", ex);
            }
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Same dispatcher re-posting as OnIsVisibleChanged, so both entry points start
            // initialization on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => OnLoaded(sender, e)));
                return;
            }

            if (_isDisposed)
            {
                DebugLogger.Warn(
                    $"[WebViewPane] OnLoaded ignored because instance is disposed | instanceId={_instanceId}");
                return;
            }

            try
            {
                DebugLogger.Info(
                    $"[WebViewPane] OnLoaded | instanceId={_instanceId} initialized={_isInitialized}");

                await EnsureWebViewReadyAsync("OnLoaded");
            }
            catch (Exception ex)
            {
                HandleWebViewInitializationFailure("OnLoaded", ex);
            }
        }

        /// <summary>
        /// Both Loaded and IsVisibleChanged call this; whichever arrives first creates the
        /// initialization task and the other awaits the same task, so initialization runs once.
        /// Exceptions from that task reach the caller, whose catch calls
        /// HandleWebViewInitializationFailure.
        /// </summary>
        private async Task EnsureWebViewReadyAsync(string reason)
        {
            await SwitchToUiThreadAsync();

            if (_isDisposed)
                return;

            // RecreateWebViewControl only logs an error and returns, so the existing control is
            // kept either way.
            if (_requiresWebViewRecreation || webView == null)
            {
                RecreateWebViewControl(reason);
            }

            if (_initializationTask == null)
            {
                _initializationTask = InitializeWebViewAsync();
            }

            // Held in a local so the check after the await can tell whether a failure handler
            // replaced or cleared the shared task meanwhile.
            var initializationTask = _initializationTask;

            await initializationTask;
            await SwitchToUiThreadAsync();

            // If _initializationTask changed during the await, a newer run owns the control and
            // the health check is left to that run's caller.
            if (!ReferenceEquals(initializationTask, _initializationTask))
            {
                DebugLogger.Info(
                    $"[WebViewPane] {reason} continuation superseded by a newer WebView2 initialization");
                return;
            }

            await EnsureWebViewHealthyAsync(reason);
        }

        private void PrepareWebViewForRecreation(string reason)
        {
            DebugLogger.Warn(
                "[WebViewPane] STANDALONE WEBVIEW WINDOW MODE | retirement blocked | " +
                $"reason={reason} instanceId={_instanceId}");

            return;
        }

        private void RecreateWebViewControl(string reason)
        {
            DebugLogger.Error(
                "[WebViewPane] STANDALONE WEBVIEW WINDOW MODE | recreation blocked | " +
                $"reason={reason} instanceId={_instanceId}");

            return;
        }

        /// <summary>
        /// Runs on the dispatcher; clearing _initializationTask lets the next Loaded or visibility
        /// change start a brand-new initialization instead of awaiting the faulted task again.
        /// </summary>
        private void HandleWebViewInitializationFailure(string source, Exception ex)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => HandleWebViewInitializationFailure(source, ex)));
                return;
            }

            _initializationTask = null;
            _isInitialized = false;
            _requiresWebViewRecreation = false;

            LogInitializationException(ex);
            // The overlay shows the exception type, message and HRESULT in hex, e.g. 0x80070005
            // for an access-denied error, padded to eight digits by X8.
            ShowError(
                "WebView2 initialization failed.\n\n" +
                $"{ex.GetType().Name}: {ex.Message}\n" +
                $"(HRESULT 0x{ex.HResult:X8})\n\n" +
                "Veure log per detalls.");

            DebugLogger.Error(
                $"[WebViewPane] {source} failed; standalone window keeps the failed control for diagnostics");
        }

        /// <summary>
        /// Steps run in a fixed order: environment, core creation, events and diagnostics script,
        /// bridge host object, settings, virtual host mapping, optional DevTools, URL resolution,
        /// then navigation. The script, host object and folder mapping must be in place before
        /// Navigate so the first document already sees them. An early return completes the task
        /// without error and leaves _isInitialized false.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            await SwitchToUiThreadAsync();

            if (_isInitialized)
            {
                DebugLogger.Info(
                    $"[WebViewPane] Initialize skipped; already initialized | instanceId={_instanceId}");
                return;
            }

            // The control and generation are captured before the first await so each later check
            // can tell whether this run is still working on the live control.
            var initializingWebView = webView;
            var webViewGeneration = _webViewGeneration;

            if (initializingWebView == null)
            {
                // Thrown to the caller's catch, which reports it through
                // HandleWebViewInitializationFailure.
                throw new InvalidOperationException(
                    "WebView2 control is missing before initialization.");
            }

            DebugLogger.Info(
                $"[WebViewPane] >>> InitializeWebViewAsync START | instanceId={_instanceId}");
            DebugLogger.Info("[WebViewPane] Initializing WebView2...");

            // STEP 1: Create WebView2 environment.
            var userDataFolder = GetProcessScopedUserDataFolder();
            // CreateDirectory does nothing when the folder already exists, so repeated runs in the
            // same process reuse the same profile.
            Directory.CreateDirectory(userDataFolder);

            DebugLogger.Info(
                $"[WebViewPane] userDataFolder = '{userDataFolder}' | Exists={Directory.Exists(userDataFolder)}");

            DebugLogger.Info("[WebViewPane] STEP 1: CreateAsync(env)...");

            // A null browserExecutableFolder uses the installed WebView2 runtime; the per-process
            // user data folder keeps this process from sharing a profile directory with another
            // process.
            var env = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder,
                options: null);

            await SwitchToUiThreadAsync();

            // After each await the run confirms the instance is not disposed and the control is
            // unchanged; otherwise it stops quietly.
            if (!IsCurrentWebView(initializingWebView, webViewGeneration))
            {
                DebugLogger.Info("[WebViewPane] Initialization superseded after environment creation");
                return;
            }

            DebugLogger.Info("[WebViewPane] STEP 1 OK");

            // STEP 2: Initialize WebView2.
            DebugLogger.Info("[WebViewPane] STEP 2: EnsureCoreWebView2Async...");

            await initializingWebView.EnsureCoreWebView2Async(env);
            await SwitchToUiThreadAsync();

            if (!IsCurrentWebView(initializingWebView, webViewGeneration))
            {
                DebugLogger.Info("[WebViewPane] Initialization superseded after CoreWebView2 creation");
                return;
            }

            DebugLogger.Info("[WebViewPane] STEP 2 OK | WebView2 initialized");

            // STEP 2.5: Register event handlers and diagnostics script.
            AttachWebViewEventsOnce();
            // Awaited before navigating so the error and DOM-ready hooks are registered for the
            // very first document.
            await AddWebDiagnosticsScriptAsync();
            await SwitchToUiThreadAsync();

            if (!IsCurrentWebView(initializingWebView, webViewGeneration))
            {
                DebugLogger.Info("[WebViewPane] Initialization superseded after diagnostics setup");
                return;
            }

            // STEP 3: Register the bridge host object.
            DebugLogger.Info("[WebViewPane] STEP 3: AddHostObjectToScript('garbera')...");

            // Exposes the bridge to page script as chrome.webview.hostObjects.garbera;
            // NavigationStarting later adds or removes it per page.
            webView.CoreWebView2.AddHostObjectToScript("garbera", _bridge);

            DebugLogger.Info("[WebViewPane] STEP 3 OK");

            // STEP 3b: Per-control settings.
            var enableDevTools = IsWebViewDevToolsEnabled();

            // DevTools and the default context menu share one switch, so both are available only
            // when the environment variable opts in.
            webView.CoreWebView2.Settings.AreDevToolsEnabled = enableDevTools;
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = enableDevTools;
            // Must be true for the page's postMessage calls to raise WebMessageReceived and for
            // PostWebMessageAsJson to reach the page.
            webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

            DebugLogger.Info($"[WebViewPane] STEP 3b OK | Settings applied | DevToolsEnabled={enableDevTools}");

            // STEP 4: Map virtual host (for garbera.local/index.html).
            var webappFolder = Path.Combine(PluginPaths.RuntimeRoot, "webapp");
            var webappFolderExists = Directory.Exists(webappFolder);

            DebugLogger.Info(
                $"[WebViewPane] STEP 4: webappFolder = '{webappFolder}' | Exists={webappFolderExists}");

            // The mapping is only made when the folder exists; without it GetWebAppPath falls back
            // to a .env URL, which needs no mapping.
            if (webappFolderExists)
            {
                DebugLogger.Info(
                    "[WebViewPane] STEP 4a: SetVirtualHostNameToFolderMapping('garbera.local', ...)...");

                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "garbera.local",
                    webappFolder,
                    CoreWebView2HostResourceAccessKind.Allow);

                DebugLogger.Info(
                    "[WebViewPane] STEP 4a OK | virtual host 'garbera.local' mapped");
            }
            else
            {
                DebugLogger.Info(
                    "[WebViewPane] STEP 4a: skipped (webapp/ does not exist; .env/dev mode)");
            }

            // STEP 7: DevTools (opt-in only).
            if (enableDevTools)
            {
                DebugLogger.Info("[WebViewPane] STEP 7: OpenDevToolsWindow (opt-in)...");

                // A DevTools failure is logged as a warning and does not stop initialization.
                try
                {
                    webView.CoreWebView2.OpenDevToolsWindow();

                    DebugLogger.Info("[WebViewPane] STEP 7 OK");
                }
                catch (Exception devEx)
                {
                    DebugLogger.Warn(
                        "[WebViewPane] STEP 7 FAILED (no fatal): " +
                        $"{devEx.GetType().FullName}: {devEx.Message}");
                }
            }
            else
            {
                DebugLogger.Info("[WebViewPane] STEP 7: skipped (DevTools disabled)");
            }

            // STEP 8: Resolve webapp path.
            DebugLogger.Info("[WebViewPane] STEP 8: GetWebAppPath()...");

            var webAppPath = GetWebAppPath();

            DebugLogger.Info(
                $"[WebViewPane] STEP 8 OK | webAppPath = '{webAppPath ?? "<null>"}'");

            // Neither an installed index.html nor a WEBVIEW_URL entry was found; the error overlay
            // stays and no navigation happens.
            if (webAppPath == null)
            {
                DebugLogger.Error("[WebViewPane] Web app not found");
                ShowError("Web interface not found.\nExpected at: C:\\GarbeRa\\webapp\\index.html");
                return;
            }

            // STEP 9: Navigate to webapp.
            _navigationCompleted = false;
            _lastNavigationSucceeded = false;
            _webAppReady = false;
            _initialDataSent = false;

            // Stored before navigating because IsWebAppPage, called in NavigationStarting for this
            // very navigation, compares against this URL.
            _lastNavigatedUrl = webAppPath;
            // The overlay stays up until the page sends "ready" or the fallback timer fires.
            loadingOverlay.Visibility = Visibility.Visible;

            DebugLogger.Info("[WebViewPane] STEP 9: Navigate('" + webAppPath + "')...");

            webView.CoreWebView2.Navigate(webAppPath);

            DebugLogger.Info("[WebViewPane] STEP 9 OK (Navigate dispatched)");

            // Set after Navigate is dispatched, not after the page loads; load success is tracked
            // separately by the navigation flags.
            _isInitialized = true;

            DebugLogger.Info(
                $"[WebViewPane] <<< InitializeWebViewAsync END | instanceId={_instanceId}");

            // Auto-trigger login if not authenticated but login.dat exists
            if (!SharedState.IsAuthenticated)
            {
                // Saved-credential file path under the roaming application data folder, e.g.
                // ...\AppData\Roaming\GarbeRa\login.dat.
                var loginDat = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "GarbeRa",
                    "login.dat");

                var hasLoginDat = File.Exists(loginDat);
                DebugLogger.Info($"[WebViewPane] Not authenticated. login.dat exists? {hasLoginDat}");

                if (hasLoginDat)
                {
                    DebugLogger.Info("[WebViewPane] Triggering proactive HandleCheckSavedCredentials");
                    // Called right after Navigate is dispatched, so it runs while the page is
                    // still loading.
                    _bridge.HandleCheckSavedCredentials();
                }
            }
            else
            {
                DebugLogger.Info("[WebViewPane] Already authenticated, skipping proactive auto-login");
            }
        }

        /// <summary>
        /// False when the instance is disposed, the generation moved on, or the webView field now
        /// points at a different control object.
        /// </summary>
        private bool IsCurrentWebView(
            WebView2 candidate,
            int generation)
        {
            return !_isDisposed &&
                   generation == _webViewGeneration &&
                   ReferenceEquals(candidate, webView);
        }

        /// <summary>
        /// Folder name joins the process name and id, e.g. a process named Host with id 4120 gets
        /// RuntimeRoot\WebView2Data\Host-4120.
        /// </summary>
        private static string GetProcessScopedUserDataFolder()
        {
            var processId = Process.GetCurrentProcess().Id;
            var processName = Process.GetCurrentProcess().ProcessName;

            return Path.Combine(
                PluginPaths.RuntimeRoot,
                "WebView2Data",
                $"{processName}-{processId}");
        }

        /// <summary>
        /// Case-insensitive match on "1", "true" or "yes", so "TRUE" or "Yes" enable DevTools; an
        /// unset variable gives null, which matches none and yields false.
        /// </summary>
        private static bool IsWebViewDevToolsEnabled()
        {
            var value = Environment.GetEnvironmentVariable(
                "GARBERA_ENABLE_WEBVIEW_DEVTOOLS");

            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private void AttachWebViewEventsOnce()
        {
            // Skips when already attached or when the core does not exist yet, since the handlers
            // hang off CoreWebView2.
            if (_eventsAttached || webView?.CoreWebView2 == null)
                return;

            DebugLogger.Info("[WebViewPane] STEP 5: hook WebView events...");

            webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

            // Each new navigation invalidates the previous page's state: flags reset, and bumping
            // _navigationGeneration cancels any pending fallback timer for the old page.
            webView.CoreWebView2.NavigationStarting += (s, args) =>
            {
                _navigationCompleted = false;
                _lastNavigationSucceeded = false;
                _webAppReady = false;
                _initialDataSent = false;
                _navigationGeneration++;

                DebugLogger.Info(
                    $"[WebViewPane] NavigationStarting | Uri={args.Uri}");

                // The bridge is reachable only from the web app's own page.
                if (IsWebAppPage(args.Uri))
                    webView.CoreWebView2.AddHostObjectToScript("garbera", _bridge);
                else
                    webView.CoreWebView2.RemoveHostObjectFromScript("garbera");
            };

            // Success requires IsSuccess and an HTTP status from 200 to 399; e.g. a 404 or a
            // status of 0 counts as failed, keeps the overlay visible and starts no fallback
            // timer.
            webView.CoreWebView2.NavigationCompleted += (s, args) =>
            {
                // Captured before Dispatcher.Invoke so the timer is tied to the navigation that
                // just finished, not one that may start meanwhile.
                var navigationGeneration = _navigationGeneration;

                Dispatcher.Invoke(() =>
                {
                    _navigationCompleted = true;

                    _lastNavigationSucceeded =
                        args.IsSuccess &&
                        args.HttpStatusCode >= 200 &&
                        args.HttpStatusCode < 400;

                    if (!_lastNavigationSucceeded)
                    {
                        loadingOverlay.Visibility = Visibility.Visible;
                    }

                    DebugLogger.Info(
                        $"[WebViewPane] NavigationCompleted | " +
                        $"Success={args.IsSuccess} | " +
                        $"WebErrorStatus={args.WebErrorStatus} | " +
                        $"HttpStatusCode={args.HttpStatusCode} | " +
                        $"lastOk={_lastNavigationSucceeded}");
                });

                // Read after the Invoke has returned, so it sees the value just computed inside
                // it.
                if (_lastNavigationSucceeded)
                {
                    StartReadyFallbackTimer(navigationGeneration);
                }
            };

            webView.CoreWebView2.ProcessFailed += (s, args) =>
            {
                DebugLogger.Error(
                    "[WebViewPane] ProcessFailed | " +
                    $"Kind={args.ProcessFailedKind} | " +
                    $"Reason={args.Reason} | " +
                    $"ExitCode={args.ExitCode}");

                // Recovery is queued rather than run inline, so it executes after this event
                // handler returns.
                Dispatcher.BeginInvoke((Action)(() =>
                    RecoverWebViewAfterProcessFailure(args.ProcessFailedKind.ToString())));
            };

            _eventsAttached = true;

            DebugLogger.Info(
                $"[WebViewPane] STEP 5 OK | events attached | instanceId={_instanceId}");
        }

        /// <summary>
        /// Script runs on every new document before page scripts, forwarding uncaught errors and
        /// unhandled promise rejections as "jsError" messages and DOM readiness as "domReady",
        /// which OnWebMessageReceived only logs. hasRoot reports whether an element with id "root"
        /// exists at DOMContentLoaded.
        /// </summary>
        private async Task AddWebDiagnosticsScriptAsync()
        {
            const string script = @"
(function () {
    function post(type, payload) {
        try {
            if (window.chrome && window.chrome.webview) {
                window.chrome.webview.postMessage({ type: type, payload: payload || null });
            }
        } catch (_) {}
    }

    window.addEventListener('error', function (event) {
        post('jsError', {
            message: event.message || '<no message>',
            source: event.filename || '',
            line: event.lineno || 0,
            column: event.colno || 0
        });
    });

    window.addEventListener('unhandledrejection', function (event) {
        post('jsError', {
            message: String(event.reason || '<unhandled rejection>')
        });
    });

    window.addEventListener('DOMContentLoaded', function () {
        post('domReady', {
            href: String(window.location.href || ''),
            readyState: String(document.readyState || ''),
            hasRoot: !!document.getElementById('root')
        });
    });
})();
";

            // Injection failure is logged as a warning; the page still loads, just without these
            // diagnostics.
            try
            {
                await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
                DebugLogger.Info("[WebViewPane] Web diagnostics script injected");
            }
            catch (Exception ex)
            {
                DebugLogger.Warn(
                    "[WebViewPane] Web diagnostics script injection failed: " +
                    ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// async void, started from NavigationCompleted: waits five seconds and, if the page never
        /// sent "ready", hides the overlay and pushes initial data anyway. E.g. a timer started at
        /// generation 3 does nothing once a new navigation makes it 4.
        /// </summary>
        private async void StartReadyFallbackTimer(int navigationGeneration)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));

            // Cheap check before touching the dispatcher; the same conditions are checked again
            // inside Invoke because "ready" or a new navigation can arrive between the two.
            if (
                _isDisposed ||
                _webAppReady ||
                navigationGeneration != _navigationGeneration)
            {
                return;
            }

            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (
                        _isDisposed ||
                        _webAppReady ||
                        navigationGeneration != _navigationGeneration)
                    {
                        return;
                    }

                    DebugLogger.Warn(
                        "[WebViewPane] Ready timeout after navigation; hiding overlay with fallback");

                    loadingOverlay.Visibility = Visibility.Collapsed;
                    // Shares the once-per-navigation guard with the "ready" path, so whichever
                    // arrives first sends the data and the other is skipped.
                    SendInitialDataOnce();
                });
            }
            catch (Exception ex)
            {
                DebugLogger.Warn(
                    "[WebViewPane] Ready fallback failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after every successful EnsureWebViewReadyAsync; the only repair it makes is
        /// reloading the last URL when the last navigation finished unsuccessfully.
        /// </summary>
        private async Task EnsureWebViewHealthyAsync(string reason)
        {
            await SwitchToUiThreadAsync();

            if (_isDisposed)
                return;

            // Without a core there is nothing to navigate, so it only shows the overlay and logs.
            if (webView?.CoreWebView2 == null)
            {
                DebugLogger.Warn(
                    $"[WebViewPane] Health check failed: CoreWebView2 is null | reason={reason} instanceId={_instanceId}");

                DebugLogger.Error(
                    "[WebViewPane] STANDALONE WEBVIEW WINDOW MODE | CoreWebView2 was lost; automatic reinitialization blocked | " +
                    $"instanceId={_instanceId}");

                loadingOverlay.Visibility = Visibility.Visible;

                return;
            }

            // All three must hold: a navigation has finished, it failed, and there is a URL to
            // retry; a navigation still in progress is left alone.
            if (
                _navigationCompleted &&
                !_lastNavigationSucceeded &&
                !string.IsNullOrEmpty(_lastNavigatedUrl))
            {
                DebugLogger.Warn(
                    "[WebViewPane] Health check reload after failed navigation | reason=" + reason + " url=" + _lastNavigatedUrl);

                loadingOverlay.Visibility = Visibility.Visible;
                webView.CoreWebView2.Navigate(_lastNavigatedUrl);
            }
        }

        /// <summary>
        /// Called after the browser process failed; shows the overlay and re-navigates to the
        /// stored URL when the core object still exists.
        /// </summary>
        private void RecoverWebViewAfterProcessFailure(string reason)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => RecoverWebViewAfterProcessFailure(reason)));
                return;
            }

            if (_isDisposed)
                return;

            try
            {
                DebugLogger.Warn(
                    $"[WebViewPane] RecoverWebViewAfterProcessFailure | reason={reason} instanceId={_instanceId}");

                loadingOverlay.Visibility = Visibility.Visible;

                if (webView?.CoreWebView2 != null && !string.IsNullOrEmpty(_lastNavigatedUrl))
                {
                    webView.CoreWebView2.Navigate(_lastNavigatedUrl);
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Error(
                    "[WebViewPane] Recover failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Logs the exception and up to five levels of inner exceptions (depth 0 to 4); a deeper
        /// chain is cut off.
        /// </summary>
        private static void LogInitializationException(Exception ex)
        {
            try
            {
                DebugLogger.Error("[WebViewPane] ========== INIT EXCEPTION ==========");
                DebugLogger.Error($"[WebViewPane] Type: {ex.GetType().FullName}");
                DebugLogger.Error($"[WebViewPane] Message: {ex.Message}");
                DebugLogger.Error($"[WebViewPane] HResult: 0x{ex.HResult:X8}");
                DebugLogger.Error($"[WebViewPane] StackTrace: {ex.StackTrace}");

                var inner = ex.InnerException;
                var depth = 0;

                while (inner != null && depth < 5)
                {
                    DebugLogger.Error($"[WebViewPane] Inner[{depth}] Type: {inner.GetType().FullName}");
                    DebugLogger.Error($"[WebViewPane] Inner[{depth}] Message: {inner.Message}");
                    DebugLogger.Error($"[WebViewPane] Inner[{depth}] HResult: 0x{inner.HResult:X8}");
                    DebugLogger.Error($"[WebViewPane] Inner[{depth}] StackTrace: {inner.StackTrace}");

                    inner = inner.InnerException;
                    depth++;
                }

                DebugLogger.Error("[WebViewPane] ========== END INIT EXCEPTION ==========");
            }
            catch (Exception loggerEx)
            {
                // If the logger itself throws, one summary entry is appended to a file on the
                // desktop; failure of that write is swallowed too.
                try
                {
                    var fallbackPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        "GarbeRa_WebView_EMERGENCY.log");

                    File.AppendAllText(
                        fallbackPath,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] LOGGER FAILED: {loggerEx.Message}\n" +
                        $"  Original ex: {ex.GetType().FullName}: {ex.Message}\n" +
                        $"  HResult: 0x{ex.HResult:X8}\n" +
                        $"  Stack: {ex.StackTrace}\n\n");
                }
                catch
                {
                    // Give up silently
                }
            }
        }

        /// <summary>
        /// Returns the HTTPS virtual-host URL pointing to the
        /// installed webapp (or a .env-based fallback URL during
        /// local development).
        /// </summary>
        private string GetWebAppPath()
        {
            // 1) Installed webapp (production)
            var installedWebAppPath = Path.Combine(PluginPaths.RuntimeRoot, "webapp");
            // Presence of index.html, not just the folder, decides the installed path; the virtual
            // host URL only works because initialization mapped the same folder.
            var installedIndex = Path.Combine(installedWebAppPath, "index.html");

            if (File.Exists(installedIndex))
            {
                DebugLogger.Info($"[WebViewPane] Using installed webapp: {installedIndex}");

                // Via virtual host
                return "https://garbera.local/index.html";
            }

            // 2) Fallback: read WEBVIEW_URL from .env (local dev)
            var envUrl = ReadEnvWebViewUrl();

            if (!string.IsNullOrEmpty(envUrl))
            {
                DebugLogger.Info($"[WebViewPane] Using WEBVIEW_URL from .env: {envUrl}");
                return envUrl;
            }

            return null;
        }

        private string ReadEnvWebViewUrl()
        {
            try
            {
                var envPath = PluginPaths.EnvFilePath;

                if (!File.Exists(envPath)) return null;

                foreach (var line in File.ReadAllLines(envPath))
                {
                    var trimmed = line.Trim();

                    if (trimmed.StartsWith("#") || !trimmed.Contains("="))
                    {
                        continue;
                    }

                    var idx = trimmed.IndexOf('=');
                    var key = trimmed.Substring(0, idx).Trim();
                    var val = trimmed.Substring(idx + 1).Trim();

                    if (key == "WEBVIEW_URL" && !string.IsNullOrEmpty(val))
                        return val;
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[WebViewPane] Error reading .env: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Each call replaces the overlay's content with a fresh panel, so only the latest message
        /// is shown and the original loading content is gone.
        /// </summary>
        private void ShowError(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)(() => ShowError(message)));
                return;
            }

            // Leave the error visible on top of the WebView2 host.
            loadingOverlay.Visibility = Visibility.Visible;
            // Assigning Child discards whatever the overlay showed before.
            loadingOverlay.Child = new System.Windows.Controls.StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(32)
            };

            var sp = (System.Windows.Controls.StackPanel)loadingOverlay.Child;

            sp.Children.Add(new TextBlock
            {
                Text = "⚠️",
                FontSize = 32,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            });

            sp.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 12,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280")),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
        }

        /// <summary>
        /// Returns compact JSON with sensitive fields masked; input that is not valid JSON is
        /// returned as is, cut to 500 characters plus "...[truncated]" when longer. Null or
        /// whitespace input is returned unchanged.
        /// </summary>
        private static string RedactSensitiveWebMessage(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return raw;

            try
            {
                var token = Newtonsoft.Json.Linq.JToken.Parse(raw);
                RedactSensitiveFields(token);
                return token.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch
            {
                return raw.Length > 500
                    ? raw.Substring(0, 500) + "...[truncated]"
                    : raw;
            }
        }

        /// <summary>
        /// Walks objects and arrays recursively; a matching property's whole value is replaced by
        /// "[redacted]", e.g. {"payload":{"password":"x"}} becomes
        /// {"payload":{"password":"[redacted]"}}, and its children are not visited.
        /// </summary>
        private static void RedactSensitiveFields(Newtonsoft.Json.Linq.JToken token)
        {
            if (token is Newtonsoft.Json.Linq.JObject jObject)
            {
                // Iterates a snapshot of the properties while values are reassigned.
                foreach (var prop in jObject.Properties().ToList())
                {
                    if (IsSensitiveField(prop.Name))
                    {
                        prop.Value = "[redacted]";
                        continue;
                    }

                    RedactSensitiveFields(prop.Value);
                }

                return;
            }

            if (token is Newtonsoft.Json.Linq.JArray jArray)
            {
                foreach (var child in jArray)
                {
                    RedactSensitiveFields(child);
                }
            }
        }

        /// <summary>
        /// Exact match after lower-casing, so "IdToken" or "PASSWORD" match, while any other name,
        /// even one containing "token", is left as is.
        /// </summary>
        private static bool IsSensitiveField(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            var normalized = name.ToLowerInvariant();

            return normalized == "token" ||
                   normalized == "idtoken" ||
                   normalized == "authtoken" ||
                   normalized == "refreshtoken" ||
                   normalized == "code" ||
                   normalized == "password";
        }
        /// <summary>
        /// True when uri has the scheme, host and port of the web app this pane navigated to.
        /// </summary>
        private bool IsWebAppPage(string uri)
        {
            return _lastNavigatedUrl != null &&
                   Uri.TryCreate(uri, UriKind.Absolute, out var page) &&
                   Uri.TryCreate(_lastNavigatedUrl, UriKind.Absolute, out var app) &&
                   string.Equals(page.GetLeftPart(UriPartial.Authority), app.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every message passes an origin check, redacted logging and deserialization before a
        /// switch on its Type routes it; payloads are passed to bridge handlers as compact JSON
        /// strings, or null when absent.
        /// </summary>
        private void OnWebMessageReceived(
            object sender,
            CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Messages from any other page (after a navigation away) are not acted on.
                if (!IsWebAppPage(e.Source))
                {
                    DebugLogger.Warn("[WebViewPane] Ignoring message from another page: " + e.Source);
                    return;
                }

                DebugLogger.Info(
                    "[WebViewPane] Raw WebMessageAsJson: " + RedactSensitiveWebMessage(e.WebMessageAsJson));

                string messageAsString = null;

                // Throws when the posted message was not a plain string, so the exception is
                // swallowed and the log shows "<not string>".
                try
                {
                    messageAsString = e.TryGetWebMessageAsString();
                }
                catch
                {
                }

                DebugLogger.Info(
                    "[WebViewPane] TryGetWebMessageAsString: " +
                    (messageAsString == null ? "<not string>" : RedactSensitiveWebMessage(messageAsString)));

                var message = JsonConvert.DeserializeObject<WebViewMessage>(
                    e.WebMessageAsJson);

                // A message without a Type, or JSON that deserializes to null, is dropped without
                // an error.
                if (message == null || string.IsNullOrWhiteSpace(message.Type))
                {
                    DebugLogger.Info("[WebViewPane] Message deserialized to null or empty Type");
                    return;
                }

                DebugLogger.Info($"[WebViewPane] Message received: {message.Type}");

                switch (message.Type)
                {
                    case "executeScript":
                        _bridge.HandleExecuteScript(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "executeEditorCode":
                        _bridge.HandleExecuteEditorCode(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "editScript":
                        _bridge.HandleEditScript(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "switchWorkspace":
                        _bridge.HandleSwitchWorkspace(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "createWorkspace":
                        _bridge.HandleCreateWorkspace(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "workspaceRemoved":
                        _bridge.HandleWorkspaceRemoved(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "syncHotkeys":
                        _bridge.HandleSyncHotkeys(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "toggleHotkeys":
                        _bridge.HandleToggleHotkeys(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "setHotkeysSuppressed":
                        _bridge.HandleSetHotkeysSuppressed(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "refresh":
                        _bridge.HandleRefresh();
                        break;

                    case "newTool":
                        _bridge.HandleNewTool();
                        break;

                    case "logout":
                        _bridge.HandleLogout();
                        break;

                    case "inviteMember":
                        _bridge.HandleInviteMember(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "login":
                        _bridge.HandleLogin(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "loginSuccess":
                        _bridge.HandleLoginSuccess(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "checkSavedCredentials":
                        _bridge.HandleCheckSavedCredentials();
                        break;

                    case "tokenRefreshed":
                        _bridge.HandleTokenRefreshed(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "requestUpdate":
                        _bridge.HandleRequestUpdate();
                        break;

                    case "jsError":
                        DebugLogger.Error(
                            "[WebViewPane][JS] " +
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "domReady":
                        DebugLogger.Info(
                            "[WebViewPane] DOM ready | " +
                            message.Payload?.ToString(Formatting.None));
                        break;

                    // The page's readiness signal: the flag stops the fallback timer and the
                    // overlay is hidden before initial data is pushed.
                    case "ready":
                        Dispatcher.Invoke(() =>
                        {
                            _webAppReady = true;

                            loadingOverlay.Visibility = Visibility.Collapsed;
                        });

                        DebugLogger.Info(
                            $"[WebViewPane] Web app ready | instanceId={_instanceId}");

                        SendInitialDataOnce();
                        break;

                    case "scriptDuplicated":
                        _bridge.HandleScriptDuplicated();
                        break;

                    case "scriptSaved":
                        _bridge.HandleScriptSaved(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "saveScriptLog":
                        _bridge.HandleSaveScriptLog(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    case "editorResponse":
                        _bridge.HandleEditorResponse(
                            message.Payload?.ToString(Formatting.None));
                        break;

                    default:
                        DebugLogger.Info(
                            $"[WebViewPane] Unknown message type: {message.Type}");
                        break;
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[WebViewPane] Error handling message: {ex}");
            }
        }

        /// <summary>
        /// Wraps data as {"type": ..., "data": ...}; e.g. PostMessage("hotkeysState", new { enabled
        /// = true }) sends {"type":"hotkeysState","data":{"enabled":true}}. Sending runs
        /// synchronously on the dispatcher, is dropped with a warning when no core exists, and
        /// every failure is logged rather than thrown.
        /// </summary>
        public void PostMessage(string type, object data)
        {
            string message;
            try
            {
                message = JsonConvert.SerializeObject(new
                {
                    type,
                    data
                });
            }
            catch (Exception ex)
            {
                DebugLogger.Error(
                    "[WebViewPane] PostMessage serialize error for type='" + type + "': " + ex.Message);
                return;
            }

            try
            {
                // Invoke blocks the caller until the send finishes on the UI thread; called on the
                // UI thread it runs inline.
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        var core = webView?.CoreWebView2;

                        if (core == null)
                        {
                            DebugLogger.Warn(
                                "[WebViewPane] PostMessage('" + type + "') dropped: CoreWebView2 is null");
                            return;
                        }

                        core.PostWebMessageAsJson(message);

                        DebugLogger.Info(
                            "[WebViewPane] PostMessage('" + type + "') sent");
                    }
                    catch (Exception innerEx)
                    {
                        DebugLogger.Error(
                            "[WebViewPane] PostMessage('" + type + "') dispatch body error: " +
                            innerEx.GetType().Name + ": " + innerEx.Message);
                    }
                });
            }
            catch (Exception outerEx)
            {
                DebugLogger.Error(
                    "[WebViewPane] PostMessage('" + type + "') Dispatcher.Invoke failed: " +
                    outerEx.GetType().Name + ": " + outerEx.Message);
            }
        }

        /// <summary>
        /// Order of the push is user info, scripts and workspaces through the bridge, then hotkey
        /// state; null email or uid are sent as empty strings.
        /// </summary>
        private void SendInitialData()
        {
            DebugLogger.Info("[WebViewPane] Sending initial data to web app");

            // userInfo: { email, uid, isAuthenticated }
            PostMessage("userInfo", new
            {
                email = SharedState.CurrentUserEmail ?? "",
                uid = SharedState.CurrentUserUid ?? "",
                isAuthenticated = SharedState.IsAuthenticated
            });

            // User scripts + workspace list.
            _bridge.SendScriptsToWeb(null);
            _bridge.SendWorkspacesToWeb();

            // Hotkey state.
            PostMessage("hotkeysState", new
            {
                enabled = KeyboardListener.IsRunning
            });
        }

        /// <summary>
        /// The flag is cleared on every NavigationStarting, so each page load gets the data once,
        /// whether triggered by "ready" or by the timer.
        /// </summary>
        private void SendInitialDataOnce()
        {
            if (_initialDataSent)
            {
                DebugLogger.Info("[WebViewPane] Initial data already sent, skipping");
                return;
            }

            _initialDataSent = true;
            SendInitialData();
        }

        /// <summary>
        /// Sends the script list to the web app when an instance exists.
        /// </summary>
        public static void RefreshIfOpen()
        {
            // Does nothing when no instance exists; otherwise asks the bridge to send the script
            // list.
            _instance?._bridge?.SendScriptsToWeb(null);
        }

        /// <summary>
        /// Runs on the dispatcher, blocking when called from another thread; a second call returns
        /// at once. Only the message handler is detached by name before the control is disposed;
        /// errors are logged and the instance slot is still cleared.
        /// </summary>
        public void Dispose()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => Dispose());
                return;
            }

            if (_isDisposed)
                return;

            // Set first so pending timers, visibility handlers and recovery callbacks that check
            // it stop early.
            _isDisposed = true;

            DebugLogger.Info($"[WebViewPane] Dispose | instanceId={_instanceId}");

            try
            {
                Loaded -= OnLoaded;
                Unloaded -= OnUnloaded;
                IsVisibleChanged -= OnIsVisibleChanged;

                if (webView?.CoreWebView2 != null)
                {
                    webView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                }

                webView?.Dispose();
            }
            catch (Exception ex)
            {
                DebugLogger.Warn(
                    "[WebViewPane] Dispose warning: " +
                    $"{ex.GetType().Name}: {ex.Message}");
            }

            lock (InstanceLock)
            {
                // Clears the static slot only if no newer instance has replaced this one.
                if (ReferenceEquals(_instance, this))
                {
                    _instance = null;
                }
            }
        }

        /// <summary>
        /// Returns a completed task when already on the dispatcher thread; otherwise a task that
        /// completes once the dispatcher has run an empty queued item.
        /// </summary>
        private Task SwitchToUiThreadAsync()
        {
            if (Dispatcher.CheckAccess())
                return Task.CompletedTask;

            return Dispatcher.InvokeAsync(() => { }).Task;
        }

        /// <summary>
        /// Reads the instance under the lock but disposes outside it, so Dispose can take the same
        /// lock without blocking on a caller that holds it.
        /// </summary>
        public static void ShutdownSingleton()
        {
            WebViewScriptManagerPane instance;

            lock (InstanceLock)
            {
                instance = _instance;
            }

            if (instance == null)
                return;

            if (instance.Dispatcher.CheckAccess())
            {
                instance.Dispose();
            }
            else
            {
                instance.Dispatcher.Invoke(() => instance.Dispose());
            }
        }

    }

}
