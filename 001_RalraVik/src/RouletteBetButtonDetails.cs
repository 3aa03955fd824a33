using UnityEngine;

/// <summary>
/// Marks a roulette bet button in the scene. The scene controllers route its taps themselves and
/// switch it off, so it holds nothing of its own.
/// </summary>
public class RouletteBetButtonDetails : MonoBehaviour
{
}
