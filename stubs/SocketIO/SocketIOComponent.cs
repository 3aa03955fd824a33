// Stand-in for the outside Unity socket.io client that the game's files use: the members they call,
// handing on to the SocketIOClient package for the real connection. Messages arrive on the
// package's threads and are handed to the handlers on the frame loop, as the Unity client does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using SocketIOClient;
using SocketIOClient.Common;
using UnityEngine;

namespace SocketIO
{
    /// <summary>JSON text of an event's argument.</summary>
    public class JSONObject
    {
        private readonly string json;
        public JSONObject(string json) { this.json = json; }
        public override string ToString() { return json; }
    }

    /// <summary>A received event: its name and its first argument.</summary>
    public class SocketIOEvent
    {
        public SocketIOEvent(string name, JSONObject data) { this.name = name; this.data = data; }
        public string name { get; set; }
        public JSONObject data { get; set; }
    }

    /// <summary>The socket: connects to url at Start and keeps a list of handlers per event name.</summary>
    public class SocketIOComponent : MonoBehaviour
    {
        public static SocketIOComponent instance;

        /// <summary>The server's address, http://host:port (a ws:// address or a /socket.io/ path is accepted too).</summary>
        public string url = "http://127.0.0.1:5080";
        public bool autoConnect = true;

        private readonly Dictionary<string, List<Action<SocketIOEvent>>> handlers = new Dictionary<string, List<Action<SocketIOEvent>>>(StringComparer.Ordinal);
        private readonly ConcurrentQueue<SocketIOEvent> received = new ConcurrentQueue<SocketIOEvent>();
        private SocketIOClient.SocketIO client;

        public bool IsConnected { get; private set; }
        public bool IsInitialized { get; private set; }

        private void Awake()
        {
            instance = this;
            IsInitialized = true;
        }

        private void Start()
        {
            if (autoConnect) Connect();
        }

        /// <summary>Opens the connection over WebSocket; the package reconnects by itself.</summary>
        public void Connect()
        {
            if (client != null) return;
            var address = new UriBuilder(url.Replace("ws://", "http://").Replace("wss://", "https://")) { Path = string.Empty, Query = string.Empty }.Uri;
            client = new SocketIOClient.SocketIO(address, new SocketIOOptions { Transport = TransportProtocol.WebSocket, EIO = EngineIO.V4 });
            client.OnConnected += (_, __) => received.Enqueue(new SocketIOEvent("connect", null));
            client.OnDisconnected += (_, __) => received.Enqueue(new SocketIOEvent("disconnect", null));
            client.OnAny((name, context) =>
            {
                string json = context.GetValue<JsonElement>(0).GetRawText();
                received.Enqueue(new SocketIOEvent(name, new JSONObject(json)));
                return Task.CompletedTask;
            });
            client.ConnectAsync().ContinueWith(t =>
            {
                if (t.IsFaulted) Debug.LogWarning("[SocketIO] connect failed: " + t.Exception?.GetBaseException().Message);
            });
        }

        public void Close()
        {
            SocketIOClient.SocketIO old = client;
            client = null;
            IsConnected = false;
            if (old != null) Task.Run(async () => { try { await old.DisconnectAsync(); } catch (Exception) { } old.Dispose(); });
        }

        public void On(string ev, Action<SocketIOEvent> callback)
        {
            if (!handlers.TryGetValue(ev, out List<Action<SocketIOEvent>> list)) handlers[ev] = list = new List<Action<SocketIOEvent>>();
            list.Add(callback);
        }

        /// <summary>Removes one handler equal to the one given (same target and method).</summary>
        public void Off(string ev, Action<SocketIOEvent> callback)
        {
            if (handlers.TryGetValue(ev, out List<Action<SocketIOEvent>> list)) list.Remove(callback);
        }

        /// <summary>Sends the event with the JSON object as its one argument.</summary>
        public void Emit(string ev, JSONObject data)
        {
            if (client == null || !IsConnected) return;
            object[] args = data == null ? new object[0] : new object[] { JsonDocument.Parse(data.ToString()).RootElement };
            client.EmitAsync(ev, args).ContinueWith(t =>
            {
                if (t.IsFaulted) Debug.LogWarning("[SocketIO] emit " + ev + " failed: " + t.Exception?.GetBaseException().Message);
            });
        }

        private void Update()
        {
            while (received.TryDequeue(out SocketIOEvent e))
            {
                if (e.name == "connect") IsConnected = true;
                else if (e.name == "disconnect") IsConnected = false;
                if (!handlers.TryGetValue(e.name, out List<Action<SocketIOEvent>> list)) continue;
                // Over a copy: handlers add and remove handlers.
                foreach (Action<SocketIOEvent> handler in list.ToArray())
                {
                    try { handler(e); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
            Close();
        }
    }
}
