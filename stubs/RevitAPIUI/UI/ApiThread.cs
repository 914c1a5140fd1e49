// Stand-in for the Revit API (RevitAPIUI.dll), written from GarbeRa's own calls only; not Autodesk's code.
// Stand-in only (Revit has no such class): the one thread that plays Revit's API thread. It runs the
// handlers of raised ExternalEvents with the running UIApplication, catching and writing out what
// they throw as Revit does, and raises UIApplication.Idling about every 100 ms while idle.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Autodesk.Revit.UI;

public static class ApiThread
{
    private static readonly object _lock = new object();
    private static readonly Queue<ExternalEvent> _queue = new Queue<ExternalEvent>();
    private static UIApplication _application;
    private static Thread _thread;
    private static bool _executing;

    /// <summary>The running UIApplication handed to every handler (a default one until set).</summary>
    public static UIApplication Application
    {
        get
        {
            lock (_lock)
            {
                return _application ??= new UIApplication(new ApplicationServices.Application());
            }
        }
        set
        {
            lock (_lock)
            {
                _application = value;
                EnsureStarted();
            }
        }
    }

    /// <summary>Waits until nothing is queued or executing; false if the timeout passed first.</summary>
    public static bool WaitForIdle(TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        lock (_lock)
        {
            while (_queue.Count > 0 || _executing)
            {
                var left = timeout - watch.Elapsed;
                if (left <= TimeSpan.Zero) return false;
                Monitor.Wait(_lock, left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1));
            }
            return true;
        }
    }

    internal static ExternalEventRequest Enqueue(ExternalEvent externalEvent)
    {
        lock (_lock)
        {
            if (externalEvent.IsQueued) return ExternalEventRequest.Pending;
            externalEvent.IsQueued = true;
            _queue.Enqueue(externalEvent);
            EnsureStarted();
            Monitor.PulseAll(_lock);
            return ExternalEventRequest.Accepted;
        }
    }

    private static void EnsureStarted()
    {
        if (_thread != null) return;
        _thread = new Thread(Run) { IsBackground = true, Name = "Revit API thread (stand-in)" };
        _thread.Start();
    }

    private static void Run()
    {
        var sinceIdling = Stopwatch.StartNew();
        while (true)
        {
            ExternalEvent next = null;
            lock (_lock)
            {
                if (_queue.Count == 0)
                {
                    var wait = 100 - (int)sinceIdling.ElapsedMilliseconds;
                    if (wait > 0) Monitor.Wait(_lock, wait);
                }
                if (_queue.Count > 0)
                {
                    next = _queue.Dequeue();
                    next.IsQueued = false;
                    _executing = true;
                }
            }

            var app = Application;
            if (next != null)
            {
                try
                {
                    next.Handler.Execute(app);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[Revit stand-in] External event handler '" + SafeName(next.Handler) + "' threw " + ex);
                }
                finally
                {
                    lock (_lock)
                    {
                        _executing = false;
                        Monitor.PulseAll(_lock);
                    }
                }
            }
            else if (sinceIdling.ElapsedMilliseconds >= 100)
            {
                sinceIdling.Restart();
                try
                {
                    app.RaiseIdling();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[Revit stand-in] Idling handler threw " + ex);
                }
            }
        }
    }

    private static string SafeName(IExternalEventHandler handler)
    {
        try { return handler.GetName(); } catch { return handler.GetType().Name; }
    }
}
