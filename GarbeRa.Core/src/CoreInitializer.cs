/*
 * Sets up the Core side of the add-in inside Revit in two phases. Initialize copies the login data
 * into SharedState, pre-creates external events, starts a background resource refresh and rewrites
 * the version files, then queues InitializePostLogin. InitializePostLogin adds the ribbon button,
 * starts the MCP listener and launches the local broker process.
 * ApplyAuthenticatedSessionFromLoader reaches the same second phase when the loader restores a
 * session later, reading the loader's static members by reflection. One modeless WPF window hosts
 * the singleton WebView pane and is hidden rather than closed until Shutdown, which also stops the
 * listeners, leaves the broker running and may launch pending update scripts.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using GarbeRa;
using GarbeRa.Models;
using GarbeRa.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Newtonsoft.Json.Linq;

/// <summary>
/// CoreInitializer.cs - Initializes all Core functionality after login
/// </summary>
public static class CoreInitializer
{
    /// <summary>
    /// Set only when Initialize finishes phase one without an exception. Any later call then
    /// returns at once, whatever user data it carries.
    /// </summary>
    private static bool _initialized = false;
    /// <summary>
    /// Together with _postLoginInitializing this forms a two-flag gate read and written under
    /// _postLoginLock. "Initializing" turns away a concurrent second run, and "initialized" turns
    /// away every later run once one has succeeded.
    /// </summary>
    private static bool _postLoginInitialized = false;
    /// <summary>
    /// Cleared in InitializePostLogin's finally on success and on failure alike, so a failed run
    /// does not block a retry.
    /// </summary>
    private static bool _postLoginInitializing = false;
    /// <summary>
    /// Guards only the flag checks and updates; the slow post-login work runs outside it, so a
    /// duplicate caller skips instead of blocking.
    /// </summary>
    private static readonly object _postLoginLock = new object();
    /// <summary>
    /// Becomes true when a background resource update is scheduled. A failure clears it, so a later
    /// request retries; a success leaves it set, so every later request is skipped.
    /// </summary>
    private static bool _resourceUpdateStarted = false;
    private static readonly object _resourceUpdateLock = new object();
    /// <summary>
    /// Broker process launched by this Revit session, if any. It is null when no broker was started
    /// here, or after the process was seen as exited or was stopped.
    /// </summary>
    private static Process _serverProcess = null;
    /// <summary>
    /// Created lazily by EnsureGarbeRaWindow and set back to null once the window really closes, so
    /// the next toggle builds a fresh one.
    /// </summary>
    private static Window _garbeRaWindow;
    /// <summary>
    /// Only CloseGarbeRaWindowForShutdown sets this, which lets OnGarbeRaWindowClosing allow a real
    /// close instead of turning it into Hide.
    /// </summary>
    private static bool _allowGarbeRaWindowClose;

    public static void ToggleGarbeRaWindow()
    {
        // When a WPF dispatcher exists and the caller is on another thread, the method re-enters
        // itself synchronously through Dispatcher.Invoke. Window creation and Show/Hide therefore
        // run on the dispatcher's thread.
        if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
        {
            Application.Current.Dispatcher.Invoke(new Action(ToggleGarbeRaWindow));
            return;
        }

        // A window created on this call is not yet visible, so the first toggle after creation
        // always shows it.
        EnsureGarbeRaWindow();
        if (_garbeRaWindow.IsVisible)
        {
            _garbeRaWindow.Hide();
            DebugLogger.Info("[CoreInitializer] STANDALONE WEBVIEW WINDOW MODE | window hidden");
        }
        else
        {
            _garbeRaWindow.Show();
            // Activate after Show brings the window to the front and gives it focus even when it
            // reappears behind Revit.
            _garbeRaWindow.Activate();
            DebugLogger.Info("[CoreInitializer] STANDALONE WEBVIEW WINDOW MODE | window shown");
        }
    }

    private static void EnsureGarbeRaWindow()
    {
        // The window is built once and reused. Its content is the singleton WebView pane, so the
        // same view instance survives hide and show cycles.
        if (_garbeRaWindow != null)
            return;

        var view = WebViewScriptManagerPane.GetOrCreateSingleton();
        var window = new Window
        {
            Title = "GarbeRa",
            Content = view,
            Width = 430,
            Height = 760,
            MinWidth = 360,
            MinHeight = 520,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.CanResizeWithGrip,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Owning the window by the host process's main window keeps it above that window and gives
        // CenterOwner something to center on. When the handle is zero, no owner is set.
        var ownerHwnd = Process.GetCurrentProcess().MainWindowHandle;
        if (ownerHwnd != IntPtr.Zero)
            new WindowInteropHelper(window).Owner = ownerHwnd;
        // Both handlers are detached again in OnGarbeRaWindowClosed, so a closed window keeps no
        // reference back to these static methods.
        window.Closing += OnGarbeRaWindowClosing;
        window.Closed += OnGarbeRaWindowClosed;
        _garbeRaWindow = window;
        DebugLogger.Warn("[CoreInitializer] STANDALONE WEBVIEW WINDOW MODE | modeless host created | DockablePane not used");
    }

    private static void OnGarbeRaWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Any ordinary close, such as the title-bar button or Alt+F4, is cancelled and turned into
        // Hide, which keeps the WebView content alive between uses.
        if (_allowGarbeRaWindowClose)
            return;
        e.Cancel = true;
        _garbeRaWindow?.Hide();
        DebugLogger.Info("[CoreInitializer] STANDALONE WEBVIEW WINDOW MODE | close converted to hide");
    }

    private static void OnGarbeRaWindowClosed(object sender, EventArgs e)
    {
        // Runs after a real close. It detaches both handlers and clears Content, which releases
        // the singleton view from the dead window so it can be hosted again.
        if (_garbeRaWindow != null)
        {
            _garbeRaWindow.Closing -= OnGarbeRaWindowClosing;
            _garbeRaWindow.Closed -= OnGarbeRaWindowClosed;
            _garbeRaWindow.Content = null;
        }
        // A null field makes the next EnsureGarbeRaWindow build a new window around the same view.
        _garbeRaWindow = null;
    }

    /// <summary>
    /// The flag must be set before Close, or OnGarbeRaWindowClosing would cancel it. The finally
    /// clears the flag and the field even if Close throws.
    /// </summary>
    private static void CloseGarbeRaWindowForShutdown()
    {
        if (_garbeRaWindow == null)
            return;
        _allowGarbeRaWindowClose = true;
        try
        {
            _garbeRaWindow.Close();
            DebugLogger.Info("[CoreInitializer] STANDALONE WEBVIEW WINDOW MODE | window closed for shutdown");
        }
        finally
        {
            _garbeRaWindow = null;
            _allowGarbeRaWindowClose = false;
        }
    }

    /// <summary>
    /// Starts the bundled Rust server only when the local broker process is not already running.
    /// </summary>
    public static void StartServerIfNotRunning()
    {
        try
        {
            // A named, session-local mutex serialises this check-then-start sequence across Revit
            // processes in the same logon session, so two instances starting together cannot both
            // launch a broker.
            using (var sessionLock = new Mutex(false, @"Local\GarbeRaSessionBrokerStart"))
            {
                var ownsLock = false;
                try
                {
                    // Waits at most 5 s. On timeout nothing is started, and ownsLock stays false,
                    // so the finally does not release a mutex this thread never acquired.
                    ownsLock = sessionLock.WaitOne(5000);
                    if (!ownsLock)
                    {
                        DebugLogger.Warn("[CoreInitializer] Timed out waiting for the shared broker start lock");
                        return;
                    }
                    // The checks run in a fixed order: a verified healthy broker, then any
                    // listener on the broker port, then this session's own process, then the
                    // executable on disk, then a broker already running from that path. Each one
                    // returns early, so a launch happens only when all of them fail.
                    if (IsSessionBrokerAvailable())
                    {
                        DebugLogger.Info("[CoreInitializer] Shared session broker already running");
                        return;
                    }
                    // Reaching this line means the health probe failed. Anything still accepting
                    // TCP on the port is therefore not a matching broker, and the method refuses
                    // to start a second one there and warns the user instead.
                    if (IsBrokerPortOccupied())
                    {
                        DebugLogger.Error("[CoreInitializer] GarbeRa broker port is occupied by an unverified service; existing process left untouched");
                        TaskDialog.Show("GarbeRa", "The broker port is occupied by a service that could not be verified for this profile. Close the conflicting GarbeRa instance or contact support.");
                        return;
                    }
                    // This session's broker is alive but not yet answering the health probe, so it
                    // is left to finish starting.
                    if (_serverProcess != null && !_serverProcess.HasExited)
                    {
                        DebugLogger.Info("[CoreInitializer] Server process is already running; the listener will wait for readiness");
                        return;
                    }
                    // An exited process handle is dropped so that a new broker can be started
                    // below.
                    if (_serverProcess != null && _serverProcess.HasExited)
                        _serverProcess = null;

                    // Server executable paths to check
                    string[] serverPaths = new[]
                    {
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarbeRa", "server_local", "GarbeRaBroker.exe"),
                        @"C:\Program Files (x86)\GarbeRa\server_local\GarbeRaBroker.exe",
                        @"C:\Program Files\GarbeRa\server_local\GarbeRaBroker.exe"
                    };

                    string foundServerPath = null;
                    // The first existing path wins, so the per-user install is used before the
                    // machine-wide locations in the order listed.
                    foreach (string path in serverPaths)
                    {
                        if (File.Exists(path))
                        {
                            foundServerPath = path;
                            DebugLogger.Info($"[CoreInitializer] Server found at: {path}");
                            break;
                        }
                    }

                    if (foundServerPath == null)
                    {
                        string searchedPaths = string.Join("\n", serverPaths);
                        DebugLogger.Error($"[CoreInitializer] Server not found. Searched:\n{searchedPaths}");
                        TaskDialog.Show("Server Error", "Server executable not found.\n\nSearched at:\n" + searchedPaths);
                        return;
                    }

                    // Another session may have launched this same executable that is not yet
                    // answering or listening. Matching by full path ignores brokers from other
                    // install locations.
                    if (IsBrokerProcessRunning(foundServerPath))
                    {
                        DebugLogger.Info("[CoreInitializer] Shared broker process is already starting in another Revit session");
                        return;
                    }

                    // The config path is wrapped in quotes so spaces in it survive argument
                    // parsing, and the broker starts in its own install folder.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = foundServerPath,
                        Arguments = $"--config \"{Path.Combine(@"C:\GarbeRa", "config", "runtime.json")}\"",
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Path.GetDirectoryName(foundServerPath)
                    };

                    DebugLogger.Info($"[CoreInitializer] Starting server from: {startInfo.WorkingDirectory}");
                    // With UseShellExecute set, Process.Start can return null, which is why the
                    // PID log uses a null-conditional.
                    _serverProcess = Process.Start(startInfo);
                    DebugLogger.Info($"[CoreInitializer] Server started with PID: {_serverProcess?.Id}");

                    // A broker that is still booting is not treated as an error. The method
                    // returns either way, and the mutex is released in the finally.
                    if (!WaitForSessionBroker(2000))
                        DebugLogger.Warn("[CoreInitializer] Shared broker is still starting; the MCP listener will retry in the background");
                }
                finally
                {
                    if (ownsLock)
                        sessionLock.ReleaseMutex();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the mutex or Process.Start, ends here and is shown
            // to the user in a dialog rather than propagated.
            DebugLogger.Error($"[CoreInitializer] Error starting server: {ex.Message}");
            TaskDialog.Show("Server Error", "Error starting server:\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// The broker counts as available only if it answers 200 with product "garbera", protocol 1
    /// and profile "test". Timeouts, connection errors and unparsable bodies all return false. The
    /// 750 ms token bounds each probe.
    /// </summary>
    private static bool IsSessionBrokerAvailable()
    {
        try
        {
            using (var cancellation = new CancellationTokenSource(750))
            {
                // This blocks on the async call with GetAwaiter().GetResult(), so the calling
                // thread waits until a response arrives or the 750 ms token cancels the request.
                var response = HttpClientFactory.GetClient()
                    .GetAsync(Server.BaseUrl + "/healthz", cancellation.Token)
                    .GetAwaiter()
                    .GetResult();
                if (!response.IsSuccessStatusCode)
                    return false;
                var body = JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                // Casting from JToken turns a missing field into null, so the comparison is simply
                // false. A protocol value that cannot convert to int throws and is caught below as
                // false.
                return (string)body["product"] == "garbera"
                    && (int?)body["protocol"] == 1
                    && (string)body["profile"] == "test";
            }
        }
        catch
        {
            return false;
        }
    }

    private static bool IsBrokerPortOccupied()
    {
        try
        {
            // A raw TCP check against the host and port of Server.BaseUrl. It returns true only if
            // a connection completes within 250 ms. A refused or slow connection gives false, and
            // so does a faulted connect or a malformed URL, through the catch.
            var uri = new Uri(Server.BaseUrl);
            using (var client = new System.Net.Sockets.TcpClient())
                return client.ConnectAsync(uri.Host, uri.Port).Wait(250) && client.Connected;
        }
        catch
        {
            return false;
        }
    }

    private static bool WaitForSessionBroker(int timeoutMilliseconds)
    {
        // The loop polls every 100 ms and makes one last probe after it. Only the sleeps count
        // toward the timeout, so each probe's own time (up to 750 ms) comes on top. With 2000 that
        // is 20 probes in the loop plus the final one.
        var elapsed = 0;
        while (elapsed < timeoutMilliseconds)
        {
            if (IsSessionBrokerAvailable())
                return true;
            Thread.Sleep(100);
            elapsed += 100;
        }
        return IsSessionBrokerAvailable();
    }

    private static bool IsBrokerProcessRunning(string expectedPath)
    {
        // Paths are compared in full form and case-insensitively, so a different spelling of the
        // same folder still matches the expected path.
        var normalizedPath = Path.GetFullPath(expectedPath);
        foreach (var process in Process.GetProcessesByName("GarbeRaBroker"))
        {
            try
            {
                try
                {
                    // Reading MainModule can throw for a process this one may not inspect. Such a
                    // process is then just not counted as a match.
                    var actualPath = process.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(actualPath)
                        && string.Equals(Path.GetFullPath(actualPath), normalizedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    // Process privileges can hide the module path.
                }
            }
            finally
            {
                // Each Process object inspected here is disposed, including the one that produced
                // an early true.
                process.Dispose();
            }
        }
        return false;
    }

    /// <summary>
    /// Stops the server if it's running
    /// </summary>
    public static void StopServerIfRunning()
    {
        try
        {
            // Only a broker started by this session is stopped; a broker launched by another Revit
            // process is never touched here.
            if (_serverProcess != null && !_serverProcess.HasExited)
            {
                try
                {
                    DebugLogger.Info($"[CoreInitializer] Stopping server with PID: {_serverProcess.Id}");
                    
                    // Use taskkill with /F /T to forcefully kill process tree
                    var killInfo = new ProcessStartInfo
                    {
                        FileName = "taskkill",
                        Arguments = $"/F /T /PID {_serverProcess.Id}",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    
                    using var killProcess = Process.Start(killInfo);
                    killProcess.WaitForExit(3000); // Wait up to 3 seconds
                    
                    _serverProcess.WaitForExit(2000);
                    
                    DebugLogger.Info("[CoreInitializer] Server stopped successfully");
                }
                catch (Exception ex)
                {
                    DebugLogger.Error($"[CoreInitializer] Error stopping server: {ex.Message}");
                    TaskDialog.Show("Server Error", "Error stopping server:\n\n" + ex.Message);
                }
                
                // Reached whether or not the kill succeeded, so the handle is released and the
                // field cleared after every stop attempt.
                _serverProcess.Dispose();
                _serverProcess = null;
            }
            else
            {
                DebugLogger.Info("[CoreInitializer] Server not running or already stopped");
            }
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[CoreInitializer] Error in StopServerIfRunning: {ex.Message}");
        }
    }

    /// <summary>
    /// Gestiona el procés de shutdown de CoreInitializer
    /// </summary>
    public static void Shutdown()
    {
        // Order of shutdown: the window and WebView go first, with failures logged and swallowed.
        // The listeners come next, then either the full installer or the partial update scripts.
        DebugLogger.Info("[CoreInitializer] Starting shutdown...");

        try
        {
            // Close raises Closed, whose handler clears the window's Content. The singleton view
            // is therefore detached before ShutdownSingleton runs.
            CloseGarbeRaWindowForShutdown();
            DebugLogger.Info("[CoreInitializer] Shutting down WebView singleton...");
            WebViewScriptManagerPane.ShutdownSingleton();
        }
        catch (Exception windowShutdownEx)
        {
            DebugLogger.Warn($"[CoreInitializer] WebView singleton shutdown failed: {windowShutdownEx.GetType().Name}: {windowShutdownEx.Message}");
        }

        // 1. Aturar PersistentListener
        if (PersistentListener.IsRunning)
        {
            DebugLogger.Info("[CoreInitializer] Stopping PersistentListener...");
            PersistentListener.Stop();
        }

        // 2. Aturar KeyboardListener
        if (KeyboardListener.IsRunning)
        {
            DebugLogger.Info("[CoreInitializer] Stopping KeyboardListener...");
            KeyboardListener.Stop();
        }

        // 3. El servidor compartit es deixa en marxa
        DebugLogger.Info("[CoreInitializer] Leaving shared session broker running for other Revit processes");

        // When the full installer is launched, both partial update scripts are skipped for this
        // shutdown, and the "Shutdown complete" line is not logged.
        if (PendingInstallerLauncher.TryLaunch("CoreInitializer"))
        {
            DebugLogger.Info("[CoreInitializer] Full installer queued; skipping partial update scripts.");
        }
        else
        {
            // Load-before-Core fallback. If pending.txt exists,
            // updates/update_loader.bat still has to replace GarbeRa.loader.dll, but
            // now only after the same Revit.exe that is closing releases its handles.
            string loaderPendingFlag = Path.Combine(@"C:\GarbeRa\Updates", "pending.txt");
            string loaderScriptPath = Path.Combine(@"C:\GarbeRa\Updates", "update_loader.bat");
            // A script runs only if both its flag file and the script exist. The "runas" verb asks
            // for elevation, and a Win32Exception, such as a declined elevation prompt, is logged
            // and swallowed.
            if (File.Exists(loaderPendingFlag) && File.Exists(loaderScriptPath))
            {
                DebugLogger.Info("[CoreInitializer] Pending Loader update detected");
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = loaderScriptPath,
                        Verb = "runas",
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = @"C:\GarbeRa\Updates"
                    });
                }
                catch (System.ComponentModel.Win32Exception)
                    {
                        DebugLogger.Info("[CoreInitializer] User cancelled elevation");
                    }
            }

            // Execute Core script last if it exists.
            string corePendingFlag = Path.Combine(@"C:\GarbeRa\Updates", "pending_core.txt");
            string coreScriptPath = Path.Combine(@"C:\GarbeRa\Updates", "update_core.bat");
            // The Core script is launched after the loader script, and both can be started in the
            // same shutdown. Neither launch is awaited, so Shutdown returns while they run.
            if (File.Exists(corePendingFlag) && File.Exists(coreScriptPath))
            {
                DebugLogger.Info("[CoreInitializer] Pending Core update detected");
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = coreScriptPath,
                        Verb = "runas",
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = @"C:\GarbeRa\Updates"
                    });
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    DebugLogger.Info("[CoreInitializer] User cancelled Core update elevation");
                }
            }

            DebugLogger.Info("[CoreInitializer] Shutdown complete");
        }
    }

    /// <summary>
    /// Fixes version.py to identify user type with links
    /// </summary>
    private static void FixVersionPy()
    {
        try
        {
            // Rebuilds version.py and version.txt from three sources. The version string comes
            // from version.txt or version.py, the user type from whether manage_memory.py exists,
            // and the extra dunder values from links.py. Missing both version files means nothing
            // is written.
            string pythonScriptsFolder = @"C:\GarbeRa\PythonScripts";
            string versionPyPath = Path.Combine(pythonScriptsFolder, "version.py");
            string versionTxtPath = Path.Combine(pythonScriptsFolder, "version.txt");
            string linksPyPath = Path.Combine(pythonScriptsFolder, "links.py");
            string manageMemoryPath = Path.Combine(pythonScriptsFolder, "manage_memory.py");

            if (!File.Exists(versionPyPath) && !File.Exists(versionTxtPath))
            {
                DebugLogger.Info("[CoreInitializer] version.py/version.txt not found, skipping fix");
                return;
            }

            DebugLogger.Info("[CoreInitializer] Fixing version.py...");
            
            // Read current version from version.txt first, fallback to version.py
            string currentVersion = "1.0.0";
            if (File.Exists(versionTxtPath))
            {
                string versionTxtContent = File.ReadAllText(versionTxtPath);
                // Multiline and case-insensitive, so a line such as "current = 2.3.1" under any
                // section yields "2.3.1" after Trim.
                Match versionTxtMatch = Regex.Match(versionTxtContent, @"(?im)^\s*Current\s*=\s*([^\r\n]+)\s*$");
                if (versionTxtMatch.Success)
                {
                    currentVersion = versionTxtMatch.Groups[1].Value.Trim();
                }
            }

            // Falls back to __version__ in version.py only while the value is still the default. A
            // version.txt that really says 1.0.0 also triggers the fallback, and if neither file
            // yields a match, "1.0.0" is written.
            if (currentVersion == "1.0.0" && File.Exists(versionPyPath))
            {
                string versionPyContent = File.ReadAllText(versionPyPath);
                Match versionMatch = Regex.Match(versionPyContent, @"__version__\s*=\s*[""']([^""']+)[""']");
                if (versionMatch.Success)
                {
                    currentVersion = versionMatch.Groups[1].Value;
                }
            }
            
            // Determine user type
            string userType = File.Exists(manageMemoryPath) ? "developer" : "user";
            DebugLogger.Info($"[CoreInitializer] Detected user_type: {userType}");
            
            // Read links from links.py if exists
            var links = new Dictionary<string, string>();
            if (File.Exists(linksPyPath))
            {
                string linksContent = File.ReadAllText(linksPyPath);
                
                // Extract all __name__ = "value" patterns
                MatchCollection matches = Regex.Matches(linksContent, @"__(\w+)__\s*=\s*[""']([^""']+)[""']");
                foreach (Match match in matches)
                {
                    string key = match.Groups[1].Value;
                    string value = match.Groups[2].Value;
                    links[key] = value;
                    DebugLogger.Info($"[CoreInitializer] Found link: __{key}__ = {value}");
                }
            }
            
            // Build new version.py content
            StringBuilder newContent = new StringBuilder();
            newContent.AppendLine($"__version__ = \"{currentVersion}\"");
            newContent.AppendLine($"__user_type__ = \"{userType}\"");
            
            // Add all links
            if (links.Count > 0)
            {
                foreach (var link in links)
                {
                    newContent.AppendLine($"__{link.Key}__ = \"{link.Value}\"");
                }
            }

            // version.py is fully overwritten, so only the lines built above remain. version.txt
            // is normalised to a [Version] header and one Current= line.
            File.WriteAllText(versionPyPath, newContent.ToString());
            File.WriteAllText(versionTxtPath, "[Version]" + Environment.NewLine + "Current=" + currentVersion + Environment.NewLine);
            DebugLogger.Info($"[CoreInitializer] version.py/version.txt fixed: v{currentVersion}, user_type={userType}, links={links.Count}");
        }
        catch (Exception ex)
        {
            // Errors are logged only. Initialize and the background update carry on whether or not
            // the files were rewritten.
            DebugLogger.Error($"[CoreInitializer] Error fixing version.py: {ex.Message}");
        }
    }

    private static void StartResourceUpdateInBackground(string reason)
    {
        // Resource updates need a bearer token, so they wait until a session is authenticated.
        if (!SharedState.IsAuthenticated || string.IsNullOrWhiteSpace(SharedState.AuthToken))
        {
            DebugLogger.Info($"[CoreInitializer] Resource update deferred ({reason}): no authenticated session yet");
            return;
        }

        // The check and the set happen under one lock, so of the concurrent callers (Initialize
        // and InitializePostLogin), at most one schedules an update.
        lock (_resourceUpdateLock)
        {
            if (_resourceUpdateStarted)
            {
                DebugLogger.Info($"[CoreInitializer] Resource update already started, skipping ({reason})");
                return;
            }
            _resourceUpdateStarted = true;
        }

        // A fire-and-forget task whose exceptions are all caught inside it. On failure the flag is
        // cleared so the next request retries. After a successful update, FixVersionPy runs again
        // to rewrite the version files from whatever the update left on disk.
        Task.Run(async () =>
        {
            try
            {
                DebugLogger.Info($"[CoreInitializer] Starting authenticated resource update ({reason})");
                var updater = new ResourceUpdater();
                await updater.UpdateAllResourcesAsync();

                FixVersionPy();
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[CoreInitializer] Resource update failed ({reason}): {ex.GetType().Name}: {ex.Message}");
                lock (_resourceUpdateLock)
                {
                    _resourceUpdateStarted = false;
                }
            }
        });
    }

    /// <summary>
    /// The Loader refreshes the ID token into its own SharedState and then calls its
    /// SharedState.OnAuthTokenRefreshed; Core's SharedState is a separate copy, so it is
    /// handed the new token through that callback.
    /// </summary>
    private static void FollowLoaderTokenRefresh(Assembly loaderAssembly)
    {
        // If the loader type or property is absent, nothing is hooked and Core keeps the token it
        // already has. Setting the property replaces any callback the loader held before.
        var callback = loaderAssembly?.GetType("GarbeRa.SharedState")
            ?.GetProperty("OnAuthTokenRefreshed", BindingFlags.Public | BindingFlags.Static);
        callback?.SetValue(null, new Action<string>(token => SharedState.AuthToken = token));
    }

    /// <summary>
    /// Main initialization method - called from GarbeRaLoader after login
    /// </summary>
    public static void Initialize(UIControlledApplication uiApp, string userEmail, Assembly loaderAssembly, string uid, string authToken)
    {
        DebugLogger.Info("[CoreInitializer] ========== STARTING INITIALIZATION ==========");
        DebugLogger.Info($"[CoreInitializer] Already initialized? {_initialized}");

        // This check runs before the try, so a repeat call returns even if it passes different
        // user data.
        if (_initialized)
        {
            DebugLogger.Info("[CoreInitializer] Already initialized, skipping");
            return;
        }

        try
        {
            // hasUser needs both email and uid but not the token. IsAuthenticated can therefore be
            // true with an empty token, in which case the resource update below only logs a
            // deferral.
            bool hasUser = !string.IsNullOrEmpty(userEmail) && !string.IsNullOrEmpty(uid);
            DebugLogger.Info($"[CoreInitializer] Received parameters - uiApp null? {uiApp == null}, userEmail: {userEmail ?? "<null>"}, uid: {uid ?? "<null>"} | hasUser={hasUser}");

            // Store in SharedState - DO NOT create buttons here (wrong thread/state)
            SharedState.UiApp = uiApp;
            SharedState.LoaderAssembly = loaderAssembly;
            SharedState.CurrentUserEmail = userEmail;
            SharedState.CurrentUserUid = uid;
            SharedState.AuthToken = authToken;
            SharedState.IsAuthenticated = hasUser;
            DebugLogger.Info($"[CoreInitializer] SharedState configured | IsAuthenticated={hasUser}");

            // Initialize HotKeyManager
            DebugLogger.Info("[CoreInitializer] Initializing HotKeyManager...");
            // Each external-event pre-creation below has its own catch, so one failing does not
            // stop the other or the rest of phase one.
            HotKeyManager.Initialize();

            // MCPListener needs CreateExternalEventWithResult during app startup.
            DebugLogger.Info("[CoreInitializer] Pre-creating MCP ExternalEvent at API thread...");
            try
            {
                MCPListenerCommand.EnsureExternalEventCreated();
                DebugLogger.Info("[CoreInitializer] MCP ExternalEvent pre-created successfully");
            }
            catch (Exception extEx)
            {
                DebugLogger.Error($"[CoreInitializer] MCP ExternalEvent pre-create failed: {extEx.GetType().Name}: {extEx.Message}");
            }

            DebugLogger.Info("[CoreInitializer] Pre-creating post-login ExternalEvent at API thread...");
            try
            {
                PostLoginInitializer.EnsureExternalEventCreated();
                DebugLogger.Info("[CoreInitializer] Post-login ExternalEvent pre-created successfully");
            }
            catch (Exception postLoginExtEx)
            {
                DebugLogger.Error($"[CoreInitializer] Post-login ExternalEvent pre-create failed: {postLoginExtEx.GetType().Name}: {postLoginExtEx.Message}");
            }

            // Runs before phase two. Without a token it only logs a deferral, and
            // InitializePostLogin requests it again later.
            StartResourceUpdateInBackground("core initialization");
            DebugLogger.Info("[CoreInitializer] HotKeyManager initialized");

            DebugLogger.Info("[CoreInitializer] Fixing version.py...");
            // Runs synchronously on the local files, independently of the background update, which
            // runs FixVersionPy again when it finishes.
            FixVersionPy();

            DebugLogger.Warn("[CoreInitializer] STANDALONE WEBVIEW WINDOW MODE | LazyPaneProvider injection skipped");

            // Set only after every step above has returned. An exception jumps to the catch and
            // leaves the flag false, so a later call can redo phase one.
            _initialized = true;
            DebugLogger.Info("[CoreInitializer] ========== INITIALIZATION (phase 1, pre-login) COMPLETED ==========");

            // Fase 2 (buttons, MCP listener, server) runs through an ExternalEvent
            // so that it has a valid UIApplication API context.
            if (hasUser)
            {
                DebugLogger.Info("[CoreInitializer] hasUser=true → queueing InitializePostLogin on an ExternalEvent with UIApplication");
                // A false result from RequestInitialize is only logged; nothing here retries the
                // queueing.
                if (!PostLoginInitializer.RequestInitialize())
                {
                    DebugLogger.Error("[CoreInitializer] hasUser=true but post-login ExternalEvent could not be queued");
                }
            }
            else
            {
                DebugLogger.Info("[CoreInitializer] hasUser=false → fase 2 diferida fins al login via WebView");
            }
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[CoreInitializer] ❌ FATAL ERROR during initialization: {ex.Message}");
            DebugLogger.Error($"[CoreInitializer] StackTrace: {ex.StackTrace}");
            TaskDialog.Show("Core Error", $"Initialization failed:\n\n{ex.Message}\n\nCheck logs for details.");
        }
    }

    public static void ApplyAuthenticatedSessionFromLoader(Assembly loaderAssembly)
    {
        try
        {
            DebugLogger.Info("[CoreInitializer] ApplyAuthenticatedSessionFromLoader called");
            // Reads the loader's AuthenticationManager static members by reflection, since that
            // type lives in another assembly. Missing members simply yield null or false.
            if (loaderAssembly == null)
            {
                DebugLogger.Warn("[CoreInitializer] ApplyAuthenticatedSessionFromLoader: loaderAssembly is null");
                return;
            }

            var authType = loaderAssembly.GetType("GarbeRa.AuthenticationManager");
            if (authType == null)
            {
                DebugLogger.Warn("[CoreInitializer] ApplyAuthenticatedSessionFromLoader: AuthenticationManager not found");
                return;
            }

            var emailProp = authType.GetProperty("CurrentUserEmail", BindingFlags.Public | BindingFlags.Static);
            var uidProp = authType.GetProperty("CurrentUserUid", BindingFlags.Public | BindingFlags.Static);
            var authenticatedProp = authType.GetProperty("IsAuthenticated", BindingFlags.Public | BindingFlags.Static);
            var tokenMethod = authType.GetMethod("GetAuthToken", BindingFlags.Public | BindingFlags.Static);

            string email = emailProp?.GetValue(null) as string;
            string uid = uidProp?.GetValue(null) as string;
            string token = tokenMethod?.Invoke(null, null) as string;
            // A missing IsAuthenticated property counts as not authenticated. A value that is not
            // a bool throws and is caught below.
            bool isAuthenticated = authenticatedProp != null && (bool)authenticatedProp.GetValue(null);

            // All four values are required. With an incomplete session, Core's SharedState is left
            // exactly as it was.
            var sessionIsComplete = isAuthenticated
                && !string.IsNullOrWhiteSpace(email)
                && !string.IsNullOrWhiteSpace(uid)
                && !string.IsNullOrWhiteSpace(token);
            if (!sessionIsComplete)
            {
                DebugLogger.Warn($"[CoreInitializer] ApplyAuthenticatedSessionFromLoader: loader session incomplete | email='{email ?? "<null>"}' uid='{uid ?? "<null>"}' hasToken={!string.IsNullOrEmpty(token)} isAuthenticated={isAuthenticated}");
                return;
            }

            // State is written before the token hook, the workspace sync and the post-login
            // request, because InitializePostLogin aborts unless IsAuthenticated and
            // CurrentUserEmail are already set.
            SharedState.CurrentUserEmail = email;
            SharedState.CurrentUserUid = uid;
            SharedState.AuthToken = token;
            SharedState.IsAuthenticated = true;
            SharedState.LoaderAssembly = loaderAssembly;
            FollowLoaderTokenRefresh(loaderAssembly);
            DebugLogger.Info($"[CoreInitializer] Core SharedState applied from Loader startup restore | email='{email}' uid='{uid}' hasToken={!string.IsNullOrEmpty(token)}");

            // The sync result is ignored, so an empty or unreadable loader cache does not stop
            // phase two from being queued.
            SyncWorkspaceCacheFromLoader(loaderAssembly);
            if (!PostLoginInitializer.RequestInitialize())
            {
                DebugLogger.Error("[CoreInitializer] ApplyAuthenticatedSessionFromLoader failed to queue post-login initialization");
            }
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[CoreInitializer] ApplyAuthenticatedSessionFromLoader error: {ex.GetType().Name}: {ex.Message}");
            DebugLogger.Error($"[CoreInitializer] ApplyAuthenticatedSessionFromLoader stack: {ex.StackTrace}");
        }
    }

    private static bool SyncWorkspaceCacheFromLoader(Assembly loaderAssembly)
    {
        try
        {
            // Copies the loader's workspace objects into Core's WorkspaceInfo by reading
            // properties by name, because the two sides use distinct types from separate
            // assemblies.
            var workspaceManagerType = loaderAssembly.GetType("GarbeRa.Services.WorkspaceManager");
            var cachedWorkspacesProp = workspaceManagerType?.GetProperty("CachedWorkspaces", BindingFlags.Public | BindingFlags.Static);
            var activeWorkspaceProp = workspaceManagerType?.GetProperty("ActiveWorkspaceId", BindingFlags.Public | BindingFlags.Static);

            if (cachedWorkspacesProp == null)
            {
                DebugLogger.Warn("[CoreInitializer] SyncWorkspaceCacheFromLoader: CachedWorkspaces property not found");
                return false;
            }

            var activeWorkspaceId = activeWorkspaceProp?.GetValue(null) as string;
            // A null or non-enumerable value returns false and leaves Core's cache untouched.
            if (!(cachedWorkspacesProp.GetValue(null) is System.Collections.IEnumerable loaderWorkspaces))
            {
                DebugLogger.Info("[CoreInitializer] SyncWorkspaceCacheFromLoader: Loader cache is empty");
                return false;
            }

            var cachedWorkspaces = new System.Collections.Generic.List<GarbeRa.Models.WorkspaceInfo>();
            foreach (var workspace in loaderWorkspaces)
            {
                if (workspace == null)
                    continue;

                var workspaceType = workspace.GetType();
                var workspaceId = workspaceType.GetProperty("WorkspaceId")?.GetValue(workspace)?.ToString();
                // Entries without a non-blank WorkspaceId are skipped and never reach the Core
                // cache.
                if (string.IsNullOrWhiteSpace(workspaceId))
                    continue;

                // Defaults apply for missing data. MemberCount becomes 1 when it is absent or not
                // convertible (for example "3" gives 3, while "abc" gives 1). LastSync stays
                // DateTime.MinValue unless the value is a DateTime.
                var memberCount = 1;
                var memberCountValue = workspaceType.GetProperty("MemberCount")?.GetValue(workspace);
                if (memberCountValue != null)
                {
                    try { memberCount = Convert.ToInt32(memberCountValue); } catch { memberCount = 1; }
                }

                var lastSync = DateTime.MinValue;
                var lastSyncValue = workspaceType.GetProperty("LastSync")?.GetValue(workspace);
                if (lastSyncValue is DateTime parsedLastSync)
                    lastSync = parsedLastSync;

                cachedWorkspaces.Add(new GarbeRa.Models.WorkspaceInfo
                {
                    WorkspaceId = workspaceId,
                    Name = workspaceType.GetProperty("Name")?.GetValue(workspace)?.ToString() ?? workspaceId,
                    Type = workspaceType.GetProperty("Type")?.GetValue(workspace)?.ToString() ?? "team",
                    CurrentUserRole = workspaceType.GetProperty("CurrentUserRole")?.GetValue(workspace)?.ToString() ?? "guest",
                    MemberCount = memberCount,
                    LastSync = lastSync
                });
            }

            // If every entry was skipped, the method returns false and Core's cache is not
            // replaced with an empty list.
            if (cachedWorkspaces.Count == 0)
            {
                DebugLogger.Info("[CoreInitializer] SyncWorkspaceCacheFromLoader: No workspaces in loader cache");
                return false;
            }

            // Replaces Core's cache with the copied list and the loader's active id, which may be
            // null.
            GarbeRa.Services.WorkspaceManager.SetCachedWorkspaces(cachedWorkspaces, activeWorkspaceId);
            DebugLogger.Info($"[CoreInitializer] Core workspace cache synchronized from Loader startup restore | count={cachedWorkspaces.Count} activeId={activeWorkspaceId ?? "<null>"}");
            return true;
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[CoreInitializer] SyncWorkspaceCacheFromLoader error: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Called AFTER successful login - creates buttons and starts services
    /// </summary>
    public static void InitializePostLogin()
    {
        DebugLogger.Info("[CoreInitializer] ========== STARTING POST-LOGIN INITIALIZATION ==========");

        lock (_postLoginLock)
        {
            DebugLogger.Info($"[CoreInitializer] Post-login state initialized={_postLoginInitialized} initializing={_postLoginInitializing}");

            if (_postLoginInitialized)
            {
                DebugLogger.Info("[CoreInitializer] Post-login already done, skipping");
                return;
            }

            if (_postLoginInitializing)
            {
                DebugLogger.Info("[CoreInitializer] Post-login already initializing, skipping duplicate call");
                return;
            }

            // A missing session aborts without setting either flag, so a later call made after
            // login can still proceed.
            if (!SharedState.IsAuthenticated || string.IsNullOrEmpty(SharedState.CurrentUserEmail))
            {
                DebugLogger.Error("[CoreInitializer] InitializePostLogin called without session. Aborting.");
                return;
            }

            // Set before the lock is released. Concurrent callers then see "initializing" and
            // skip, while this call does the work outside the lock.
            _postLoginInitializing = true;
        }

        // The outer try/finally always clears _postLoginInitializing. The inner catch shows a
        // dialog and swallows the error, leaving _postLoginInitialized false so the next request
        // reruns every step from the first.
        try {

        try
        {

            // 1. Create buttons (NOW safe - after login)
            DebugLogger.Info("[CoreInitializer] Creating Core buttons...");
            // The steps run in order, and an exception in any of them skips the remaining steps
            // and the completion flag.
            CreateCoreButtons();
            DebugLogger.Info("[CoreInitializer] Core buttons created");

            // 2. Start MCP Listener automatically
            DebugLogger.Info("[CoreInitializer] Starting MCP listener...");
            MCPListenerCommand.StartMCP(SharedState.CurrentUserEmail);
            DebugLogger.Info("[CoreInitializer] MCP listener started");

            // 3. Start server if not running
            DebugLogger.Info("[CoreInitializer] Starting server...");
            // StartServerIfNotRunning catches its own exceptions and shows its own dialog, so a
            // broker problem does not make post-login initialization fail.
            StartServerIfNotRunning();
            DebugLogger.Info("[CoreInitializer] Server startup complete");

            // 4. Start the resource update in background (skipped if already started)
            StartResourceUpdateInBackground("post-login");

            // Mark as done ONLY after everything succeeds
            lock (_postLoginLock)
            {
                // Reached only when every step above returned without throwing.
                _postLoginInitialized = true;
            }

            DebugLogger.Info("[CoreInitializer] ========== POST-LOGIN INITIALIZATION COMPLETED ==========");
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[CoreInitializer] ❌ ERROR during post-login init: {ex.Message}");
            DebugLogger.Error($"[CoreInitializer] StackTrace: {ex.StackTrace}");
            TaskDialog.Show("Core Error", $"Post-login initialization failed:\n\n{ex.Message}\n\nCheck logs for details.");
        }

        }

        finally
        {
            // Reset flag in both success and failure paths
            // to allow retry if initialization failed
            lock (_postLoginLock)
            {
                _postLoginInitializing = false;
            }
        }
    }

    /// <summary>
    /// Creates GarbeRa buttons in the Revit ribbon
    /// </summary>
    private static void CreateCoreButtons()
    {
        // If SharedState.UiApp is null or of another type, no button is created and nothing is
        // reported.
        UIControlledApplication uiApp = SharedState.UiApp as UIControlledApplication;
        if (uiApp == null) return;

        // Find "Controls" panel created by Loader (no duplication)
        RibbonPanel panel = null;
        try
        {
            // An exception from GetRibbonPanels, such as one for a missing tab, is swallowed. The
            // null panel check below then ends the method without creating a button.
            var panels = uiApp.GetRibbonPanels("GarbeRa");
            panel = panels.FirstOrDefault(p => p.Name == "Controls");
        }
        catch { }

        if (panel == null) return;

        // Revit loads the command class from this assembly's file, so the class-name string passed
        // below must resolve as a type in that assembly.
        string assemblyPath = typeof(CoreInitializer).Assembly.Location;

        // MCP Listener is found by Loader reflection (not CreateButton) so it can control its state.
        var mcpData = new PushButtonData("MCPListener", "Activated",
            assemblyPath, "MCPListenerCommand");
        mcpData.ToolTip = "MCP Listener ACTIVE\nUser: " + SharedState.CurrentUserEmail + "\nClick to stop";
        mcpData.Image = ImageHelper.LoadResource("ribbon-symbol-16x16-on.png");
        mcpData.LargeImage = ImageHelper.LoadResource("ribbon-symbol-32x32-on.png");

        // AddItem returns a RibbonItem; the as-cast keeps it as a PushButton in
        // SharedState.McpButton, and stores null if it is any other item type.
        SharedState.McpButton = panel.AddItem(mcpData) as PushButton;
    }
}
