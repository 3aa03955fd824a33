using System;

/// <summary>JSON request DTOs only. No namespaces or statics here.</summary>
[Serializable]
public sealed class BingoBetRequest
{
    public string gkId;
    public int[] target_bet;
    public string roundId;
}

[Serializable]
public sealed class BingoGkRequest
{
    public string gkId;
}

[Serializable]
public sealed class BingoDoubleUpRequest
{
    public string gkId;
    public string double_Up;
}
