// The game server stand-in for the tests and the console start, not the real server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    /// <summary>
    /// Bingo (HTTP only): plain rounds that give the client the fields it sends and reads. A round
    /// draws five numbers from 1 to 90 and a multiplier (1, or 2 for "Double"); bet slot k
    /// (0..5) holds the numbers 15k+1..15k+15, and each drawn number pays the stake on its slot
    /// times the multiplier. Double-up draws a number: small is 1-45, big 46-90; a right guess
    /// doubles the win, a wrong one loses it. Take credits the win. Every endpoint takes the
    /// bearer token as the account.
    /// </summary>
    public sealed class BingoRounds : IGameRounds
    {
        /// <summary>Numbers on the card, and how many each bet slot holds.</summary>
        public const int Numbers = 90, NumbersPerSlot = 15;
        public const int MinimumTotal = 5, MaximumSlip = 5000;

        private sealed class Account
        {
            public int PendingWin;
            public JObject LastRound;
            // Each accepted round's reply by its roundId, so a repeated roundId is answered again
            // without a second charge.
            public readonly Dictionary<string, JObject> Replies = new Dictionary<string, JObject>(StringComparer.Ordinal);
        }

        private readonly object gate = new object();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.Ordinal);
        private readonly Random random = new Random();
        private GameServerHost host;
        private int[] nextNumbers;
        private int nextMultiplier;
        private int? nextDoubleUpNumber;
        private int failNextBetReply;
        private bool omitNextTakeBalance;

        public string GameId => "2";

        public void Attach(GameServerHost host)
        {
            this.host = host;
        }

        public void Handle(GameConnection connection, string command, JObject payload, string requestId)
        {
            // Bingo sends no socket commands: its calls are the HTTP endpoints below.
        }

        public void MapEndpoints(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapPost("/user/bingoGetBalance", (RequestDelegate)(context => Serve(context, GetBalance)));
            endpoints.MapPost("/user/bingoBetsPlaced", (RequestDelegate)(context => Serve(context, PlaceBets)));
            endpoints.MapPost("/user/bingoDoubleUp", (RequestDelegate)(context => Serve(context, DoubleUp)));
            endpoints.MapPost("/user/bingoTakeAmount", (RequestDelegate)(context => Serve(context, TakeAmount)));
        }

        /// <summary>For tests: the next round draws these five numbers (1-90) with this multiplier (1 or 2).</summary>
        public void SetNextRound(int[] numbers, int multiplier)
        {
            lock (gate)
            {
                nextNumbers = numbers.ToArray();
                nextMultiplier = multiplier;
            }
        }

        /// <summary>For tests: the next double-up draws this number.</summary>
        public void SetNextDoubleUp(int number)
        {
            lock (gate) nextDoubleUpNumber = number;
        }

        /// <summary>For tests: the next bet is taken as usual but answered with this status, as a lost reply would be.</summary>
        public void FailNextBetReply(int status)
        {
            lock (gate) failNextBetReply = status;
        }

        /// <summary>For tests: the next take is made as usual but its reply leaves out the balance.</summary>
        public void OmitNextTakeBalance()
        {
            lock (gate) omitNextTakeBalance = true;
        }

        private async Task Serve(HttpContext context, Func<string, JObject, (int, JObject)> handle)
        {
            var token = GameServerHost.BearerToken(context.Request);
            if (token == null)
            {
                await GameServerHost.WriteJsonAsync(context, 401, Message("Unauthorized"));
                return;
            }
            JObject body;
            try
            {
                using (var reader = new StreamReader(context.Request.Body))
                    body = JObject.Parse(await reader.ReadToEndAsync());
            }
            catch (Exception)
            {
                await GameServerHost.WriteJsonAsync(context, 400, Message("Invalid JSON body"));
                return;
            }
            int status;
            JObject reply;
            lock (gate) (status, reply) = handle(token, body);
            await GameServerHost.WriteJsonAsync(context, status, reply);
        }

        private (int, JObject) GetBalance(string token, JObject body)
        {
            var account = Get(token);
            return (200, new JObject
            {
                ["point"] = host.Balance(token),
                ["win_amount"] = account.PendingWin,
                ["round"] = account.LastRound?.DeepClone() ?? JValue.CreateNull()
            });
        }

        private (int, JObject) PlaceBets(string token, JObject body)
        {
            var account = Get(token);
            var roundId = (string)body["roundId"];
            if (!string.IsNullOrEmpty(roundId) && account.Replies.TryGetValue(roundId, out var earlier))
            {
                return (200, WithPoint(earlier, host.Balance(token)));
            }
            if (account.PendingWin > 0)
            {
                return (409, Message("Previous win waiting: take it or double up first."));
            }

            var bets = (body["target_bet"] as JArray)?.Select(b => b.Type == JTokenType.Integer ? (int)b : -1).ToArray();
            if (bets == null || bets.Length != 6 || bets.Any(b => b < 0 || b > MaximumSlip))
            {
                return (400, Message("target_bet must be six stakes of 0 to " + MaximumSlip));
            }
            var total = bets.Sum();
            if (total < MinimumTotal)
            {
                return (400, Message("Minimum total bet is " + MinimumTotal));
            }
            if (!host.Wallet.TryDebit(token, total, out var balance))
            {
                return (400, Message("Insufficient balance"));
            }

            int[] drawn;
            int multiplier;
            if (nextNumbers != null)
            {
                drawn = nextNumbers;
                multiplier = nextMultiplier;
                nextNumbers = null;
            }
            else
            {
                drawn = Enumerable.Range(1, Numbers).OrderBy(_ => random.Next()).Take(5).ToArray();
                multiplier = random.Next(5) == 0 ? 2 : 1;
            }
            var winning = drawn.Where(n => bets[Slot(n)] > 0).ToArray();
            var win = winning.Sum(n => bets[Slot(n)]) * multiplier;
            var cells = new JArray(winning.Select(n => n.ToString()));

            account.PendingWin = win;
            account.LastRound = new JObject
            {
                ["id"] = roundId,
                ["bets"] = new JArray(bets),
                ["drawn"] = new JArray(drawn),
                ["multiplier"] = multiplier,
                ["win_amount"] = win,
                ["winning_cells"] = cells,
                ["status"] = win > 0 ? "pending" : "settled"
            };
            var reply = WithPoint(new JObject
            {
                ["message"] = "Bets placed",
                ["data"] = new JObject
                {
                    ["bingo"] = new JArray(drawn.Concat(new[] { multiplier })),
                    ["win_amount"] = win,
                    ["winning_cells"] = cells.DeepClone()
                }
            }, balance);
            if (!string.IsNullOrEmpty(roundId)) account.Replies[roundId] = reply;

            if (failNextBetReply != 0)
            {
                var status = failNextBetReply;
                failNextBetReply = 0;
                return (status, Message("Bad gateway"));
            }
            return (200, reply);
        }

        private (int, JObject) DoubleUp(string token, JObject body)
        {
            var account = Get(token);
            var choice = (string)body["double_Up"];
            if (account.PendingWin <= 0)
            {
                return (409, Message("Nothing to double"));
            }
            if (choice != "small" && choice != "big")
            {
                return (400, Message("double_Up must be small or big"));
            }

            var number = nextDoubleUpNumber ?? random.Next(1, Numbers + 1);
            nextDoubleUpNumber = null;
            var won = choice == "small" ? number <= Numbers / 2 : number > Numbers / 2;
            account.PendingWin = won ? account.PendingWin * 2 : 0;
            account.LastRound["win_amount"] = account.PendingWin;
            account.LastRound["status"] = won ? "pending" : "settled";
            return (200, new JObject
            {
                ["message"] = won ? "Double-up won" : "Double-up lost",
                ["data"] = new JObject { ["double_up_number"] = number, ["win_amount"] = account.PendingWin }
            });
        }

        private (int, JObject) TakeAmount(string token, JObject body)
        {
            var account = Get(token);
            if (account.PendingWin <= 0)
            {
                return (409, Message("Nothing to take"));
            }

            var taken = account.PendingWin;
            var balance = host.Wallet.Credit(token, taken);
            account.PendingWin = 0;
            account.LastRound["status"] = "settled";
            var reply = new JObject { ["message"] = "Amount taken", ["data"] = new JObject { ["win_amount"] = taken } };
            if (omitNextTakeBalance)
            {
                omitNextTakeBalance = false;
                return (200, reply);
            }
            return (200, WithPoint(reply, balance));
        }

        /// <summary>The bet slot (0..5) that holds the number.</summary>
        private static int Slot(int number)
        {
            return Math.Clamp((number - 1) / NumbersPerSlot, 0, 5);
        }

        /// <summary>A copy of the reply with the balance as "point" both at the root and in "data", where the client looks.</summary>
        private static JObject WithPoint(JObject reply, double balance)
        {
            var copy = (JObject)reply.DeepClone();
            copy["point"] = balance;
            copy["data"]["point"] = balance;
            return copy;
        }

        private static JObject Message(string message)
        {
            return new JObject { ["message"] = message };
        }

        private Account Get(string token)
        {
            if (!accounts.TryGetValue(token, out var account))
            {
                account = new Account();
                accounts.Add(token, account);
            }
            return account;
        }
    }
}
