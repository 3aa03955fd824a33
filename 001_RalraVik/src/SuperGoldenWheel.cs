using UnityEngine;

/// <summary>
/// Super Golden Wheel visual controller.
///
/// Fills the bet marker labels and winner/dup readouts with zero and the
/// score label with the balance; collider-backed close returns to the lobby.
/// </summary>
public class SuperGoldenWheel : RecoveredLegacyVisualController
{
    protected override string[] BalanceFieldNames
    {
        get { return new[] { "ScoreText" }; }
    }

    protected override string[] ZeroValueFieldNames
    {
        get
        {
            // All these labels start at "0.00"; the eight bet markers are matched by exact name,
            // ignoring case.
            return new[]
            {
                "WinnerText",
                "DupBonusText",
                "Bet1", "Bet2", "Bet3", "Bet4", "Bet5", "Bet6", "Bet7", "Bet8"
            };
        }
    }
}
