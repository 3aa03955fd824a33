/*
 * Declares shared enums: game ids, betting phases, balance status values and the sources a balance
 * write can come from.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace Shared
{
    /// <summary>
    /// No access modifier is given, so this enum is internal and visible only within this assembly.
    /// Its explicit values make casts give 1, 2 or 3.
    /// </summary>
    enum GameId
    {
        SevenUpDown = 1,
        DragonVsTiger=2,
        AndarBhar=3,
    }
    public enum GameState
    {
        canBet,
        cannotBet,
        wait
    }
}

public enum BalanceAvailability
{
    Unknown,
    Refreshing,
    Ready,
    Error
}

public enum BalanceState
{
    Unknown,
    Refreshing,
    Ready,
    Error
}

public enum BalanceWriteSource
{
    Login,
    WalletRefresh,
    BetAccepted,
    BetSettled,
    TakeSettled,
    Transfer,
    Compatibility,
    Server,
    Payout,
    ServerSnapshot,
    BetMutation,
    AuthoritativeGameOrSettlement,
    BetResult,
    Snapshot,
    WalletSettlement,
    GameStateRestore,
    GameResult,
    GamePayout
}
