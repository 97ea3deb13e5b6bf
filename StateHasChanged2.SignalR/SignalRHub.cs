/*
 * Tracks live SignalR connections in a static dictionary keyed by connection id, so code outside a
 * hub call can reach clients. Each connection is added with no user data on connect and is bound
 * to a user and session later through SetConnection. The constructor stores the hub context in a
 * static field, and NotifyProgress uses it to push progress events to every tracked connection.
 * Nothing is sent until at least one hub instance has been constructed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using static StateHasChanged2.Utils.Utils;
using Microsoft.AspNetCore.SignalR;


namespace StateHasChanged2.SignalR
{
    public class SignalRHub : Hub
    {
        /// <summary>
        /// Static so the map is shared across hub instances. The value stays null from connect
        /// until SetConnection binds the connection.
        /// </summary>
        public static ConcurrentDictionary<string, SessionInfo> Connections = new ConcurrentDictionary<string, SessionInfo>();

        /// <summary>
        /// Overwritten by every hub construction. It remains null before the first one, which
        /// NotifyProgress checks.
        /// </summary>
        private static IHubContext<SignalRHub> m_hubContext;

        public class SessionInfo
        {
            public Guid UserId { get; set; }
            public Guid SessionId { get; set; }

            public SessionInfo(Guid userId, Guid sessionId)
            {
                UserId = userId;
                SessionId = sessionId;
            }
        }
        public SignalRHub(IHubContext<SignalRHub> hubContext)
        {
            m_hubContext = hubContext;
        }

        #region Helper methods
        /// <summary>
        /// Linear scan that returns the first matching key, or "" when none matches. Entries with a
        /// null value compare as null, so they never match.
        /// </summary>
        private static string GetSessionConnectionId(Guid sessionId)
        {
            foreach (var kv in Connections)
            {
                if (kv.Value?.SessionId == sessionId)
                    return kv.Key;
            }
            return "";
        }

        private static List<string> GetUserConnections(Guid userId)
        {
            List<string> userConnections = new List<string>();

            foreach (var kv in Connections)
            {
                if (kv.Value?.UserId == userId)
                    userConnections.Add(kv.Key);
            }

            return userConnections;
        }

        /// <summary>
        /// Returns every key, including connections that are not yet bound to a user.
        /// </summary>
        private static List<string> GetUserConnections()
        {
            List<string> userConnections = new List<string>();

            foreach (var kv in Connections)
            {
                userConnections.Add(kv.Key);
            }

            return userConnections;
        }
        #endregion

        public async Task SendMessage(string user, string message)
        {
            await Clients.All.SendAsync("ReceiveMessage", user, message);
        }

        public override Task OnConnectedAsync()
        {
            // TryAdd leaves an existing entry untouched if SetConnection already stored one for
            // this id.
            Connections.TryAdd(Context.ConnectionId, null);
            Clients.Caller.SendAsync("Connected", Context.ConnectionId);
            return base.OnConnectedAsync();
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            Connections.TryRemove(Context.ConnectionId, out _);
            Clients.Caller.SendAsync("Disconnected", Context.ConnectionId);
            return base.OnDisconnectedAsync(exception);
        }

        #region Static methods
        public static void SetConnection(string connectionId, Guid userId, Guid sessionId)
        {
            // The indexer adds a new entry or replaces an existing one.
            Connections[connectionId] = new SessionInfo(userId, sessionId);
        }

        public static void RemoveConnection(string connectionId)
        {
            Connections.TryRemove(connectionId, out _);
        }

        public static void NotifyProgress(Utils.Utils.ProgressEventArgs e)
        {
            if (m_hubContext == null)
                return;

            var connections = GetUserConnections();
            // Iterates over a copied list of keys, so concurrent connects or disconnects do not
            // affect this loop.
            foreach (var connection in connections)
                m_hubContext.Clients.Client(connection).SendAsync("Progress", e);
        }
        #endregion
    }
}
