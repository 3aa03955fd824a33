// The game server stand-in for the tests and the console start, not the real server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>
    /// Fun Roulette (game "7"), an American wheel whose pocket 37 stands for "00": plain rounds of
    /// betting, spinning and result that give the client the phases, messages and fields it reads.
    /// The result is drawn at random when the spin starts, unless a test set it. A bet names a target
    /// ("straight:17", "split:1-4", "column:2", "red", …); it pays its stake times 36 divided by the
    /// count of numbers it covers when one of them wins (a straight 36×, an even-money bet 2×). Stakes
    /// are debited when placed; a win waits, in every snapshot, until the player takes it.
    /// </summary>
    public sealed class FunRouletteRounds : IGameRounds
    {
        /// <summary>The pocket that stands for "00".</summary>
        public const int DoubleZero = 37;
        /// <summary>Most that one target may hold in a round, as the client allows.</summary>
        public const double MaximumPerTarget = 5000;
        private const int HistoryLength = 20;

        private static readonly HashSet<int> Red = new HashSet<int> { 1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36 };
        private static readonly Dictionary<string, int> InsideCounts = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["straight"] = 1, ["split"] = 2, ["street"] = 3, ["trio"] = 3, ["corner"] = 4, ["basket"] = 5, ["sixline"] = 6
        };

        private sealed class PendingWin
        {
            public double Payout;
            public JArray Bets = new JArray();
        }

        private readonly object gate = new object();
        private readonly Random random = new Random();
        private readonly List<int> history = new List<int>();
        // This round's stakes per account token, by target.
        private readonly Dictionary<string, Dictionary<string, double>> stakes = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
        // This round's payout per account token, known from the result on.
        private readonly Dictionary<string, double> payouts = new Dictionary<string, double>(StringComparer.Ordinal);
        // Wins not yet taken, per account token; they outlive rounds and sessions.
        private readonly Dictionary<string, PendingWin> pendingWins = new Dictionary<string, PendingWin>(StringComparer.Ordinal);
        private GameServerHost host;
        private Timer timer;
        private int round;
        private string phase = "betting";
        private long phaseStartedAt;
        private long phaseDeadline;
        private int? winningNumber;
        private int? nextResult;
        private bool resultHeld;

        public string GameId => "7";

        /// <summary>Length of the betting phase; the client stops taking bets 10 s before its end and confirms at 15 s.</summary>
        public double BettingSeconds { get; set; } = 40;
        /// <summary>Length of the spin, which the client animates over the whole phase.</summary>
        public double SpinSeconds { get; set; } = 8;
        /// <summary>Length of the result phase before the next round's betting.</summary>
        public double ResultSeconds { get; set; } = 5;

        /// <summary>"betting", "spinning" or "result".</summary>
        public string Phase { get { lock (gate) return phase; } }

        /// <summary>The current round's id.</summary>
        public string RoundId { get { lock (gate) return RoundText(); } }

        /// <summary>Test hook: the next spin's result (0 to 36, or 37 for "00"), instead of a random one.</summary>
        public void SetNextResult(int number)
        {
            if (number < 0 || number > DoubleZero) throw new ArgumentOutOfRangeException(nameof(number));
            lock (gate) nextResult = number;
        }

        /// <summary>Test hook: snapshots leave the winner out until <see cref="RevealResult"/>, as a server that tells it mid-spin.</summary>
        public void HoldResult()
        {
            lock (gate) resultHeld = true;
        }

        /// <summary>Test hook: the held winner goes out to the players now.</summary>
        public void RevealResult()
        {
            lock (gate)
            {
                resultHeld = false;
                BroadcastState();
            }
        }

        /// <summary>Test hook: ends the current phase now, so the next one starts.</summary>
        public void EndPhase()
        {
            lock (gate)
            {
                Advance(Now());
                BroadcastState();
            }
        }

        /// <summary>Test hook: moves the current phase's end to the given seconds from now.</summary>
        public void EndPhaseIn(double seconds)
        {
            lock (gate)
            {
                phaseDeadline = Now() + (long)(seconds * 1000);
                BroadcastState();
            }
        }

        /// <summary>The stakes the account holds in the current round, by target.</summary>
        public IReadOnlyDictionary<string, double> BetsOf(string token)
        {
            lock (gate) return stakes.TryGetValue(token, out var bets) ? new Dictionary<string, double>(bets) : new Dictionary<string, double>();
        }

        /// <summary>The account's win that waits to be taken; 0 when none.</summary>
        public double PendingWinOf(string token)
        {
            lock (gate) return pendingWins.TryGetValue(token, out var win) ? win.Payout : 0;
        }

        public void Attach(GameServerHost host)
        {
            this.host = host;
            lock (gate) StartBetting(Now());
            timer = new Timer(_ => Tick(), null, 100, 100);
        }

        public void Stop()
        {
            timer?.Dispose();
        }

        public void Joined(GameConnection connection)
        {
            lock (gate) connection.Emit("game:state", State(connection, null));
        }

        public void Handle(GameConnection connection, string command, JObject payload, string requestId)
        {
            switch (command)
            {
                case "request-state":
                    lock (gate) connection.Emit("game:state", State(connection, requestId));
                    break;
                case "place-bet":
                    PlaceBet(connection, payload["bets"] as JArray, requestId);
                    break;
                case "take":
                    Take(connection, requestId);
                    break;
                default:
                    connection.CommandAck(requestId, 400, new JObject { ["command"] = command }, "Unknown command");
                    break;
            }
        }

        private void PlaceBet(GameConnection connection, JArray bets, string requestId)
        {
            string failure = null;
            int status = 400;
            double balance = 0;
            JArray accepted = null;
            lock (gate)
            {
                var token = connection.Token;
                var placed = new Dictionary<string, double>(StringComparer.Ordinal);
                stakes.TryGetValue(token, out var held);
                if (phase != "betting" || Now() >= phaseDeadline)
                {
                    failure = "Bet Time Over";
                    status = 409;
                }
                else failure = Collect(bets, placed);
                if (failure == null && placed.Any(p => p.Value + (held != null && held.TryGetValue(p.Key, out var before) ? before : 0) > MaximumPerTarget))
                {
                    failure = "Position maximum is 5000";
                }
                if (failure == null && !connection.TryDebit(placed.Values.Sum(), out balance))
                {
                    failure = "Insufficient balance";
                    status = 402;
                }
                if (failure == null)
                {
                    if (held == null) stakes[token] = held = new Dictionary<string, double>(StringComparer.Ordinal);
                    foreach (var bet in placed) held[bet.Key] = (held.TryGetValue(bet.Key, out var before) ? before : 0) + bet.Value;
                    accepted = BetList(held);
                }
            }
            if (failure != null)
            {
                connection.CommandAck(requestId, status, new JObject { ["command"] = "place-bet" }, failure);
                return;
            }
            connection.Emit("game:event", new JObject
            {
                ["gameId"] = GameId,
                ["requestId"] = requestId,
                ["event"] = "place-bet:result",
                ["payload"] = new JObject { ["balance"] = balance, ["bets"] = accepted }
            });
            connection.CommandAck(requestId, 200, new JObject { ["command"] = "place-bet", ["balance"] = balance });
        }

        /// <summary>Adds up the bets by target into placed; the reason when one is not a valid bet.</summary>
        private static string Collect(JArray bets, Dictionary<string, double> placed)
        {
            if (bets == null || bets.Count == 0) return "No bets";
            foreach (var item in bets)
            {
                var target = (item?["target"]?.ToString() ?? string.Empty).Trim().ToLowerInvariant();
                var amount = item?["amount"];
                var value = amount != null && (amount.Type == JTokenType.Float || amount.Type == JTokenType.Integer) ? amount.Value<double>() : 0;
                if (Numbers(target).Length == 0) return "Unknown bet target " + target;
                if (!(value > 0) || double.IsInfinity(value)) return "Invalid bet amount";
                placed.TryGetValue(target, out var sum);
                placed[target] = sum + value;
            }
            return null;
        }

        private void Take(GameConnection connection, string requestId)
        {
            PendingWin win;
            lock (gate)
            {
                if (pendingWins.TryGetValue(connection.Token, out win)) pendingWins.Remove(connection.Token);
            }
            if (win == null)
            {
                connection.CommandAck(requestId, 409, new JObject { ["command"] = "take" }, "Nothing to take");
                return;
            }
            var balance = connection.Credit(win.Payout);
            connection.Emit("game:event", new JObject
            {
                ["gameId"] = GameId,
                ["requestId"] = requestId,
                ["event"] = "take:result",
                ["payload"] = new JObject { ["payout"] = win.Payout, ["balance"] = balance }
            });
            connection.CommandAck(requestId, 200, new JObject { ["command"] = "take", ["balance"] = balance });
        }

        private void Tick()
        {
            lock (gate)
            {
                var now = Now();
                if (now < phaseDeadline) return;
                Advance(now);
                BroadcastState();
            }
        }

        /// <summary>Starts the next phase; the caller holds the lock.</summary>
        private void Advance(long now)
        {
            if (phase == "betting")
            {
                // The result is known from the spin's first snapshot, so the wheel can aim for it.
                winningNumber = nextResult ?? random.Next(DoubleZero + 1);
                nextResult = null;
                StartPhase("spinning", now, SpinSeconds);
            }
            else if (phase == "spinning")
            {
                Settle(winningNumber.Value);
                StartPhase("result", now, ResultSeconds);
            }
            else
            {
                StartBetting(now);
            }
        }

        private void StartBetting(long now)
        {
            round++;
            stakes.Clear();
            payouts.Clear();
            winningNumber = null;
            StartPhase("betting", now, BettingSeconds);
        }

        private void StartPhase(string name, long now, double seconds)
        {
            phase = name;
            phaseStartedAt = now;
            phaseDeadline = now + (long)(seconds * 1000);
        }

        /// <summary>Works out each stake's payout on the winning number; the caller holds the lock.</summary>
        private void Settle(int number)
        {
            history.Add(number);
            if (history.Count > HistoryLength) history.RemoveAt(0);
            foreach (var player in stakes)
            {
                double payout = 0;
                foreach (var bet in player.Value)
                {
                    var covered = Numbers(bet.Key);
                    if (Array.IndexOf(covered, number) >= 0) payout += Math.Round(bet.Value * 36 / covered.Length, 2);
                }
                payouts[player.Key] = payout;
                if (payout <= 0) continue;
                if (!pendingWins.TryGetValue(player.Key, out var win)) pendingWins[player.Key] = win = new PendingWin();
                win.Payout += payout;
                win.Bets = BetList(player.Value);
            }
        }

        /// <summary>
        /// Sends each player the snapshot as they see it. Snapshots are made and queued under the lock,
        /// so none reaches a player after a newer one (the client would take it as the current state).
        /// </summary>
        private void BroadcastState()
        {
            if (host == null) return;
            lock (gate)
            {
                foreach (var player in host.Players(GameId)) player.Emit("game:state", State(player, null));
            }
        }

        /// <summary>The snapshot as this player sees it: the round, and their own bet and waiting win.</summary>
        private JObject State(GameConnection connection, string requestId)
        {
            var token = connection.Token;
            var balance = connection.Balance;
            var state = new JObject();
            lock (gate)
            {
                state["serverTimeMs"] = Now();
                state["roundId"] = RoundText();
                state["phase"] = phase;
                state["phaseStartedAtMs"] = phaseStartedAt;
                state["phaseDeadlineMs"] = phaseDeadline;
                state["winningNumber"] = winningNumber.HasValue && !resultHeld ? new JValue(winningNumber.Value) : JValue.CreateNull();
                if (token != null && stakes.TryGetValue(token, out var bets))
                {
                    state["bet"] = new JObject
                    {
                        ["bets"] = BetList(bets),
                        ["payout"] = payouts.TryGetValue(token, out var payout) ? payout : 0,
                        ["balance"] = balance
                    };
                }
                if (token != null && pendingWins.TryGetValue(token, out var win))
                {
                    state["pendingWin"] = new JObject
                    {
                        ["payout"] = win.Payout,
                        ["balance"] = balance + win.Payout,
                        ["metadata"] = new JObject { ["bets"] = win.Bets.DeepClone() }
                    };
                }
                state["history"] = new JArray(history.Select(n => new JObject { ["number"] = n }));
            }
            var message = new JObject { ["gameId"] = GameId, ["payload"] = state };
            if (requestId != null) message["requestId"] = requestId;
            return message;
        }

        private string RoundText()
        {
            return "R" + round.ToString(CultureInfo.InvariantCulture);
        }

        private static JArray BetList(Dictionary<string, double> bets)
        {
            return new JArray(bets.Select(b => new JObject { ["target"] = b.Key, ["amount"] = b.Value }));
        }

        /// <summary>The numbers a target covers; empty for a target that is not a roulette bet.</summary>
        public static int[] Numbers(string target)
        {
            var parts = (target ?? string.Empty).Split(':');
            var type = parts[0];
            var value = parts.Length > 1 ? parts[1] : string.Empty;
            if (InsideCounts.TryGetValue(type, out var count))
            {
                var numbers = new List<int>();
                foreach (var part in value.Split('-'))
                {
                    if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n > DoubleZero || numbers.Contains(n)) return new int[0];
                    numbers.Add(n);
                }
                return numbers.Count == count ? numbers.ToArray() : new int[0];
            }
            int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var k);
            var all = Enumerable.Range(1, 36);
            switch (type)
            {
                case "column": return k >= 1 && k <= 3 ? all.Where(n => (n - k) % 3 == 0).ToArray() : new int[0];
                case "dozen": return k >= 1 && k <= 3 ? all.Where(n => (n - 1) / 12 == k - 1).ToArray() : new int[0];
                case "low": return all.Where(n => n <= 18).ToArray();
                case "high": return all.Where(n => n >= 19).ToArray();
                case "even": return all.Where(n => n % 2 == 0).ToArray();
                case "odd": return all.Where(n => n % 2 == 1).ToArray();
                case "red": return all.Where(Red.Contains).ToArray();
                case "black": return all.Where(n => !Red.Contains(n)).ToArray();
                default: return new int[0];
            }
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
