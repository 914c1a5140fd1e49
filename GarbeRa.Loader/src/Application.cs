/*
 * Bootstraps a Revit add-in whose ribbon button and exception logging live in this assembly, while
 * the plugin's features live in a separately loaded core assembly reached only by reflection.
 * OnStartup registers global exception logging, stores the UI application in SharedState, builds
 * the ribbon and waits for ApplicationInitialized. That event loads the core through LoadCore,
 * which calls CoreInitializer.Initialize, and then starts a one-time background session restore.
 * Later calls into the core, such as toggling the window, applying a restored session or shutting
 * down, go through InvokeCoreMethod by type and method name. On shutdown with no core assembly, a
 * pending installer or core update may be launched.
 */
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using GarbeRa;

[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class Application : IExternalApplication
{
    /// <summary>
    /// Set only at the very end of a successful LoadCore. A failed load leaves it false, so a later
    /// click on the ribbon button tries the load again.
    /// </summary>
    private static bool _coreLoaded = false;
    /// <summary>
    /// Makes RegisterGlobalExceptionHandlers run its body once, so the handlers are never attached
    /// twice.
    /// </summary>
    private static bool _globalExceptionHandlersRegistered = false;
    /// <summary>
    /// Read and set only while holding _startupRestoreLock, so concurrent triggers start a single
    /// restore task.
    /// </summary>
    private static bool _startupRestoreStarted = false;
    private static readonly object _startupRestoreLock = new object();
    /// <summary>
    /// Assigned as soon as Assembly.LoadFrom succeeds, even when CoreInitializer or Initialize is
    /// then missing. InvokeCoreMethod and OnShutdown both branch on whether it is null, not on
    /// _coreLoaded.
    /// </summary>
    private static Assembly _coreAssembly;

    /// <summary>
    /// Kept so LoadCore can swap the button to its "on" icons. It is null if AddItem returned
    /// something other than a PushButton.
    /// </summary>
    public static PushButton ActivateButton { get; private set; }
    public static bool IsCoreLoaded => _coreLoaded;

    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            RegisterGlobalExceptionHandlers();

            // Must be stored before the core loads, because LoadCore hands SharedState.UiApp to
            // CoreInitializer.Initialize.
            SharedState.UiApp = application;
            SharedState.LoaderAssembly = Assembly.GetExecutingAssembly();

            DebugLogger.Warn("[Application.OnStartup] STANDALONE WEBVIEW WINDOW MODE | DockablePane registration skipped");

            // This also sets ActivateButton and SharedState.MainPanel, which later code reads.
            CreateInitialRibbon(application);

            // Subscribe to ApplicationInitialized so Core auto-loads on Revit startup
            application.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;
            DebugLogger.Info("[Application.OnStartup] Subscribed to ApplicationInitialized");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any exception raised during startup is shown to the user, and Failed is reported to
            // Revit.
            TaskDialog.Show("Error", ex.Message);
            return Result.Failed;
        }
    }

    private static void RegisterGlobalExceptionHandlers()
    {
        if (_globalExceptionHandlersRegistered) return;

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // The dispatcher handler is attached only if a WPF Application exists right now. The flag
        // below is set either way, so it is never attached later.
        if (System.Windows.Application.Current != null)
        {
            System.Windows.Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }
        else
        {
            DebugLogger.Warn("[Application] Global exception handlers registered without WPF Application.Current");
        }

        _globalExceptionHandlersRegistered = true;
        DebugLogger.Info("[Application] Global exception handlers registered");
    }

    /// <summary>
    /// Only logs the exception; it cannot prevent process termination when IsTerminating is true.
    /// The empty catch keeps a failure in logging from raising a second exception inside the
    /// handler.
    /// </summary>
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            var ex = e.ExceptionObject as Exception;
            // When ExceptionObject is not an Exception, the type name falls back to that object's
            // own type, and then to "<unknown>".
            DebugLogger.Error($"[Application] AppDomain unhandled exception | IsTerminating={e.IsTerminating} | Type={ex?.GetType().FullName ?? e.ExceptionObject?.GetType().FullName ?? "<unknown>"} | Message={ex?.Message ?? "<no message>"}");
            if (ex != null)
                DebugLogger.Error($"[Application] AppDomain unhandled exception stack: {ex.StackTrace}");
        }
        catch { }
    }

    private static void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            DebugLogger.Error($"[Application] UnobservedTaskException: {e.Exception}");
            // Marking the exception observed stops the task scheduler from escalating it under an
            // unobserved-exception policy.
            e.SetObserved();
        }
        catch { }
    }

    /// <summary>
    /// Handled is never set here, so WPF's default processing of the exception still goes ahead
    /// after it is logged.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            DebugLogger.Error($"[Application] DispatcherUnhandledException: {e.Exception}");
        }
        catch { }
    }

    private void OnApplicationInitialized(object sender, Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs e)
    {
        try
        {
            DebugLogger.Info("[Application.OnApplicationInitialized] Revit UI ready, auto-loading Core");
            // Passing null makes LoadCore set CurrentUserEmail to null and IsAuthenticated to
            // false, so the core starts signed out.
            LoadCore(null);  // No user context
            // Runs even if the load failed, since LoadCore catches its own errors. In that case
            // the restore can still succeed, but it stays in the loader only.
            StartProactiveSessionRestore();
        }
        catch (Exception ex)
        {
            DebugLogger.Error("[Application.OnApplicationInitialized] Error: " + ex.GetType().Name + ": " + ex.Message);
            DebugLogger.Error("[Application.OnApplicationInitialized] StackTrace: " + ex.StackTrace);
        }
    }

    private static void StartProactiveSessionRestore()
    {
        // The flag is checked and set under the lock, but the task itself is started outside it,
        // so the lock is held only briefly.
        lock (_startupRestoreLock)
        {
            if (_startupRestoreStarted)
            {
                DebugLogger.Info("[Application.StartupRestore] Already started, skipping duplicate request");
                return;
            }

            _startupRestoreStarted = true;
        }

        // Fire-and-forget on the thread pool, so nothing awaits this task. Its inner try/catch is
        // the only place its exceptions are seen.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                DebugLogger.Info("[Application.StartupRestore] Starting persisted session restore from Loader startup");
                var result = await AuthenticationManager.TryRestorePersistedSessionAsync();
                DebugLogger.Info($"[Application.StartupRestore] Restore result: success={result.Ok}, error='{result.ErrorMessage ?? "<none>"}'");

                if (result.Ok)
                {
                    DebugLogger.Info("[Application.StartupRestore] Checking installer updates after persisted session restore");
                    // The installer update check runs only after a successful restore, and it runs
                    // before the session is handed to the core.
                    await InstallerAutoUpdater.CheckAndDownloadInstallerUpdateAsync();

                    // This check happens once, on a background thread. If the core finishes
                    // loading after this point, this task does not apply the session.
                    if (_coreLoaded && _coreAssembly != null)
                    {
                        DebugLogger.Info("[Application.StartupRestore] Applying restored session to Core");
                        // Calls CoreInitializer.ApplyAuthenticatedSessionFromLoader with the
                        // loader assembly as its single argument, and the call runs on the
                        // thread-pool thread.
                        InvokeCoreMethod("CoreInitializer", "ApplyAuthenticatedSessionFromLoader", Assembly.GetExecutingAssembly());
                    }
                    else
                    {
                        DebugLogger.Warn("[Application.StartupRestore] Restore succeeded but Core is not loaded; session remains in Loader only");
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Error("[Application.StartupRestore] Error: " + ex.GetType().Name + ": " + ex.Message);
                DebugLogger.Error("[Application.StartupRestore] StackTrace: " + ex.StackTrace);
            }
        });
    }

    private void CreateInitialRibbon(UIControlledApplication app)
    {
        string tabName = "GarbeRa";
        string panelName = "Controls";
        app.CreateRibbonTab(tabName);
        RibbonPanel panel = app.CreateRibbonPanel(tabName, panelName);
        SharedState.MainPanel = panel;

        // The command class is named without a namespace, matching the global TogglePaneCommand in
        // this assembly's file at Assembly.Location.
        PushButtonData activateData = new PushButtonData(
            "Activate",
            "GarbeRa",
            Assembly.GetExecutingAssembly().Location,
            "TogglePaneCommand");
        activateData.ToolTip = "Show or hide the GarbeRa window";
        // The button starts with the "off" icons. LoadCore switches them to "on" after the core
        // has initialized.
        activateData.Image = ImageHelper.LoadResource("ribbon-symbol-16x16-off.png");
        activateData.LargeImage = ImageHelper.LoadResource("ribbon-symbol-32x32-off.png");
        ActivateButton = panel.AddItem(activateData) as PushButton;
    }

    /// <summary>
    /// Load GarbeRa.Core.dll and invoke initialization.
    /// </summary>
    public static void LoadCore(string userEmail)
    {
        // Every path out of this method that does not set _coreLoaded can be retried by the next
        // call, for example from TogglePaneCommand.
        DebugLogger.Info("[Application.LoadCore] ========== STARTING CORE LOAD ==========");
        DebugLogger.Info($"[Application.LoadCore] Already loaded? {_coreLoaded}");
        
        if (_coreLoaded)
        {
            DebugLogger.Info("[Application.LoadCore] Core already loaded, skipping");
            return;
        }

        try
        {
            // An empty string counts the same as null, so both give hasUser=false.
            bool hasUser = !string.IsNullOrEmpty(userEmail);
            DebugLogger.Info($"[Application.LoadCore] User email: {userEmail ?? "<null>"} | hasUser={hasUser}");

            // SharedState is written before the DLL is even checked, so these values change even
            // when the load later fails.
            SharedState.CurrentUserEmail = userEmail;
            SharedState.IsAuthenticated = hasUser;

            // PluginPaths.CoreDllPath is the loader assembly's own folder plus GarbeRa.Core.dll,
            // computed once when PluginPaths is first used.
            string coreDllPath = PluginPaths.CoreDllPath;
            DebugLogger.Info($"[Application.LoadCore] Core path: {coreDllPath}");

            if (!File.Exists(coreDllPath))
            {
                DebugLogger.Error($"[Application.LoadCore] ❌ GarbeRa.Core.dll NOT FOUND at: {coreDllPath}");
                // When the DLL is missing, the user sees a dialog and the method returns without
                // loading anything.
                TaskDialog.Show("Error", $"GarbeRa.Core.dll not found at:\n{coreDllPath}");
                return;
            }

            DebugLogger.Info("[Application.LoadCore] GarbeRa.Core.dll file exists");

            DebugLogger.Info("[Application.LoadCore] Loading assembly...");
            _coreAssembly = Assembly.LoadFrom(coreDllPath);
            DebugLogger.Info($"[Application.LoadCore] Assembly loaded: {_coreAssembly.FullName}");

            DebugLogger.Info("[Application.LoadCore] Looking for CoreInitializer type...");
            // The type is looked up by the bare name CoreInitializer, with no namespace, and
            // GetType returns null if no such type exists.
            Type initializerType = _coreAssembly.GetType("CoreInitializer");
            DebugLogger.Info($"[Application.LoadCore] CoreInitializer found? {initializerType != null}");

            if (initializerType != null)
            {
                DebugLogger.Info("[Application.LoadCore] Looking for Initialize method...");
                // This matches only a public static overload whose parameters are exactly these
                // five types, in this order: UI application, email, loader assembly, uid and
                // token.
                MethodInfo initMethod = initializerType.GetMethod("Initialize",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] {
                        typeof(UIControlledApplication),
                        typeof(string),
                        typeof(Assembly),
                        typeof(string),
                        typeof(string)
                    },
                    null);

                DebugLogger.Info($"[Application.LoadCore] Initialize method found? {initMethod != null}");

                if (initMethod != null)
                {
                    DebugLogger.Info($"[Application.LoadCore] Invoking Initialize with uiApp={SharedState.UiApp != null}, email={userEmail}, uid={SharedState.CurrentUserUid}");
                    // The method is static, so the target is null. An exception thrown inside
                    // Initialize arrives wrapped in TargetInvocationException and lands in the
                    // outer catch, so the dialog shows the wrapper's message.
                    initMethod.Invoke(null, new object[] {
                        SharedState.UiApp,
                        userEmail,
                        Assembly.GetExecutingAssembly(),
                        SharedState.CurrentUserUid,
                        SharedState.AuthToken
                    });
                    DebugLogger.Info("[Application.LoadCore] Initialize invoked successfully");
                }
                else
                {
                    // Returns with _coreAssembly already set but _coreLoaded still false.
                    // InvokeCoreMethod will therefore still reach the loaded assembly.
                    DebugLogger.Error("[Application.LoadCore] ❌ Initialize method NOT FOUND!");
                    return;
                }
            }
            else
            {
                DebugLogger.Error("[Application.LoadCore] ❌ CoreInitializer type NOT FOUND!");
                return;
            }

            // Switch toggle button to the -on icon
            DebugLogger.Info("[Application.LoadCore] Switching toggle button icon to -on...");
            if (ActivateButton != null)
            {
                // Failing to load an icon is only logged, so it never stops the core from being
                // marked as loaded.
                try
                {
                    ActivateButton.Image = ImageHelper.LoadResource("ribbon-symbol-16x16-on.png");
                    ActivateButton.LargeImage = ImageHelper.LoadResource("ribbon-symbol-32x32-on.png");
                    DebugLogger.Info("[Application.LoadCore] Toggle button icon switched to -on");
                }
                catch (Exception iconEx)
                {
                    DebugLogger.Warn($"[Application.LoadCore] Could not switch icon: {iconEx.Message}");
                }
            }
            else
            {
                DebugLogger.Info("[Application.LoadCore] ActivateButton is NULL, skipping icon swap");
            }

            // Reached only after Initialize was invoked without throwing.
            _coreLoaded = true;
            DebugLogger.Info("[Application.LoadCore] ========== CORE LOAD COMPLETED ==========");
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[Application.LoadCore] ❌ ERROR: {ex.Message}");
            DebugLogger.Error($"[Application.LoadCore] StackTrace: {ex.StackTrace}");
            // An exception leaves _coreLoaded false, so the next attempt runs the whole load
            // again.
            TaskDialog.Show("Error", "Error loading core:\n\n" + ex.Message + "\n\nCheck logs for details.");
        }
    }

    /// <summary>
    /// Runs the installer update check and returns the available update version, or "" on error.
    /// </summary>
    public static async System.Threading.Tasks.Task<string> TriggerInstallerUpdateCheck()
    {
        try
        {
            DebugLogger.Info("[Application] TriggerInstallerUpdateCheck called");
            await InstallerAutoUpdater.CheckAndDownloadInstallerUpdateAsync();
            // GetAvailableUpdateVersion blocks its calling thread on server calls; here it runs
            // after the download check has finished.
            return GetAvailableUpdateVersion();
        }
        catch (Exception ex)
        {
            DebugLogger.Error("[Application] TriggerInstallerUpdateCheck error: " + ex.GetType().Name + ": " + ex.Message);
            return "";
        }
    }

    public static string GetAvailableUpdateVersion()
    {
        try
        {
            string currentVersion = ConfigReader.GetVersion();
            // Sources are tried in order, and the first non-blank version wins: first a cached
            // pending installer newer than ConfigReader.GetVersion(), then the installer version
            // from the server, then the first entry from FirebaseUpdateService.
            string cachedUpdate = InstallerAutoUpdater.GetPendingInstallerVersionIfNewer(currentVersion);
            if (!string.IsNullOrWhiteSpace(cachedUpdate))
                return cachedUpdate;

            // Task.Run followed by GetResult blocks the caller until the call finishes. Running it
            // on the thread pool keeps the awaited continuation off the caller's synchronization
            // context.
            string serverUpdate = System.Threading.Tasks.Task.Run(async () =>
                await InstallerAutoUpdater.GetAvailableInstallerVersionAsync()
            ).GetAwaiter().GetResult();

            if (!string.IsNullOrWhiteSpace(serverUpdate))
                return serverUpdate;

            var updateService = new FirebaseUpdateService();
            var updates = System.Threading.Tasks.Task.Run(async () =>
                await updateService.GetAvailableUpdatesAsync()
            ).GetAwaiter().GetResult();
            if (updates != null && updates.Count > 0)
                return updates[0].Version ?? "";
        }
        catch (Exception ex)
        {
            DebugLogger.Error("[Application] GetAvailableUpdateVersion error: " + ex.GetType().Name + ": " + ex.Message);
        }
        // Returns "" when every source comes back empty and also after any exception.
        return "";
    }

    public static void InvokeCoreMethod(string typeName, string methodName, params object[] args)
    {
        // Silently does nothing when the assembly is null, the type is missing or the method is
        // missing. Any return value of the invoked method is discarded.
        if (_coreAssembly == null) return;

        Type type = _coreAssembly.GetType(typeName);
        if (type != null)
        {
            // Public static methods only. GetMethod by name alone throws AmbiguousMatchException
            // if the method has overloads, and Invoke throws if args do not match the parameters.
            MethodInfo method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
            method?.Invoke(null, args);
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        if (_coreAssembly != null)
        {
            // When a core assembly is present, the update launchers below are skipped and shutdown
            // is left to the core.
            InvokeCoreMethod("CoreInitializer", "Shutdown");
        }
        else
        {
            // If the pending-installer launcher reports that it started, the core-update fallback
            // below is not tried.
            if (PendingInstallerLauncher.TryLaunch("Application.OnShutdown"))
                return Result.Succeeded;

            string pendingFlag = Path.Combine(@"C:\GarbeRa\Updates", "pending_core.txt");
            string batPath = Path.Combine(@"C:\GarbeRa\Updates", "update_core.bat");

            // The fallback runs only when both the flag file and the batch script exist in the
            // fixed updates folder.
            if (File.Exists(pendingFlag) && File.Exists(batPath))
            {
                try
                {
                    // With UseShellExecute, the "runas" verb asks Windows for elevation. Declining
                    // the prompt raises a Win32Exception, which is swallowed.
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = batPath,
                        Verb = "runas",
                        UseShellExecute = true,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                        WorkingDirectory = @"C:\GarbeRa\Updates"
                    };
                    System.Diagnostics.Process.Start(psi);
                }
                catch (System.ComponentModel.Win32Exception)
                { }
            }
        }

        // Succeeded is returned whether or not an update was launched.
        return Result.Succeeded;
    }
}

[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class TogglePaneCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData cData, ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        try
        {
            DebugLogger.Info("[TogglePaneCommand] Execute called");

            // Covers the case where the startup load has not run yet or failed, so one click
            // retries it.
            if (!Application.IsCoreLoaded)
            {
                DebugLogger.Info("[TogglePaneCommand] Core not loaded yet → calling LoadCore(null)");
                Application.LoadCore(null);
            }
            else
            {
                DebugLogger.Info("[TogglePaneCommand] Core already loaded");
            }

            DebugLogger.Info("[TogglePaneCommand] STANDALONE WEBVIEW WINDOW MODE | toggling modeless WebView2 window");
            // Runs whatever LoadCore did. If there is no core assembly, InvokeCoreMethod does
            // nothing and the command still reports success.
            Application.InvokeCoreMethod("CoreInitializer", "ToggleGarbeRaWindow");

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            DebugLogger.Error("[TogglePaneCommand] Error: " + ex.GetType().Name + ": " + ex.Message);
            DebugLogger.Error("[TogglePaneCommand] StackTrace: " + ex.StackTrace);
            // Exceptions that escape, including ones from the reflected toggle call, are logged,
            // shown in a dialog and reported to Revit as Failed.
            TaskDialog.Show("GarbeRa Error", "Toggle failed:\n\n" + ex.Message + "\n\nCheck logs for details.");
            return Result.Failed;
        }
    }
}
