using UnityEngine;

/// <summary>
/// The roulette scene's legacy wheel spinner with its wheel sound. FunRoulette spins the wheel
/// itself: it switches this off and keeps the sound quiet.
/// </summary>
public class SpinWheelWithoutPlugin : MonoBehaviour
{
    public AudioSource wheelsound;
}
