using Autodesk.Revit.UI;
using GarbeRa;

/// <summary>
/// Holds the ExternalEvent used to run HotKey actions on the Revit API thread.
/// </summary>
public static class HotKeyManager
{
    private static ExternalEvent _hotKeyEvent;
    private static HotKeyExecutor _hotKeyExecutor;
    private static bool _initialized;

    /// <summary>
    /// Initialize the HotKey system. Must run on the Revit API thread.
    /// </summary>
    public static void Initialize()
    {
        // Runs only once; a second call keeps the existing event and executor.
        if (!_initialized)
        {
            DebugLogger.Info("[HotKeyManager] Initializing ExternalEvent...");
            _hotKeyExecutor = new HotKeyExecutor();
            // If Create throws off the API thread, _initialized stays false so a later call can
            // try again.
            _hotKeyEvent = ExternalEvent.Create(_hotKeyExecutor);
            _initialized = true;
            DebugLogger.Info("[HotKeyManager] ExternalEvent created successfully");
        }
    }

    /// <summary>
    /// Returns the ExternalEvent, or null if Initialize has not run.
    /// </summary>
    public static ExternalEvent GetEvent()
    {
        if (_hotKeyEvent == null)
        {
            DebugLogger.Error("[HotKeyManager] GetEvent called but ExternalEvent is NULL!");
        }
        return _hotKeyEvent;
    }
}
