using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GarbeRa.Services
{
    /// <summary>
    /// Polls the backend for the signed-in user's pending workspace invites (GET /v1/invites)
    /// and raises OnNotification for the banner when an invite not yet announced shows up.
    /// Accepting goes through WorkspaceManager.AcceptPendingInvitesAsync; dismissing keeps the
    /// current invites quiet until a new one arrives.
    /// </summary>
    public static class WorkspaceNotificationListener
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
        private static readonly object _lock = new object();
        // Invites the banner has shown, and those the user dismissed (never shown again).
        private static readonly HashSet<string> _announcedInviteIds = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _dismissedInviteIds = new HashSet<string>(StringComparer.Ordinal);
        private static List<string> _pendingInviteIds = new List<string>();
        private static CancellationTokenSource _cts;

        public static event Action<string> OnNotification;

        public static void Start()
        {
            lock (_lock)
            {
                if (_cts != null)
                    return;
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                Task.Run(() => PollLoopAsync(token));
            }
            DebugLogger.Info("[WorkspaceNotificationListener] Started");
        }

        public static void Stop()
        {
            lock (_lock)
            {
                if (_cts == null)
                    return;
                _cts.Cancel();
                _cts = null;
                _announcedInviteIds.Clear();
                _dismissedInviteIds.Clear();
                _pendingInviteIds = new List<string>();
            }
            DebugLogger.Info("[WorkspaceNotificationListener] Stopped");
        }

        public static async Task AcceptAllInvitesAsync()
        {
            await WorkspaceManager.AcceptPendingInvitesAsync(SharedState.CurrentUserEmail);
            lock (_lock)
            {
                _pendingInviteIds = new List<string>();
            }
            DebugLogger.Info("[WorkspaceNotificationListener] Pending invites accepted");
        }

        public static void DismissNotification()
        {
            lock (_lock)
            {
                _dismissedInviteIds.UnionWith(_pendingInviteIds);
            }
            DebugLogger.Info("[WorkspaceNotificationListener] Notification dismissed");
        }

        private static async Task PollLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (SharedState.IsAuthenticated && !string.IsNullOrWhiteSpace(SharedState.AuthToken))
                        await CheckInvitesAsync(token);
                }
                catch (Exception ex)
                {
                    DebugLogger.Warn($"[WorkspaceNotificationListener] Invite check failed: {ex.GetType().Name}: {ex.Message}");
                }

                try { await Task.Delay(PollInterval, token); }
                catch (TaskCanceledException) { break; }
            }
        }

        private static async Task CheckInvitesAsync(CancellationToken token)
        {
            JObject response = await BackendApiClient.RequestAsync("GET", "/v1/invites");
            var inviteIds = (response?["invites"] as JArray)?.OfType<JObject>()
                .Select(i => (string)i["id"])
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList() ?? new List<string>();

            string message = null;
            lock (_lock)
            {
                if (token.IsCancellationRequested)
                    return;
                _pendingInviteIds = inviteIds;
                var shown = inviteIds.Where(id => !_dismissedInviteIds.Contains(id)).ToList();
                // Announced again only when a new invite joins the ones still shown.
                if (shown.Any(id => !_announcedInviteIds.Contains(id)))
                {
                    _announcedInviteIds.UnionWith(shown);
                    message = shown.Count == 1
                        ? "You have been invited to a workspace."
                        : $"You have {shown.Count} pending workspace invitations.";
                }
            }

            if (message != null)
            {
                DebugLogger.Info($"[WorkspaceNotificationListener] {message}");
                OnNotification?.Invoke(message);
            }
        }
    }
}
