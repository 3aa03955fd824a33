// The game server stand-in for the tests and the console start, not the real server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>
    /// Fun Target: plain rounds that give the client the phases, messages and fields it reads.
    /// A round is betting, then spinning (the number is drawn and shown), then result (stakes on
    /// the number are paid times <see cref="Multiplier"/> into a pending win that the player takes).
    /// Every phase change sends each player its own <c>game:state</c>.
    /// </summary>
    public sealed class FunTargetRounds : IGameRounds
    {
        /// <summary>A winning stake is paid this many times over.</summary>
        public const double Multiplier = 9;
        /// <summary>Bets are refused (BET_LOCKED) when this many seconds or fewer are left to bet, as the client locks.</summary>
        public const double LockSeconds = 10;

        private static readonly string[] BetKeys = { "BetOnZero", "BetOnOne", "BetOnTwo", "BetOnThree", "BetOnFour", "BetOnFive", "BetOnSix", "BetOnSeven", "BetOnEight", "BetOnNine" };

        private sealed class PendingWin
        {
            public double Payout;
            public string SettlementId;
            public double[] Values;
        }

        private readonly object gate = new object();
        private readonly Random random = new Random();
        // The current round's accepted bets, by account token.
        private readonly Dictionary<string, double[]> bets = new Dictionary<string, double[]>(StringComparer.Ordinal);
        // Wins not yet taken, by account token; they outlast the round until the player takes them.
        private readonly Dictionary<string, PendingWin> pendingWins = new Dictionary<string, PendingWin>(StringComparer.Ordinal);
        // The last ten results, oldest first, as { number, roundId }.
        private readonly List<JObject> last10 = new List<JObject>();
        private GameServerHost host;
        private Timer timer;
        private long roundId;
        private string phase = "betting";
        private long bettingDeadlineMs;
        private long phaseDeadlineMs;
        private JObject result;
        private JObject lastResult;
        private int? nextResult;
        private int? nextImage;

        public string GameId => "8";

        /// <summary>Length of the betting phase; longer than the client's 15 s auto-confirm window.</summary>
        public double BettingSeconds { get; set; } = 30;

        /// <summary>Length of the spinning phase; longer than the client's 6 s reveal.</summary>
        public double SpinningSeconds { get; set; } = 8;

        /// <summary>Length of the result phase.</summary>
        public double ResultSeconds { get; set; } = 5;

        /// <summary>The current phase: betting, spinning or result.</summary>
        public string Phase
        {
            get { lock (gate) return phase; }
        }

        /// <summary>The current round's id.</summary>
        public long RoundId
        {
            get { lock (gate) return roundId; }
        }

        /// <summary>For tests: the number (and ball face, 0..3, when given) the next draw gives, instead of random ones.</summary>
        public void SetNextResult(int number, int imageNumber = -1)
        {
            if (number < 0 || number > 9) throw new ArgumentOutOfRangeException(nameof(number));
            if (imageNumber > 3) throw new ArgumentOutOfRangeException(nameof(imageNumber));
            lock (gate)
            {
                nextResult = number;
                nextImage = imageNumber < 0 ? (int?)null : imageNumber;
            }
        }

        /// <summary>For tests: ends the current phase now and starts the next one.</summary>
        public void EndPhase()
        {
            lock (gate) Advance();
        }

        /// <summary>For tests: starts a new betting round now (ending the current one without a draw), with its full betting time.</summary>
        public void StartBetting()
        {
            lock (gate) BeginBetting();
        }

        /// <summary>The last ten drawn numbers, oldest first.</summary>
        public int[] Last10
        {
            get { lock (gate) return last10.Select(entry => (int)entry["number"]).ToArray(); }
        }

        /// <summary>The account's win waiting to be taken, or 0.</summary>
        public double PendingPayout(string token)
        {
            lock (gate) return pendingWins.TryGetValue(token, out var win) ? win.Payout : 0;
        }

        public void Attach(GameServerHost host)
        {
            this.host = host;
            lock (gate)
            {
                // A running game has a history: ten earlier draws.
                for (var i = 0; i < 10; i++) last10.Add(new JObject { ["number"] = random.Next(10), ["roundId"] = i + 1 });
                roundId = 10;
                BeginBetting();
            }
            timer = new Timer(_ => Tick(), null, 100, 100);
        }

        public void Stop()
        {
            timer?.Dispose();
        }

        public void MapEndpoints(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapGet("/user/games/funtarget/state", (RequestDelegate)GetStateAsync);
        }

        public void Handle(GameConnection connection, string command, JObject payload, string requestId)
        {
            var token = connection.Token;
            switch (command)
            {
                case "request-state":
                    lock (gate) connection.Emit("game:state", StateMessage(token));
                    connection.CommandAck(requestId, 200);
                    break;
                case "place-bet":
                    PlaceBet(connection, token, payload, requestId);
                    break;
                case "take":
                    Take(connection, token, requestId);
                    break;
                default:
                    connection.CommandAck(requestId, 400, new JObject { ["code"] = "UNKNOWN_COMMAND" }, "Unknown command: " + command);
                    break;
            }
        }

        private void PlaceBet(GameConnection connection, string token, JObject payload, string requestId)
        {
            var values = new double[10];
            for (var i = 0; i < BetKeys.Length; i++)
            {
                var value = payload[BetKeys[i]];
                if (value == null) continue;
                if ((value.Type != JTokenType.Integer && value.Type != JTokenType.Float) || (double)value < 0)
                {
                    Refuse(connection, requestId, 400, "INVALID_BET", "Invalid bet on " + BetKeys[i]);
                    return;
                }
                values[i] = (double)value;
            }
            var total = values.Sum();
            lock (gate)
            {
                if (total <= 0)
                {
                    Refuse(connection, requestId, 400, "INVALID_BET", "No stake");
                    return;
                }
                if (phase != "betting" || bettingDeadlineMs - Now() <= LockSeconds * 1000)
                {
                    Refuse(connection, requestId, 409, "BET_LOCKED", "Bets are locked");
                    return;
                }
                if (bets.ContainsKey(token))
                {
                    Refuse(connection, requestId, 409, "BET_ALREADY_PLACED", "A bet is already placed this round");
                    return;
                }
                if (!connection.TryDebit(total, out var balance))
                {
                    Refuse(connection, requestId, 400, "INSUFFICIENT_BALANCE", "Insufficient balance");
                    return;
                }
                bets[token] = values;
                var data = new JObject { ["balance"] = balance, ["roundId"] = roundId, ["values"] = new JArray(values) };
                connection.CommandAck(requestId, 200, data);
                connection.GameEvent(GameId, "place-bet", data);
            }
        }

        private void Take(GameConnection connection, string token, string requestId)
        {
            lock (gate)
            {
                if (!pendingWins.TryGetValue(token, out var win))
                {
                    Refuse(connection, requestId, 409, "NOTHING_TO_TAKE", "No win to take");
                    return;
                }
                pendingWins.Remove(token);
                var balance = connection.Credit(win.Payout);
                var data = new JObject { ["balance"] = balance, ["payout"] = win.Payout, ["settlementId"] = win.SettlementId };
                connection.CommandAck(requestId, 200, data);
                connection.GameEvent(GameId, "take", data);
            }
        }

        private static void Refuse(GameConnection connection, string requestId, int status, string code, string message)
        {
            connection.CommandAck(requestId, status, new JObject { ["code"] = code }, message);
        }

        private async Task GetStateAsync(HttpContext context)
        {
            var token = GameServerHost.BearerToken(context.Request);
            if (token == null)
            {
                await GameServerHost.WriteJsonAsync(context, 401, new JObject { ["status"] = 401, ["message"] = "Unauthorized" });
                return;
            }
            JObject state;
            lock (gate) state = State(token);
            await GameServerHost.WriteJsonAsync(context, 200, new JObject { ["status"] = 200, ["data"] = state });
        }

        private void Tick()
        {
            lock (gate)
            {
                if (Now() >= phaseDeadlineMs) Advance();
            }
        }

        /// <summary>Moves to the next phase; the caller holds the lock.</summary>
        private void Advance()
        {
            switch (phase)
            {
                case "betting": BeginSpinning(); break;
                case "spinning": BeginResult(); break;
                default: BeginBetting(); break;
            }
        }

        private void BeginBetting()
        {
            roundId++;
            phase = "betting";
            bets.Clear();
            result = null;
            bettingDeadlineMs = Now() + (long)(BettingSeconds * 1000);
            phaseDeadlineMs = bettingDeadlineMs;
            SendStates();
        }

        private void BeginSpinning()
        {
            phase = "spinning";
            var number = nextResult ?? random.Next(10);
            var image = nextImage ?? random.Next(4);
            nextResult = null;
            nextImage = null;
            result = new JObject
            {
                ["roundId"] = roundId,
                ["number"] = number,
                ["imageNumber"] = image,
                ["multiplier"] = Multiplier
            };
            // Betting ended now, even when a test ended it early.
            bettingDeadlineMs = Math.Min(bettingDeadlineMs, Now());
            phaseDeadlineMs = Now() + (long)(SpinningSeconds * 1000);
            SendStates();
        }

        private void BeginResult()
        {
            phase = "result";
            var number = (int)result["number"];
            foreach (var bet in bets)
            {
                var payout = bet.Value[number] * Multiplier;
                if (payout <= 0) continue;
                if (!pendingWins.TryGetValue(bet.Key, out var win)) pendingWins[bet.Key] = win = new PendingWin();
                // An earlier win not yet taken is added to, so nothing won is lost.
                win.Payout += payout;
                win.SettlementId = GameId + "-" + roundId.ToString(CultureInfo.InvariantCulture);
                win.Values = bet.Value;
            }
            last10.Add(new JObject { ["number"] = number, ["roundId"] = roundId });
            if (last10.Count > 10) last10.RemoveAt(0);
            lastResult = (JObject)result.DeepClone();
            phaseDeadlineMs = Now() + (long)(ResultSeconds * 1000);
            SendStates();
        }

        private void SendStates()
        {
            if (host == null) return;
            foreach (var player in host.Players(GameId))
            {
                var token = player.Token;
                if (token != null) player.Emit("game:state", StateMessage(token));
            }
        }

        private JObject StateMessage(string token)
        {
            return new JObject { ["gameId"] = GameId, ["payload"] = State(token) };
        }

        /// <summary>The state as this account sees it; the caller holds the lock.</summary>
        private JObject State(string token)
        {
            var state = new JObject
            {
                ["gameId"] = GameId,
                ["roundId"] = roundId,
                ["phase"] = phase,
                ["roundTimerDeadlineMs"] = bettingDeadlineMs,
                ["serverTimeMs"] = Now(),
                ["last10"] = new JArray(last10.Select(entry => entry.DeepClone()))
            };
            if (result != null)
            {
                var shown = (JObject)result.DeepClone();
                if (phase == "result")
                {
                    var stake = token != null && bets.TryGetValue(token, out var values) ? values[(int)result["number"]] : 0;
                    shown["payout"] = stake * Multiplier;
                }
                state["result"] = shown;
            }
            if (lastResult != null) state["lastResult"] = lastResult.DeepClone();
            if (token != null && bets.TryGetValue(token, out var bet))
                state["bet"] = new JObject { ["values"] = new JArray(bet), ["confirmed"] = true };
            if (token != null && pendingWins.TryGetValue(token, out var win))
            {
                var metadata = new JObject { ["values"] = new JArray(win.Values) };
                state["pendingWin"] = new JObject
                {
                    ["payout"] = win.Payout,
                    ["settlementId"] = win.SettlementId,
                    ["metadata"] = metadata,
                    ["settlements"] = new JArray(new JObject { ["settlementId"] = win.SettlementId, ["payout"] = win.Payout, ["metadata"] = metadata.DeepClone() })
                };
            }
            return state;
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
