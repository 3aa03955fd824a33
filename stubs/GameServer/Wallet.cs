// The game server stand-in for the tests and the console start, not the real server.
using System;
using System.Collections.Generic;

namespace GameServer
{
    /// <summary>
    /// Accounts keyed by access token: the token is the account key, standing in for the
    /// sign-in service. An account is made on first use with the starting balance.
    /// All members are thread-safe.
    /// </summary>
    public sealed class Wallet
    {
        private sealed class Account
        {
            // decimal, so repeated bets and wins of cents add up exactly.
            public decimal Balance;
            public bool Suspended;
        }

        private readonly object gate = new object();
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.Ordinal);
        private readonly decimal startBalance;

        /// <summary>Creates an empty wallet whose new accounts start with <paramref name="startBalance"/>.</summary>
        public Wallet(double startBalance)
        {
            this.startBalance = (decimal)startBalance;
        }

        /// <summary>The balance a new account starts with.</summary>
        public double StartBalance => (double)startBalance;

        /// <summary>The account's balance (the account is made if it is new).</summary>
        public double Balance(string token)
        {
            lock (gate) return (double)Get(token).Balance;
        }

        /// <summary>Sets the account's balance.</summary>
        public void SetBalance(string token, double balance)
        {
            lock (gate) Get(token).Balance = (decimal)balance;
        }

        /// <summary>Takes <paramref name="amount"/> off the balance if the balance covers it.</summary>
        /// <returns>False, and no change, when the amount is negative or more than the balance.</returns>
        public bool TryDebit(string token, double amount, out double balance)
        {
            lock (gate)
            {
                var account = Get(token);
                var value = (decimal)amount;
                var ok = value >= 0 && value <= account.Balance;
                if (ok) account.Balance -= value;
                balance = (double)account.Balance;
                return ok;
            }
        }

        /// <summary>Adds <paramref name="amount"/> (not negative) to the balance and returns the new balance.</summary>
        public double Credit(string token, double amount)
        {
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            lock (gate)
            {
                var account = Get(token);
                account.Balance += (decimal)amount;
                return (double)account.Balance;
            }
        }

        /// <summary>Marks the account suspended: it can no longer authenticate.</summary>
        public void Suspend(string token)
        {
            lock (gate) Get(token).Suspended = true;
        }

        /// <summary>True when the account is suspended.</summary>
        public bool IsSuspended(string token)
        {
            lock (gate) return Get(token).Suspended;
        }

        private Account Get(string token)
        {
            if (string.IsNullOrEmpty(token)) throw new ArgumentException("An account needs a non-empty token.", nameof(token));
            if (!accounts.TryGetValue(token, out var account))
            {
                account = new Account { Balance = startBalance };
                accounts.Add(token, account);
            }
            return account;
        }
    }
}
