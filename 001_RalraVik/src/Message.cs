/*
 * Serializable plain data classes for response payloads. Bet and double-up replies wrap a typed
 * data object beside a message string. The balance reply carries the point total, the win amount
 * and a persisted round. The error reply holds only a message. Field names use snake_case such as
 * win_amount, as in the payload keys.
 */
using System;
using System.Collections.Generic;

// ─── Bet placed response ──────────────────────────────────────────────────────
[System.Serializable]
public class BingoBetPlacedData
{
    public List<int> bingo;
    public int       win_amount;
    public float     point;
    public List<string> winning_cells;
}

[System.Serializable]
public class BingoBetPlacedResponse
{
    public string            message;
    public BingoBetPlacedData data;
}

// ─── Double up response ───────────────────────────────────────────────────────
[System.Serializable]
public class BingoDoubleUpData
{
    public int double_up_number;
    public int win_amount;
}

[System.Serializable]
public class BingoDoubleUpResponse
{
    public string          message;
    public BingoDoubleUpData data;
}

// ─── Generic balance response (take_profit, clear_round) ─────────────────────
[System.Serializable]
public class BingoBalanceResponse
{
    public float point;
    public int   win_amount;
    /// <summary>
    /// The nested round lets a balance reply restore bets, drawn numbers, winning cells and status
    /// in one object.
    /// </summary>
    public BingoPersistedRound round;
}

[System.Serializable]
public class BingoPersistedRound
{
    public string id;
    public List<int> bets;
    public List<int> drawn;
    public int multiplier;
    public int win_amount;
    public List<string> winning_cells;
    public string status;
}

// ─── Error response ───────────────────────────────────────────────────────────
[System.Serializable]
public class BingoErrorResponse
{
    public string message;
}
