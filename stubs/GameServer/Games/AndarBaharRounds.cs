// The game server stand-in for the tests and the console start, not the real server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>
    /// Andar Bahar: plain rounds that give the client the phases, messages and fields it reads.
    /// Betting, dealing and result follow each other on a timer. Each round draws a centre card and
    /// a winning side (unless a test set them), deals cards alternately from Andar until one of the
    /// centre card's rank lands on the winning side, and pays the stakes on every winning spot times
    /// <see cref="Multiplier"/>. A bet is debited when it is placed; a win waits for Take to be credited.
    /// </summary>
    public sealed class AndarBaharRounds : IGameRounds
    {
        /// <summary>A winning spot pays its stake times this.</summary>
        public const double Multiplier = 2;

        /// <summary>The spots of the place-bet payload, in the client's order.</summary>
        public static readonly string[] Spots = { "Andhar", "Bahar", "A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "Heart", "Diamond", "Spade", "Club", "Red", "Black", "A_6", "seven", "8_K" };

        // Suit of card id / 13; the client never names suits, so any fixed order will do.
        private static readonly string[] Suits = { "Spade", "Heart", "Club", "Diamond" };

        private readonly object gate = new object();
        private readonly Random random = new Random();
        // Stakes of this round by account token, and wins not yet taken by account token.
        private readonly Dictionary<string, JObject> tickets = new Dictionary<string, JObject>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> pendingWins = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> pendingWinRounds = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> payouts = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly List<int> history = new List<int>();
        private GameServerHost host;
        private Timer timer;
        private int round;
        private string phase;
        private long phaseStartedAt;
        private long phaseDeadline;
        private long phaseLength;
        private int mainCard = -1;
        private int lastResultCard = -1;
        private string winnerSide;
        private JArray dealSequence;
        private int? nextCard;
        private string nextSide;

        public string GameId => "3";

        /// <summary>Length of the betting phase; over the client's 15 s cut-off and 16 s auto-confirm.</summary>
        public TimeSpan BettingTime { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>Length of the dealing phase; under 15 s, since the client counts dealing time as bettable.</summary>
        public TimeSpan DealingTime { get; set; } = TimeSpan.FromSeconds(8);

        /// <summary>Length of the result phase.</summary>
        public TimeSpan ResultTime { get; set; } = TimeSpan.FromSeconds(6);

        public void Attach(GameServerHost host)
        {
            this.host = host;
            lock (gate) StartBetting();
            timer = new Timer(_ => Tick(), null, 100, 100);
        }

        public void Stop()
        {
            timer?.Dispose();
        }

        /// <summary>Sets the next drawn centre card (0-51) and winning side ("andar" or "bahar") instead of random ones.</summary>
        public void SetNextResult(int card, string side)
        {
            lock (gate)
            {
                nextCard = card;
                nextSide = side;
            }
        }

        /// <summary>
        /// Ends the current phase now, or moves its deadline to the seconds given (its length stays,
        /// so the timer ring shows the time left of the whole phase), and tells the players.
        /// </summary>
        public void EndPhase(double inSeconds = 0)
        {
            lock (gate)
            {
                if (inSeconds > 0)
                {
                    phaseDeadline = Now() + (long)(inSeconds * 1000);
                    SendStates(false);
                    return;
                }
                Advance();
            }
        }

        public void Handle(GameConnection connection, string command, JObject payload, string requestId)
        {
            lock (gate)
            {
                switch (command)
                {
                    case "request-state":
                        connection.Emit("game:state", State(connection.Token));
                        break;
                    case "place-bet":
                        PlaceBet(connection, payload["bets"] as JObject, requestId);
                        break;
                    case "take":
                        Take(connection, requestId);
                        break;
                    default:
                        Refuse(connection, requestId, 400, "UNKNOWN_COMMAND", "Unknown command");
                        break;
                }
            }
        }

        private void PlaceBet(GameConnection connection, JObject bets, string requestId)
        {
            var stakes = new JObject();
            double total = 0;
            foreach (var spot in Spots)
            {
                var amount = bets?[spot]?.Type == JTokenType.Integer || bets?[spot]?.Type == JTokenType.Float ? bets[spot].Value<double>() : 0;
                if (amount < 0)
                {
                    Refuse(connection, requestId, 400, "INVALID_BET", "Invalid bet amount");
                    return;
                }
                stakes[spot] = amount;
                total += amount;
            }
            if (phase != "betting" || tickets.ContainsKey(connection.Token))
            {
                Refuse(connection, requestId, 409, "BET_LOCKED", "Bets are locked");
                return;
            }
            if (total <= 0)
            {
                Refuse(connection, requestId, 400, "INVALID_BET", "No bet placed");
                return;
            }
            if (!connection.TryDebit(total, out var balance))
            {
                Refuse(connection, requestId, 402, "INSUFFICIENT_BALANCE", "Insufficient balance");
                return;
            }
            tickets[connection.Token] = stakes;
            connection.CommandAck(requestId, 200);
            connection.GameEvent(GameId, "place-bet:result", new JObject { ["balance"] = balance, ["total"] = total, ["roundId"] = RoundName() });
        }

        private void Take(GameConnection connection, string requestId)
        {
            if (!pendingWins.TryGetValue(connection.Token, out var payout) || payout <= 0)
            {
                Refuse(connection, requestId, 400, "NOTHING_TO_TAKE", "Nothing to take");
                return;
            }
            pendingWins.Remove(connection.Token);
            pendingWinRounds.Remove(connection.Token);
            var balance = connection.Credit(payout);
            connection.CommandAck(requestId, 200);
            connection.GameEvent(GameId, "take:result", new JObject { ["balance"] = balance, ["payout"] = payout });
        }

        /// <summary>A failed command's ack; the client reads its code and message at the top level.</summary>
        private void Refuse(GameConnection connection, string requestId, int status, string code, string message)
        {
            connection.Emit("game:command:ack", new JObject { ["status"] = status, ["gameId"] = GameId, ["requestId"] = requestId, ["code"] = code, ["message"] = message });
        }

        private void Tick()
        {
            lock (gate)
            {
                if (Now() >= phaseDeadline) Advance();
            }
        }

        /// <summary>Moves to the next phase and tells every player; the caller holds the lock.</summary>
        private void Advance()
        {
            if (phase == "betting") StartDealing();
            else if (phase == "dealing") StartResult();
            else StartBetting();
        }

        private void StartBetting()
        {
            round++;
            tickets.Clear();
            payouts.Clear();
            mainCard = -1;
            winnerSide = null;
            dealSequence = null;
            SetPhase("betting", BettingTime);
        }

        private void StartDealing()
        {
            mainCard = nextCard ?? random.Next(52);
            winnerSide = nextSide ?? (random.Next(2) == 0 ? "andar" : "bahar");
            nextCard = null;
            nextSide = null;
            // Cards alternate from Andar, so the match lands on Andar at an even index and on
            // Bahar at an odd one; up to five cards of other ranks come before it.
            var fillers = Enumerable.Range(0, 52).Where(id => id % 13 != mainCard % 13).OrderBy(_ => random.Next()).ToList();
            var count = random.Next(3) * 2 + (winnerSide == "bahar" ? 1 : 0);
            var match = Enumerable.Range(0, 4).Select(suit => suit * 13 + mainCard % 13).Where(id => id != mainCard).ElementAt(random.Next(3));
            dealSequence = new JArray();
            for (var i = 0; i <= count; i++)
            {
                dealSequence.Add(new JObject { ["id"] = i < count ? fillers[i] : match, ["side"] = i % 2 == 0 ? "andar" : "bahar", ["index"] = i });
            }
            SetPhase("dealing", DealingTime);
        }

        private void StartResult()
        {
            var winners = Winners();
            foreach (var ticket in tickets)
            {
                var payout = winners.Sum(spot => ticket.Value.Value<double>(spot)) * Multiplier;
                payouts[ticket.Key] = payout;
                if (payout <= 0) continue;
                pendingWins.TryGetValue(ticket.Key, out var pending);
                pendingWins[ticket.Key] = pending + payout;
                pendingWinRounds[ticket.Key] = RoundName();
            }
            lastResultCard = mainCard;
            history.Add(mainCard);
            if (history.Count > 20) history.RemoveAt(0);
            SetPhase("result", ResultTime);
        }

        /// <summary>The spots the current centre card and winning side win.</summary>
        private string[] Winners()
        {
            var rank = mainCard % 13;
            var suit = Suits[mainCard / 13];
            return new[]
            {
                winnerSide == "andar" ? "Andhar" : "Bahar",
                Spots[2 + rank],
                suit,
                suit == "Heart" || suit == "Diamond" ? "Red" : "Black",
                rank <= 5 ? "A_6" : rank == 6 ? "seven" : "8_K"
            };
        }

        private void SetPhase(string name, TimeSpan length)
        {
            phase = name;
            phaseStartedAt = Now();
            phaseLength = (long)length.TotalMilliseconds;
            phaseDeadline = phaseStartedAt + phaseLength;
            SendStates(true);
        }

        private void SendStates(bool full)
        {
            if (host == null) return;
            foreach (var player in host.Players(GameId)) player.Emit("game:state", State(player.Token, full));
        }

        /// <summary>
        /// The state as the account sees it: the round, its cards, and the account's own stakes
        /// (all 0 before it bets) and untaken win; or, not full, only the round's timing, which a
        /// moved deadline sends so that the client keeps the chips it has not confirmed yet.
        /// </summary>
        private JObject State(string token, bool full = true)
        {
            var now = Now();
            var state = new JObject
            {
                ["roundId"] = RoundName(),
                ["phase"] = phase,
                ["serverTimeMs"] = now,
                ["phaseStartedAtMs"] = phaseStartedAt,
                ["phaseDeadlineMs"] = phaseDeadline,
                ["phaseDurationMs"] = phaseLength
            };
            if (!full) return new JObject { ["gameId"] = GameId, ["payload"] = state };
            state["history"] = new JArray(history.Select(card => new JObject { ["card"] = card }));
            if (lastResultCard >= 0) state["lastResultCard"] = new JObject { ["id"] = lastResultCard };
            if (phase != "betting")
            {
                state["mainCard"] = new JObject { ["id"] = mainCard };
                state["dealSequence"] = dealSequence.DeepClone();
                state["winnerSide"] = winnerSide;
            }
            JObject ticket = null;
            var placed = token != null && tickets.TryGetValue(token, out ticket);
            var payout = 0d;
            if (placed) payouts.TryGetValue(token, out payout);
            state["bet"] = new JObject
            {
                ["confirmed"] = placed,
                ["bets"] = placed ? ticket.DeepClone() : new JObject(Spots.Select(spot => new JProperty(spot, 0))),
                ["payout"] = payout,
                ["settled"] = phase == "result"
            };
            if (token != null && pendingWins.TryGetValue(token, out var pending))
            {
                state["pendingWin"] = new JObject { ["payout"] = pending, ["roundId"] = pendingWinRounds[token] };
            }
            return new JObject { ["gameId"] = GameId, ["payload"] = state };
        }

        private string RoundName()
        {
            return "AB-" + round;
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
