/*
 * Holds shared runtime helpers: filtering and totalling bet tickets, reading Socket.IO JSON
 * packets without throwing, pacing the animated payout count-up, tracking the take and transfer
 * state of a pending payout, formatting the round clock, playing each round outcome sound once,
 * and rejecting stale server snapshots. PendingPayoutState, RoundOutcomeAudioGate and
 * ServerSnapshotGuard keep state across calls on the same instance; the other classes are static
 * and keep none. PayoutTransferPlan compares against Time.realtimeSinceStartup, so any start time
 * passed to it must come from that same clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using SocketIO;
using UnityEngine;

namespace RalraVik.Games.Runtime
{
    public static class BetTicket
    {
        /// <summary>
        /// Replaces the destination's contents with only the source entries above zero, so {1: 5,
        /// 2: 0, 3: -1} becomes {1: 5}.
        /// </summary>
        public static void CopyPositive(IDictionary<int, double> source, IDictionary<int, double> destination)
        {
            destination.Clear();
            foreach (KeyValuePair<int, double> item in source)
            {
                if (item.Value > 0)
                {
                    destination[item.Key] = item.Value;
                }
            }
        }

        /// <summary>
        /// Sums positive stakes only, so {1: 5, 2: -3} totals 5 and an empty ticket totals 0.
        /// </summary>
        public static double Total(IReadOnlyDictionary<int, double> ticket)
        {
            double total = 0;
            foreach (KeyValuePair<int, double> item in ticket)
            {
                if (item.Value > 0)
                {
                    total += item.Value;
                }
            }

            return total;
        }
    }

    public static class GamePacketReader
    {
        /// <summary>
        /// Returns null when the event or its data is missing, when the text is not valid JSON, or
        /// when the JSON is not an object.
        /// </summary>
        public static JObject ParseOrNull(SocketIOEvent socketEvent)
        {
            try
            {
                return JObject.Parse(socketEvent?.data?.ToString() ?? string.Empty);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Missing keys on the empty object give null tokens, which the Read helpers below turn
        /// into their fallbacks.
        /// </summary>
        public static JObject ParseOrEmpty(SocketIOEvent socketEvent)
        {
            return ParseOrNull(socketEvent) ?? new JObject();
        }

        /// <summary>
        /// Missing and JSON null tokens give the fallback. Numeric strings such as "42" are parsed
        /// with the invariant culture, and any other token goes through Json.NET conversion, where
        /// a failure also gives the fallback.
        /// </summary>
        public static long ReadLong(JToken token, long fallback)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }

            long value;
            if (token.Type == JTokenType.String && long.TryParse(
                token.Value<string>(),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value))
            {
                return value;
            }

            try
            {
                return token.Value<long>();
            }
            catch
            {
                return fallback;
            }
        }

        public static int ReadInt(JToken token, int fallback)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }

            int value;
            // NumberStyles.Any accepts thousands separators and currency symbols, and "1.0" is
            // rejected for int. Culture is fixed for the text and the parse, so decimal points read
            // the same everywhere.
            return int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Parses the token's invariant-culture text with NumberStyles.Any, so 2.5 and "2.5" both
        /// read as 2.5 on any device locale.
        /// </summary>
        public static double ReadDouble(JToken token, double fallback)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }

            double value;
            return double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Missing and JSON null tokens give the fallback; any other token is returned as its own
        /// text.
        /// </summary>
        public static string ReadString(JToken token, string fallback = "")
        {
            return token == null || token.Type == JTokenType.Null ? fallback : token.ToString();
        }
    }

    /// <summary>
    /// Splits a payout into ticks, each followed by a delay that shrinks as progress grows, and
    /// caps the whole count-up at MaximumDurationSeconds of real time.
    /// </summary>
    public static class PayoutTransferPlan
    {
        public const float MaximumDurationSeconds = 2f;
        public const int MaximumVisualTicks = 120;
        public const float VisualSpeedMultiplier = 3f;

        /// <summary>
        /// Gives one tick per whole unit of payout, rounded up and kept between 1 and 120. For
        /// example, 3.4 gives 4, zero or a negative payout gives 1, and 500 gives 120.
        /// </summary>
        public static int TickCount(double payout)
        {
            return Mathf.Clamp(Mathf.CeilToInt((float)Math.Max(0, payout)), 1, MaximumVisualTicks);
        }

        /// <summary>
        /// Eases the delay from 0.14 s toward 0.018 s and then divides it by the speed multiplier.
        /// Progress 0 gives about 0.047 s and progress 1 about 0.0066 s.
        /// </summary>
        public static float CascadeDelaySeconds(float progress)
        {
            float easedDelay = Mathf.Lerp(0.14f, 0.018f, 1f - Mathf.Exp(-4.2f * progress));
            return easedDelay / VisualSpeedMultiplier;
        }

        public static bool HasTimeRemaining(float startedAt)
        {
            return Time.realtimeSinceStartup - startedAt < MaximumDurationSeconds;
        }

        /// <summary>
        /// Trims the request to the time left and never goes below zero. If started 1.5 s ago, a
        /// 0.2 s request stays 0.2; if started 2.1 s ago, it becomes 0.
        /// </summary>
        public static float RemainingDelay(float startedAt, float requestedDelay)
        {
            float remaining = MaximumDurationSeconds - (Time.realtimeSinceStartup - startedAt);
            return Mathf.Max(0f, Mathf.Min(requestedDelay, remaining));
        }

        /// <summary>
        /// Floors the amount to cents. Payout 10 at tick 1 of 4 gives 2.5, and payout 3.333 at tick
        /// 1 of 3 gives 1.11.
        /// </summary>
        public static double TransferredAmount(double payout, int tick, int tickCount)
        {
            // The last tick returns the exact payout, so cents lost to flooring still reach the
            // total.
            if (tick >= tickCount)
            {
                return Math.Max(0, payout);
            }

            double progress = tick / (double)Mathf.Max(1, tickCount);
            return Math.Floor(Math.Max(0, payout) * progress * 100) / 100;
        }
    }

    /// <summary>
    /// Tracks one unclaimed payout. Restore loads it with both flags off, BeginTake marks a
    /// request, BeginTransfer marks the count-up as running, RejectTake reopens it, and Clear
    /// empties it.
    /// </summary>
    public sealed class PendingPayoutState
    {
        public double Amount { get; private set; }
        public string SettlementId { get; private set; } = string.Empty;
        public string RoundId { get; private set; } = string.Empty;
        public bool TakeRequested { get; private set; }
        public bool TransferInProgress { get; private set; }
        /// <summary>
        /// Once BeginTake succeeds, further calls fail until RejectTake, Restore or Clear resets
        /// the flags.
        /// </summary>
        public bool CanTake { get { return Amount > 0 && !TakeRequested && !TransferInProgress; } }

        public void Restore(double amount, string settlementId, string roundId)
        {
            // A negative amount is stored as 0, which also makes CanTake false.
            Amount = Math.Max(0, amount);
            SettlementId = settlementId ?? string.Empty;
            RoundId = roundId ?? string.Empty;
            TakeRequested = false;
            TransferInProgress = false;
        }

        public bool BeginTake()
        {
            if (!CanTake)
            {
                return false;
            }

            TakeRequested = true;
            return true;
        }

        public void BeginTransfer()
        {
            TransferInProgress = true;
        }

        /// <summary>
        /// Keeps the amount and ids, so the same payout can be taken again.
        /// </summary>
        public void RejectTake()
        {
            TakeRequested = false;
            TransferInProgress = false;
        }

        public void Clear()
        {
            Amount = 0;
            SettlementId = string.Empty;
            RoundId = string.Empty;
            TakeRequested = false;
            TransferInProgress = false;
        }
    }

    public static class RoundClockFormatter
    {
        /// <summary>
        /// Rounds up to whole seconds and clamps at zero. 65.2 gives "01:06" padded or "1:06"
        /// unpadded, and -3 gives "00:00" or "0:00".
        /// </summary>
        public static string Format(float seconds, bool padMinutes)
        {
            int rounded = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return padMinutes
                ? string.Format("{0:00}:{1:00}", rounded / 60, rounded % 60)
                : string.Format("{0}:{1:00}", rounded / 60, rounded % 60);
        }
    }

    public sealed class RoundOutcomeAudioGate
    {
        private const int MaximumRememberedOutcomes = 128;
        private readonly HashSet<string> played = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> order = new Queue<string>();

        public bool TryMarkVisibleRoundPlayed(
            string outcomeRoundId,
            string currentRoundId,
            string previousRoundId,
            string outcome,
            string detail = "")
        {
            // An outcome for any round other than the current or previous one returns false and is
            // not recorded.
            return (string.Equals(outcomeRoundId, currentRoundId, StringComparison.Ordinal)
                || string.Equals(outcomeRoundId, previousRoundId, StringComparison.Ordinal))
                && TryMarkPlayed(outcomeRoundId, outcome, detail);
        }

        public bool TryMarkPlayed(string roundId, string outcome, string detail = "")
        {
            if (string.IsNullOrEmpty(roundId) || string.IsNullOrEmpty(outcome))
            {
                return false;
            }

            // A null detail matches an empty one, and the same round can sound once per distinct
            // outcome and detail pair.
            string key = roundId + "|" + outcome + "|" + (detail ?? string.Empty);
            if (!played.Add(key))
            {
                return false;
            }

            order.Enqueue(key);
            // Drops the oldest keys first, so once 128 newer keys have arrived, an evicted outcome
            // can play again.
            while (order.Count > MaximumRememberedOutcomes)
            {
                played.Remove(order.Dequeue());
            }

            return true;
        }
    }

    /// <summary>
    /// Rejects snapshots whose server time lies more than the tolerance behind the newest time
    /// accepted so far.
    /// </summary>
    public sealed class ServerSnapshotGuard
    {
        private readonly long toleranceMilliseconds;

        public long LastAcceptedServerTime { get; private set; }

        public ServerSnapshotGuard(long toleranceMilliseconds = 250)
        {
            this.toleranceMilliseconds = toleranceMilliseconds;
        }

        public bool ShouldAccept(long serverTimeMilliseconds)
        {
            // Zero or negative times are accepted and leave LastAcceptedServerTime unchanged.
            if (serverTimeMilliseconds <= 0)
            {
                return true;
            }

            // With the default 250 ms tolerance and a last time of 10000, 9800 is accepted (10050
            // is not below 10000) but 9700 is rejected.
            if (LastAcceptedServerTime > 0
                && serverTimeMilliseconds + toleranceMilliseconds < LastAcceptedServerTime)
            {
                return false;
            }

            // A slightly older time can be accepted without moving the mark, so the mark only ever
            // moves forward.
            if (serverTimeMilliseconds > LastAcceptedServerTime)
            {
                LastAcceptedServerTime = serverTimeMilliseconds;
            }

            return true;
        }
    }
}
