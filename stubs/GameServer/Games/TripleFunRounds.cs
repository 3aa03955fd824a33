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
    /// Triple Fun: plain rounds that give the client the phases, messages and fields it reads.
    /// A round is betting, then spinning (the result, a number 0-999, is drawn as it starts), then
    /// result. The stakes are debited when placed; the stakes on the winning single (last digit),
    /// double (last two digits) and triple are paid times <see cref="SingleMultiplier"/>,
    /// <see cref="DoubleMultiplier"/> and <see cref="TripleMultiplier"/>, credited to the wallet when
    /// the round settles and held as the player's pending win until <c>take</c> settles it.
    /// Messages: <c>game:state</c> {gameId, payload:{roundId, phase, serverTimeMs, phaseStartedAtMs,
    /// phaseDeadlineMs, bettingStartedAtMs, bettingDeadlineMs, result?, bet?, pendingWin?, history}},
    /// <c>game:event</c> {gameId, event: place-bet:result | settle:result | take:result, payload:{balance, ...}} and
    /// <c>game:command:ack</c>. Commands: request-state, place-bet {bets:{single, double, triple}}, take.
    /// </summary>
    public sealed class TripleFunRounds : IGameRounds
    {
        public const double SingleMultiplier = 9;
        public const double DoubleMultiplier = 90;
        public const double TripleMultiplier = 900;
        private const int HistoryLength = 10;
        private static readonly string[] Tiers = { "single", "double", "triple" };
        private static readonly int[] TierSizes = { 10, 100, 1000 };

        private readonly object gate = new object();
        private readonly Random random = new Random();
        // This round's stakes by account token, per tier and number.
        private readonly Dictionary<string, SortedDictionary<int, decimal>[]> stakes = new Dictionary<string, SortedDictionary<int, decimal>[]>(StringComparer.Ordinal);
        // This round's payouts by token, set when the result is drawn and not yet taken.
        private readonly Dictionary<string, decimal> roundWins = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Wins of earlier rounds not yet taken, by token, with the bets that earned them.
        private readonly Dictionary<string, decimal> pendingWins = new Dictionary<string, decimal>(StringComparer.Ordinal);
        private readonly Dictionary<string, JObject> pendingBets = new Dictionary<string, JObject>(StringComparer.Ordinal);
        private readonly List<int> history = new List<int>();
        private readonly double bettingSeconds;
        private readonly double spinningSeconds;
        private readonly double resultSeconds;
        private GameServerHost host;
        private Timer timer;
        private int round;
        private string phase = "betting";
        private long phaseStartedAt;
        private long phaseDeadline;
        private long bettingStartedAt;
        private long bettingDeadline;
        private int result = -1;
        private int? nextResult;

        /// <summary>Rounds of 30 s betting (the client locks its bets 10 s before the end), 8 s spinning and 7 s result.</summary>
        public TripleFunRounds() : this(30, 8, 7) { }

        public TripleFunRounds(double bettingSeconds, double spinningSeconds, double resultSeconds)
        {
            this.bettingSeconds = bettingSeconds;
            this.spinningSeconds = spinningSeconds;
            this.resultSeconds = resultSeconds;
        }

        public string GameId => "6";

        /// <summary>The current round id.</summary>
        public string RoundId { get { lock (gate) return RoundName(); } }

        /// <summary>The current phase: betting, spinning or result.</summary>
        public string Phase { get { lock (gate) return phase; } }

        public void Attach(GameServerHost host)
        {
            this.host = host;
            lock (gate) StartRound(Now());
            timer = new Timer(_ => Tick(), null, 100, 100);
        }

        public void Stop()
        {
            timer?.Dispose();
        }

        /// <summary>Test hook: the next result drawn (0-999), instead of a random one.</summary>
        public void SetNextResult(int triple)
        {
            if (triple < 0 || triple > 999) throw new ArgumentOutOfRangeException(nameof(triple));
            lock (gate) nextResult = triple;
        }

        /// <summary>
        /// Test hook: ends the current phase now, or with <paramref name="secondsLeft"/> left
        /// (the new deadline is sent to the players).
        /// </summary>
        public void EndPhase(double secondsLeft = 0)
        {
            lock (gate)
            {
                long now = Now();
                if (secondsLeft <= 0)
                {
                    Advance(now);
                    return;
                }
                phaseDeadline = now + (long)(secondsLeft * 1000);
                if (phase == "betting") bettingDeadline = phaseDeadline;
                BroadcastState();
            }
        }

        /// <summary>Test hook: the stakes the account has on this round, as the state's bet lists; null without any.</summary>
        public JObject BetsOf(string token)
        {
            lock (gate) return stakes.TryGetValue(token, out var tiers) ? BetLists(tiers) : null;
        }

        public void Handle(GameConnection connection, string command, JObject payload, string requestId)
        {
            lock (gate)
            {
                switch (command)
                {
                    case "request-state":
                        connection.CommandAck(requestId, 200);
                        SendState(connection);
                        break;
                    case "place-bet":
                        PlaceBet(connection, payload, requestId);
                        break;
                    case "take":
                        Take(connection, requestId);
                        break;
                    default:
                        Fail(connection, requestId, 400, "UNKNOWN_COMMAND", "Unknown command: " + command);
                        break;
                }
            }
        }

        private void PlaceBet(GameConnection connection, JObject payload, string requestId)
        {
            if (phase != "betting" || Now() >= bettingDeadline)
            {
                Fail(connection, requestId, 409, "BET_LOCKED", "Bets are locked");
                return;
            }
            var placed = new SortedDictionary<int, decimal>[] { new SortedDictionary<int, decimal>(), new SortedDictionary<int, decimal>(), new SortedDictionary<int, decimal>() };
            decimal total = 0;
            var bets = payload["bets"] as JObject;
            for (int tier = 0; tier < Tiers.Length; tier++)
            {
                foreach (JToken item in bets?[Tiers[tier]] as JArray ?? new JArray())
                {
                    int? number = (item as JObject)?["number"]?.Type == JTokenType.Integer ? item.Value<int>("number") : (int?)null;
                    double amount = (item as JObject)?["amount"]?.Type is JTokenType.Integer or JTokenType.Float ? item.Value<double>("amount") : 0;
                    if (number == null || number < 0 || number >= TierSizes[tier] || !(amount > 0) || double.IsInfinity(amount))
                    {
                        Fail(connection, requestId, 400, "INVALID_BET", "Each bet needs a number in range and a positive amount");
                        return;
                    }
                    placed[tier].TryGetValue(number.Value, out decimal before);
                    placed[tier][number.Value] = before + (decimal)amount;
                    total += (decimal)amount;
                }
            }
            if (total <= 0)
            {
                Fail(connection, requestId, 400, "INVALID_BET", "No bets");
                return;
            }
            if (!connection.TryDebit((double)total, out double balance))
            {
                Fail(connection, requestId, 402, "INSUFFICIENT_BALANCE", "Insufficient balance");
                return;
            }

            string token = connection.Token;
            if (!stakes.TryGetValue(token, out var mine))
            {
                mine = new[] { new SortedDictionary<int, decimal>(), new SortedDictionary<int, decimal>(), new SortedDictionary<int, decimal>() };
                stakes[token] = mine;
            }
            for (int tier = 0; tier < Tiers.Length; tier++)
            {
                foreach (var bet in placed[tier])
                {
                    mine[tier].TryGetValue(bet.Key, out decimal before);
                    mine[tier][bet.Key] = before + bet.Value;
                }
            }
            connection.CommandAck(requestId, 200);
            connection.GameEvent(GameId, "place-bet:result", new JObject { ["roundId"] = RoundName(), ["balance"] = balance, ["total"] = (double)total, ["bets"] = BetLists(mine) });
        }

        private void Take(GameConnection connection, string requestId)
        {
            string token = connection.Token;
            roundWins.TryGetValue(token, out decimal current);
            pendingWins.TryGetValue(token, out decimal earlier);
            decimal payout = current + earlier;
            if (payout <= 0)
            {
                Fail(connection, requestId, 409, "NOTHING_TO_TAKE", "No win to take");
                return;
            }
            roundWins.Remove(token);
            pendingWins.Remove(token);
            pendingBets.Remove(token);
            // The round's bet is settled by the take, so later snapshots of this round no longer carry it.
            if (current > 0) stakes.Remove(token);
            // The wallet already holds the win, credited when the round settled.
            double balance = connection.Balance;
            connection.CommandAck(requestId, 200);
            connection.GameEvent(GameId, "take:result", new JObject { ["roundId"] = RoundName(), ["balance"] = balance, ["payout"] = (double)payout });
        }

        private void Tick()
        {
            lock (gate)
            {
                long now = Now();
                if (now >= phaseDeadline) Advance(now);
            }
        }

        /// <summary>Moves to the next phase; the caller holds the lock.</summary>
        private void Advance(long now)
        {
            switch (phase)
            {
                case "betting":
                    result = nextResult ?? random.Next(1000);
                    nextResult = null;
                    SetPhase("spinning", now, spinningSeconds);
                    bettingDeadline = Math.Min(bettingDeadline, now);
                    break;
                case "spinning":
                    Settle();
                    history.Add(result);
                    if (history.Count > HistoryLength) history.RemoveAt(0);
                    SetPhase("result", now, resultSeconds);
                    break;
                default:
                    // A win left untaken stays the player's pending win in the rounds after.
                    foreach (var win in roundWins)
                    {
                        pendingWins.TryGetValue(win.Key, out decimal earlier);
                        pendingWins[win.Key] = earlier + win.Value;
                        pendingBets[win.Key] = BetLists(stakes[win.Key]);
                    }
                    roundWins.Clear();
                    StartRound(now);
                    return;
            }
            BroadcastState();
        }

        private void StartRound(long now)
        {
            round++;
            stakes.Clear();
            result = -1;
            SetPhase("betting", now, bettingSeconds);
            bettingStartedAt = phaseStartedAt;
            bettingDeadline = phaseDeadline;
            BroadcastState();
        }

        private void SetPhase(string name, long now, double seconds)
        {
            phase = name;
            phaseStartedAt = now;
            phaseDeadline = now + (long)(seconds * 1000);
        }

        /// <summary>
        /// Works out each player's payout on the drawn result and credits it to the wallet; the
        /// player's connections in the game are told the new balance before the result state, so
        /// the state's settlement reads a balance that holds the win.
        /// </summary>
        private void Settle()
        {
            int[] winning = { result % 10, result % 100, result };
            double[] multipliers = { SingleMultiplier, DoubleMultiplier, TripleMultiplier };
            var players = host.Players(GameId);
            foreach (var player in stakes)
            {
                decimal payout = 0;
                for (int tier = 0; tier < Tiers.Length; tier++)
                {
                    if (player.Value[tier].TryGetValue(winning[tier], out decimal stake)) payout += stake * (decimal)multipliers[tier];
                }
                if (payout <= 0) continue;
                roundWins[player.Key] = payout;
                // Credited through the wallet by token: the player may have left.
                double balance = host.Wallet.Credit(player.Key, (double)payout);
                foreach (var connection in players.Where(c => c.Token == player.Key))
                {
                    connection.GameEvent(GameId, "settle:result", new JObject { ["roundId"] = RoundName(), ["balance"] = balance, ["payout"] = (double)payout });
                }
            }
        }

        private void BroadcastState()
        {
            foreach (var player in host.Players(GameId)) SendState(player);
        }

        /// <summary>The player's own snapshot of the round; the caller holds the lock.</summary>
        private void SendState(GameConnection connection)
        {
            var payload = new JObject
            {
                ["roundId"] = RoundName(),
                ["phase"] = phase,
                ["serverTimeMs"] = Now(),
                ["phaseStartedAtMs"] = phaseStartedAt,
                ["phaseDeadlineMs"] = phaseDeadline,
                ["bettingStartedAtMs"] = bettingStartedAt,
                ["bettingDeadlineMs"] = bettingDeadline,
                ["history"] = new JArray(history.Select(r => new JObject { ["single"] = r % 10, ["double"] = r % 100, ["triple"] = r }))
            };
            if (result >= 0)
            {
                payload["result"] = new JObject
                {
                    ["triple"] = result,
                    ["double"] = result % 100,
                    ["single"] = result % 10,
                    ["wheel"] = new JObject { ["outer"] = result / 100, ["middle"] = result / 10 % 10, ["inner"] = result % 10 }
                };
            }
            string token = connection.Token;
            if (token != null && stakes.TryGetValue(token, out var mine))
            {
                roundWins.TryGetValue(token, out decimal won);
                payload["bet"] = new JObject { ["payout"] = (double)won, ["bets"] = BetLists(mine) };
            }
            if (token != null && pendingWins.TryGetValue(token, out decimal pending))
            {
                payload["pendingWin"] = new JObject { ["payout"] = (double)pending, ["metadata"] = new JObject { ["bets"] = pendingBets[token] } };
            }
            connection.Emit("game:state", new JObject { ["gameId"] = GameId, ["payload"] = payload });
        }

        private static JObject BetLists(SortedDictionary<int, decimal>[] tiers)
        {
            var lists = new JObject();
            for (int tier = 0; tier < Tiers.Length; tier++)
            {
                lists[Tiers[tier]] = new JArray(tiers[tier].Select(b => new JObject { ["number"] = b.Key, ["amount"] = (double)b.Value }));
            }
            return lists;
        }

        private void Fail(GameConnection connection, string requestId, int status, string code, string message)
        {
            connection.Emit("game:command:ack", new JObject { ["status"] = status, ["gameId"] = GameId, ["requestId"] = requestId, ["code"] = code, ["message"] = message });
        }

        private string RoundName()
        {
            return "TF-" + round.ToString(CultureInfo.InvariantCulture);
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
