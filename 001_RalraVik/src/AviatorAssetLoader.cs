using System.Collections.Generic;

/// <summary>
/// Sprites for the Aviator components, by key, from Resources/Aviator/ where the other Aviator assets
/// sit. A missing sprite is null, which every caller allows.
/// </summary>
public static class AviatorAssetLoader
{
    private static readonly Dictionary<string, UnityEngine.Sprite> cache = new Dictionary<string, UnityEngine.Sprite>();

    public static UnityEngine.Sprite Sprite(string key)
    {
        if (!cache.TryGetValue(key, out var sprite) || sprite == null)
        {
            sprite = UnityEngine.Resources.Load<UnityEngine.Sprite>("Aviator/" + key);
            cache[key] = sprite;
        }
        return sprite;
    }
}
