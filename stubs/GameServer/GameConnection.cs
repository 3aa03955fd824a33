// The game server stand-in for the tests and the console start, not the real server.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>
    /// One client: an Engine.IO v4 / Socket.IO v5 connection over a WebSocket, default namespace
    /// only, with its session state (account token, session id, registered game).
    /// </summary>
    public sealed class GameConnection
    {
        /// <summary>Engine.IO ping interval sent in the open packet, in milliseconds.</summary>
        public const int PingInterval = 25000;
        /// <summary>Engine.IO ping timeout sent in the open packet, in milliseconds.</summary>
        public const int PingTimeout = 20000;
        /// <summary>Largest message accepted, as announced in the open packet.</summary>
        public const int MaxPayload = 1000000;

        private readonly WebSocket socket;
        private readonly GameServerHost host;
        // Every write goes through this queue and one send loop, because a WebSocket allows only
        // one send at a time and Emit is called from receive loops and round timers alike.
        private readonly Channel<string> outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        private long lastSeen = Environment.TickCount64;
        private bool namespaceConnected;

        internal GameConnection(GameServerHost host, WebSocket socket)
        {
            this.host = host;
            this.socket = socket;
        }

        /// <summary>The Engine.IO session id of this connection.</summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");

        /// <summary>The host this connection belongs to.</summary>
        public GameServerHost Host => host;

        /// <summary>The authenticated account's token (its key in <see cref="GameServerHost.Wallet"/>), or null.</summary>
        public string Token { get; internal set; }

        /// <summary>The session id of the current authentication, or null.</summary>
        public string SessionId { get; internal set; }

        /// <summary>The registered game id, or null.</summary>
        public string GameId { get; internal set; }

        /// <summary>The device id sent with the authentication.</summary>
        public string DeviceId { get; internal set; }

        /// <summary>True while the connection holds an authenticated session.</summary>
        public bool IsAuthenticated => Token != null;

        /// <summary>True until the connection closes.</summary>
        public bool IsOpen => !closing.IsCancellationRequested;

        /// <summary>Sends a Socket.IO event with one JSON object argument. Does nothing once closed.</summary>
        public void Emit(string eventName, JObject data)
        {
            // Written by hand rather than through a JArray, which would take the object as its
            // child and so make modules' later use of it copy or fail.
            Send("42[" + JsonConvert.ToString(eventName) + "," + (data ?? new JObject()).ToString(Formatting.None) + "]");
        }

        /// <summary>Sends <c>game:event</c> {gameId, event, payload}: a command's result or a round's news.</summary>
        public void GameEvent(string gameId, string name, JObject payload)
        {
            Emit("game:event", new JObject { ["gameId"] = gameId, ["event"] = name, ["payload"] = payload });
        }

        /// <summary>
        /// Answers a <c>game:command</c>: <c>game:command:ack</c> with status, gameId, requestId,
        /// and data and message when given.
        /// </summary>
        public void CommandAck(string requestId, int status, JObject data = null, string message = null)
        {
            var ack = new JObject { ["status"] = status, ["gameId"] = GameId, ["requestId"] = requestId };
            if (data != null) ack["data"] = data;
            if (message != null) ack["message"] = message;
            Emit("game:command:ack", ack);
        }

        /// <summary>The account's balance; 0 when not authenticated.</summary>
        public double Balance
        {
            get { var token = Token; return token == null ? 0 : host.Wallet.Balance(token); }
        }

        /// <summary>Debits the account if its balance covers the amount; false when not authenticated.</summary>
        public bool TryDebit(double amount, out double balance)
        {
            var token = Token;
            balance = 0;
            return token != null && host.Wallet.TryDebit(token, amount, out balance);
        }

        /// <summary>
        /// Credits the account and returns its new balance. A settlement after the session was
        /// lost should credit the token kept at bet time through <see cref="GameServerHost.Wallet"/>.
        /// </summary>
        public double Credit(double amount)
        {
            var token = Token;
            return token == null ? 0 : host.Wallet.Credit(token, amount);
        }

        /// <summary>
        /// Disconnects the client the way a Socket.IO server does, so it does not reconnect.
        /// The session ends at once (the game gets <see cref="IGameRounds.Left"/>).
        /// </summary>
        public void Close()
        {
            // "41" tells the client the server disconnected it; then the WebSocket closes.
            Send("41");
            outbox.Writer.TryComplete();
            // The session and game registration end now, not when the socket is finally gone,
            // so the game's next broadcast already leaves this player out.
            host.EndSession(this);
            // A client that never answers the close frame is dropped.
            closing.CancelAfter(2000);
        }

        internal void Abort()
        {
            closing.Cancel();
        }

        private void Send(string packet)
        {
            outbox.Writer.TryWrite(packet);
        }

        internal async Task RunAsync()
        {
            var open = new JObject
            {
                ["sid"] = Id,
                ["upgrades"] = new JArray(),
                ["pingInterval"] = PingInterval,
                ["pingTimeout"] = PingTimeout,
                ["maxPayload"] = MaxPayload
            };
            Send("0" + open.ToString(Formatting.None));
            var sender = SendLoopAsync(closing.Token);
            var pinger = PingLoopAsync(closing.Token);
            try
            {
                await ReceiveLoopAsync(closing.Token);
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
            finally
            {
                outbox.Writer.TryComplete();
                // Let the send loop flush and send its close frame, then stop everything.
                await Task.WhenAny(sender, Task.Delay(2000));
                closing.Cancel();
                await Task.WhenAll(sender, pinger);
                host.Disconnected(this);
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken cancel)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
                if (message.Length > MaxPayload) return;
                if (!result.EndOfMessage) continue;
                Interlocked.Exchange(ref lastSeen, Environment.TickCount64);
                // Binary frames would be Socket.IO attachments, which this stand-in does not use.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    if (!OnPacket(text)) return;
                }
                message.SetLength(0);
            }
        }

        private async Task SendLoopAsync(CancellationToken cancel)
        {
            try
            {
                await foreach (var packet in outbox.Reader.ReadAllAsync(cancel))
                {
                    var bytes = Encoding.UTF8.GetBytes(packet);
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel);
                }
                if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancel);
                }
            }
            catch (OperationCanceledException) { }
            catch (WebSocketException) { }
            catch (ObjectDisposedException) { }
        }

        private async Task PingLoopAsync(CancellationToken cancel)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(PingInterval, cancel);
                    // A client that answered none of the last ping within the timeout is gone.
                    if (Environment.TickCount64 - Interlocked.Read(ref lastSeen) > PingInterval + PingTimeout)
                    {
                        Abort();
                        return;
                    }
                    Send("2");
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>Handles one Engine.IO packet; false closes the connection.</summary>
        private bool OnPacket(string text)
        {
            if (text.Length == 0) return true;
            switch (text[0])
            {
                case '1': // engine close
                    return false;
                case '2': // a client-side ping (Engine.IO v3 habit, or a probe): answer in kind
                    Send("3" + text.Substring(1));
                    return true;
                case '3': // pong to our ping; lastSeen is already updated
                    return true;
                case '4':
                    return OnSocketIoPacket(text);
                default:
                    return true;
            }
        }

        /// <summary>Socket.IO packet: 4, type digit, optional "/nsp,", optional ack id, JSON.</summary>
        private bool OnSocketIoPacket(string text)
        {
            if (text.Length < 2) return true;
            var type = text[1];
            var i = 2;
            var nsp = "/";
            if (i < text.Length && text[i] == '/')
            {
                var comma = text.IndexOf(',', i);
                nsp = comma < 0 ? text.Substring(i) : text.Substring(i, comma - i);
                i = comma < 0 ? text.Length : comma + 1;
            }
            // Ack ids are skipped: the game's events never ask for an acknowledgement.
            while (i < text.Length && char.IsDigit(text[i])) i++;
            var json = text.Substring(i);

            switch (type)
            {
                case '0': // namespace connect
                    if (nsp != "/")
                    {
                        Send("44" + nsp + "," + new JObject { ["message"] = "Invalid namespace" }.ToString(Formatting.None));
                        return true;
                    }
                    namespaceConnected = true;
                    Send("40" + new JObject { ["sid"] = Guid.NewGuid().ToString("N") }.ToString(Formatting.None));
                    return true;
                case '1': // namespace disconnect: only one namespace, so the connection ends
                    return nsp != "/";
                case '2': // event
                    if (!namespaceConnected || nsp != "/") return true;
                    JArray args;
                    try { args = JArray.Parse(json); }
                    catch (JsonException) { return true; }
                    if (args.Count == 0 || args[0].Type != JTokenType.String) return true;
                    host.OnEvent(this, (string)args[0], args.Count > 1 ? args[1] as JObject : null);
                    return true;
                default:
                    return true;
            }
        }
    }
}
