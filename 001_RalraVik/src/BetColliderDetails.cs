using UnityEngine;

/// <summary>Marks a collider in a casino scene as a bet spot; the scene controller routes taps on it.</summary>
public class BetColliderDetails : MonoBehaviour
{
}
