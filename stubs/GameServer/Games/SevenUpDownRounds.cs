// The game server stand-in for the tests and the console start, not the real server.
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>
    /// Seven Up Down: plain rounds that give the client the phases, messages and fields it reads.
    /// Each round bets, then draws one card: 7 Up wins above 7, 7 Down below 7 and the combination
    /// on a 7, paying the stake times <see cref="Multiplier"/>. While the drawing lasts a win may be
    /// gambled on the player's next card (up or down, times the multiplier again, all lost on a
    /// miss) or taken; a win still pending when the drawing ends is taken for the player. Then a
    /// short intermission, and the next round.
    /// </summary>
    public sealed class SevenUpDownRounds : IGameRounds
    {
        public const double Multiplier = 2;
        public const double MinBet = 5;
        public const double MaxBet = 5000;
        public static readonly TimeSpan BettingTime = TimeSpan.FromSeconds(20);
        public static readonly TimeSpan DrawingTime = TimeSpan.FromSeconds(15);
        public static readonly TimeSpan IntermissionTime = TimeSpan.FromSeconds(5);
        // The client shows ten hand cards, so a hand stops taking gambles when it has ten.
        private const int HandSlots = 10;
        private const string Suits = "SHDC";

        /// <summary>One account's play in the current round, with its own hand: the round's card, then its gamble cards.</summary>
        private sealed class Play
        {
            public JObject Data;
            public JArray Hand;
        }

        private readonly object gate = new object();
        private readonly Random random = new Random();
        private readonly Queue<JObject> nextCards = new Queue<JObject>();
        // Plays are kept by account token, so a player who comes back within the round finds the bet.
        private readonly Dictionary<string, Play> plays = new Dictionary<string, Play>(StringComparer.Ordinal);
        private readonly JArray cardHistory = new JArray();
        private JArray hand = new JArray();
        private JObject result;
        private GameServerHost host;
        private Timer timer;
        private string phase;
        private long deadlineMs;
        private int round;

        public string GameId => "1";

        /// <summary>The current phase: betting, drawing or intermission.</summary>
        public string Phase
        {
            get { lock (gate) return phase; }
        }

        public void Attach(GameServerHost host)
        {
            this.host = host;
            lock (gate)
            {
                timer = new Timer(_ => OnTimer());
                StartBetting();
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        /// <summary>For tests: the ranks (1 to 13, hearts) of the next cards drawn, the round's card first, instead of random ones.</summary>
        public void SetNextCards(params int[] ranks)
        {
            lock (gate)
            {
                nextCards.Clear();
                foreach (int rank in ranks) nextCards.Enqueue(Card(rank, 'H'));
            }
        }

        /// <summary>For tests: ends the current phase now, as its deadline would.</summary>
        public void EndPhase()
        {
            lock (gate) Advance();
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
                    case "place-bet": PlaceBet(connection, payload, requestId); break;
                    case "gamble": Gamble(connection, payload, requestId); break;
                    case "take-win": TakeWin(connection, requestId); break;
                    default: connection.CommandAck(requestId, 400, null, "Unknown command"); break;
                }
            }
        }

        private void PlaceBet(GameConnection connection, JObject payload, string requestId)
        {
            JToken amountToken = payload["amount"];
            double amount = amountToken != null && (amountToken.Type == JTokenType.Integer || amountToken.Type == JTokenType.Float) ? (double)amountToken : 0;
            string choice = (string)(payload["choice"] as JValue);
            if (phase != "betting") { Reject(connection, requestId, "Betting is closed"); return; }
            if (plays.ContainsKey(connection.Token)) { Reject(connection, requestId, "Bet already placed"); return; }
            if (choice != "up" && choice != "down" && choice != "combination") { Reject(connection, requestId, "Choose up, down or combination"); return; }
            if (amount < MinBet || amount > MaxBet) { Reject(connection, requestId, "Bet must be between " + MinBet + " and " + MaxBet); return; }
            if (!connection.TryDebit(amount, out double balance)) { Reject(connection, requestId, "Insufficient balance"); return; }
            plays[connection.Token] = new Play
            {
                Data = new JObject
                {
                    ["status"] = "bet-confirmed", ["betChoice"] = choice, ["wager"] = amount, ["carriedWin"] = false,
                    ["actionStake"] = amount, ["pendingAmount"] = 0, ["gambleHistory"] = new JArray()
                }
            };
            connection.CommandAck(requestId, 200);
            connection.GameEvent(GameId, "bet-confirmed", new JObject { ["balance"] = balance, ["choice"] = choice });
            SendState(connection);
        }

        private void Gamble(GameConnection connection, JObject payload, string requestId)
        {
            string choice = (string)(payload["choice"] as JValue);
            Play play = PendingPlay(connection);
            if (play == null || play.Hand.Count >= HandSlots) { Reject(connection, requestId, "No win to gamble"); return; }
            if (choice != "up" && choice != "down") { Reject(connection, requestId, "Choose up or down"); return; }
            JObject card = Draw();
            play.Hand.Add(card);
            int index = play.Hand.Count - 1;
            int rank = (int)card["rank"];
            bool won = choice == "up" ? rank > 7 : rank < 7;
            double stake = (double)play.Data["pendingAmount"];
            double pending = won ? stake * Multiplier : 0;
            play.Data["carriedWin"] = true;
            play.Data["actionStake"] = stake;
            play.Data["pendingAmount"] = pending;
            if (!won) play.Data["status"] = "lost";
            ((JArray)play.Data["gambleHistory"]).Add(new JObject { ["cardPosition"] = index + 1, ["choice"] = choice, ["outcome"] = won ? "win" : "lose" });
            connection.CommandAck(requestId, 200);
            connection.GameEvent(GameId, "gamble-result", new JObject
            {
                ["card"] = card.DeepClone(), ["historyIndex"] = index, ["outcome"] = won ? "win" : "lose", ["pendingAmount"] = pending
            });
            SendState(connection);
        }

        private void TakeWin(GameConnection connection, string requestId)
        {
            Play play = PendingPlay(connection);
            if (play == null) { Reject(connection, requestId, "No win to take"); return; }
            double payout = (double)play.Data["pendingAmount"];
            double balance = connection.Credit(payout);
            play.Data["status"] = "taken";
            play.Data["pendingAmount"] = 0;
            connection.CommandAck(requestId, 200);
            connection.GameEvent(GameId, "win-taken", new JObject { ["payout"] = payout, ["balance"] = balance });
            SendState(connection);
        }

        /// <summary>The connection's play when it holds a win that can still be gambled or taken, else null.</summary>
        private Play PendingPlay(GameConnection connection)
        {
            if (phase != "drawing" || !plays.TryGetValue(connection.Token, out Play play)) return null;
            return (string)play.Data["status"] == "pending" && (double)play.Data["pendingAmount"] > 0 ? play : null;
        }

        /// <summary>
        /// A refused command: acknowledged, then command-rejected with the reason. No state follows,
        /// as nothing changed and a state would replace the reason on the status line at once.
        /// </summary>
        private void Reject(GameConnection connection, string requestId, string message)
        {
            connection.CommandAck(requestId, 200);
            connection.GameEvent(GameId, "command-rejected", new JObject { ["message"] = message });
        }

        private void OnTimer()
        {
            lock (gate)
            {
                if (timer == null) return;
                // A timer can fire a little early, and a phase ended early by a test leaves the old
                // timer due before the new deadline: either waits out the rest.
                long left = deadlineMs - Now();
                if (left > 0) timer.Change(TimeSpan.FromMilliseconds(left), Timeout.InfiniteTimeSpan);
                else Advance();
            }
        }

        private void Advance()
        {
            if (phase == "betting") StartDrawing();
            else if (phase == "drawing") StartIntermission();
            else StartBetting();
        }

        private void StartBetting()
        {
            round++;
            plays.Clear();
            hand = new JArray();
            result = null;
            SetPhase("betting", BettingTime);
            foreach (GameConnection player in host.Players(GameId)) player.GameEvent(GameId, "round-started", State(player.Token));
        }

        /// <summary>Draws the round's card and settles every bet on it.</summary>
        private void StartDrawing()
        {
            JObject card = Draw();
            int rank = (int)card["rank"];
            string winning = rank > 7 ? "up" : rank < 7 ? "down" : "combination";
            hand = new JArray { card };
            cardHistory.Insert(0, card.DeepClone());
            while (cardHistory.Count > 10) cardHistory.RemoveAt(cardHistory.Count - 1);
            result = new JObject { ["winningHand"] = rank > 7 ? "7 Up" : rank < 7 ? "7 Down" : "7", ["multiplier"] = Multiplier };
            foreach (Play play in plays.Values)
            {
                play.Hand = new JArray { card.DeepClone() };
                bool won = (string)play.Data["betChoice"] == winning;
                play.Data["status"] = won ? "pending" : "hand-lost";
                play.Data["pendingAmount"] = won ? (double)play.Data["wager"] * Multiplier : 0;
            }
            SetPhase("drawing", DrawingTime);
            foreach (GameConnection player in host.Players(GameId))
            {
                JObject state = State(player.Token);
                state["cardPosition"] = 1;
                state["revealedCard"] = card.DeepClone();
                player.GameEvent(GameId, plays.ContainsKey(player.Token ?? string.Empty) ? "hand-result" : "card-revealed", state);
            }
        }

        /// <summary>Takes every win still pending for its player, then waits for the next round.</summary>
        private void StartIntermission()
        {
            var takes = new Dictionary<string, JObject>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, Play> entry in plays)
            {
                if ((string)entry.Value.Data["status"] != "pending") continue;
                double payout = (double)entry.Value.Data["pendingAmount"];
                // Credited through the wallet by token: the player may have left.
                double balance = host.Wallet.Credit(entry.Key, payout);
                entry.Value.Data["status"] = "taken";
                entry.Value.Data["pendingAmount"] = 0;
                takes[entry.Key] = new JObject { ["payout"] = payout, ["balance"] = balance };
            }
            SetPhase("intermission", IntermissionTime);
            foreach (GameConnection player in host.Players(GameId))
            {
                if (player.Token != null && takes.TryGetValue(player.Token, out JObject take)) player.GameEvent(GameId, "win-taken", take);
                player.GameEvent(GameId, "round-waiting", State(player.Token));
            }
        }

        private void SetPhase(string name, TimeSpan length)
        {
            phase = name;
            deadlineMs = Now() + (long)length.TotalMilliseconds;
            timer?.Change(length, Timeout.InfiniteTimeSpan);
        }

        /// <summary>The round as one account sees it: its play and hand, and what it may do now.</summary>
        private JObject State(string token)
        {
            Play play = null;
            if (token != null) plays.TryGetValue(token, out play);
            string status = (string)play?.Data["status"];
            bool pending = phase == "drawing" && status == "pending";
            return new JObject
            {
                ["serverTimeMs"] = Now(),
                ["phaseDeadlineMs"] = deadlineMs,
                ["minBet"] = MinBet,
                ["maxBet"] = MaxBet,
                ["phase"] = phase,
                ["roundId"] = "sud-" + round,
                ["availableActions"] = new JObject
                {
                    ["bet"] = phase == "betting" && play == null,
                    ["up"] = pending && play.Hand.Count < HandSlots,
                    ["down"] = pending && play.Hand.Count < HandSlots,
                    ["take"] = pending
                },
                ["play"] = play == null ? JValue.CreateNull() : play.Data.DeepClone(),
                ["hand"] = (play?.Hand ?? hand).DeepClone(),
                ["cardHistory"] = cardHistory.DeepClone(),
                ["result"] = result == null ? JValue.CreateNull() : result.DeepClone()
            };
        }

        private JObject Draw()
        {
            return nextCards.Count > 0 ? nextCards.Dequeue() : Card(random.Next(1, 14), Suits[random.Next(Suits.Length)]);
        }

        private static JObject Card(int rank, char suit)
        {
            return new JObject { ["rank"] = rank, ["suit"] = suit.ToString() };
        }

        private void SendState(GameConnection connection)
        {
            connection.Emit("game:state", new JObject { ["gameId"] = GameId, ["payload"] = State(connection.Token) });
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
