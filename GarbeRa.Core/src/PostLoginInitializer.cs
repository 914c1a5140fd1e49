using System;
using Autodesk.Revit.UI;
using GarbeRa;

/// <summary>
/// Creates the ExternalEvent used to run the post-login initialization on the Revit main API thread.
/// </summary>
public static class PostLoginInitializer
{
    /// <summary>
    /// ExternalEvent.Create only works on the Revit API thread, so the event is built once there
    /// and kept for the life of the session; other threads may only raise it.
    /// </summary>
    private static ExternalEvent _externalEvent;
    private static PostLoginInitializerHandler _handler;

    /// <summary>
    /// Must be called from the Revit main API thread. Creates the ExternalEvent that
    /// later allows other threads to trigger InitializePostLogin on the API thread.
    /// </summary>
    public static void EnsureExternalEventCreated()
    {
        // Both fields must be set to skip; if an earlier attempt created the handler but Create
        // threw, the next call retries just the event.
        if (_handler != null && _externalEvent != null)
        {
            DebugLogger.Info("[PostLoginInitializer] EnsureExternalEventCreated: already created");
            return;
        }

        DebugLogger.Info($"[PostLoginInitializer] EnsureExternalEventCreated called (threadId={System.Threading.Thread.CurrentThread.ManagedThreadId})");
        try
        {
            // The handler is kept in a field next to the event, so the same instance serves every
            // raise.
            if (_handler == null) _handler = new PostLoginInitializerHandler();
            if (_externalEvent == null) _externalEvent = ExternalEvent.Create(_handler);
            DebugLogger.Info("[PostLoginInitializer] EnsureExternalEventCreated: OK");
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[PostLoginInitializer] EnsureExternalEventCreated FAILED: {ex.GetType().Name}: {ex.Message}");
            DebugLogger.Error($"[PostLoginInitializer] StackTrace: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Safe to call from any thread. Triggers InitializePostLogin on the Revit API thread.
    /// Returns true if the event was accepted.
    /// </summary>
    public static bool RequestInitialize()
    {
        // A call made before creation, or after a failed creation, returns false rather than
        // throwing.
        if (_externalEvent == null)
        {
            DebugLogger.Error("[PostLoginInitializer] RequestInitialize called before ExternalEvent creation");
            return false;
        }

        try
        {
            var result = _externalEvent.Raise();
            DebugLogger.Info($"[PostLoginInitializer] ExternalEvent.Raise() -> {result}");
            // Pending counts as failure here, unlike TriggerExecution, so a second request while
            // one is queued reports false.
            return result == ExternalEventRequest.Accepted;
        }
        catch (Exception ex)
        {
            DebugLogger.Error($"[PostLoginInitializer] RequestInitialize FAILED: {ex.GetType().Name}: {ex.Message}");
            DebugLogger.Error($"[PostLoginInitializer] StackTrace: {ex.StackTrace}");
            return false;
        }
    }

    // -------------------------------------------------------------------------
    // ExternalEvent handler — runs on the Revit main API thread
    // -------------------------------------------------------------------------

    private class PostLoginInitializerHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            try
            {
                // Refresh the cached UIApplication while on a valid API-thread context.
                DebugLogger.Info($"[PostLoginInitializer] Execute on API thread (threadId={System.Threading.Thread.CurrentThread.ManagedThreadId})");
                // SetCurrentUIApplication runs first so the cached UIApplication and Idling
                // subscription exist before InitializePostLogin runs.
                MCPListenerCommand.SetCurrentUIApplication(app);
                CoreInitializer.InitializePostLogin();
            }
            catch (Exception ex)
            {
                DebugLogger.Error($"[PostLoginInitializer] Execute FAILED: {ex.GetType().Name}: {ex.Message}");
                DebugLogger.Error($"[PostLoginInitializer] StackTrace: {ex.StackTrace}");
            }
        }

        public string GetName()
        {
            return "PostLoginInitializer";
        }
    }
}
