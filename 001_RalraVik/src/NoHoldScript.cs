using UnityEngine;

/// <summary>
/// No Hold visual controller.
///
/// Fills the score and bet TextMesh labels and returns to the lobby
/// on Esc or on a click/touch on an exit or close collider.
/// </summary>
public class NoHoldScript : RecoveredLegacyVisualController
{
    protected override string[] BalanceFieldNames
    {
        // The score label shows the current balance on load.
        get { return new[] { "ScoreText" }; }
    }

    protected override string[] ZeroValueFieldNames
    {
        // The bet label starts at "0.00".
        get { return new[] { "BetText" }; }
    }
}
