/*
 * Plays a title animation on the Image as a ping-pong loop at framesPerSecond using unscaled time.
 * Frames come from the serialized array when it has any. Otherwise a Resources sheet is sliced
 * into a columns × rows grid.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class PcmAviatorTitleAnimator : MonoBehaviour
{
    [SerializeField] Sprite[] recoveredFrames;
    [SerializeField] float framesPerSecond = 20f;
    [SerializeField] int columns = 8;
    [SerializeField] int rows = 12;

    Image image;
    Sprite[] frames;
    float elapsed;
    int frame;
    bool reverse;

    void Awake()
    {
        image = GetComponent<Image>();
        var sheet = Resources.Load<Texture2D>("Aviator/Aviator-title-Sprite-Sheet");
        if (image == null) return;

        if (recoveredFrames != null && recoveredFrames.Length > 0)
        {
            frames = recoveredFrames;
            image.enabled = true;
            image.type = Image.Type.Simple;
            image.preserveAspect = true;
            image.sprite = frames[0];
            return;
        }

        if (sheet == null || columns <= 0 || rows <= 0) return;

        image.enabled = true;
        frames = new Sprite[columns * rows];
        var width = (float)sheet.width / columns;
        var height = (float)sheet.height / rows;
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                var index = row * columns + column;
                // Texture rects are measured from the bottom edge, so row 0 is the top strip. With
                // 12 rows on a sheet of height H, row 0 starts at y = H − H/12.
                var rect = new Rect(column * width, sheet.height - (row + 1) * height, width, height);
                frames[index] = Sprite.Create(sheet, rect, new Vector2(0.5f, 0.5f), 100f);
                frames[index].name = "AviatorTitle_" + index;
            }
        }

        image.type = Image.Type.Simple;
        image.preserveAspect = true;
        image.sprite = frames[0];
    }

    void Update()
    {
        if (frames == null || frames.Length < 2) return;
        elapsed += Time.unscaledDeltaTime;
        // Resetting elapsed to zero drops the leftover time, so playback advances at most one
        // frame per Update.
        if (elapsed < 1f / Mathf.Max(1f, framesPerSecond)) return;
        elapsed = 0f;

        if (!reverse) frame++; else frame--;
        // Playback bounces between the ends. With 4 frames the order is 0, 1, 2, 3, 2, 1, 0, 1,
        // and so on.
        if (frame >= frames.Length - 1)
        {
            frame = frames.Length - 1;
            reverse = true;
        }
        if (frame <= 0)
        {
            frame = 0;
            reverse = false;
        }
        image.sprite = frames[frame];
    }
}
