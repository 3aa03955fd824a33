using UnityEngine;

/// <summary>
/// The roulette scene's per-object click router. FunRoulette reads the pointer itself and switches
/// this off on every object it binds.
/// </summary>
public class RoulettePointerTarget : MonoBehaviour
{
}
