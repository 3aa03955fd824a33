/*
 * Gives gameplay scenes a way back to the lobby and fills their score labels. Start picks a
 * camera, gathers the scene's exit and close colliders, and writes the balance or "0.00" into
 * TextMesh labels whose names come from subclass overrides. Update polls Escape, the first touch
 * and the left mouse button each frame. A touch or click counts as a hit when it falls inside a
 * padded screen rectangle projected from a bound collider's world bounds. ReturnToLobby loads the
 * lobby scene at most once per instance.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Base controller for gameplay scenes.
///
/// It wires the scene's exit/close colliders so the visible prefab still
/// receives clicks/touches, and fills the named TextMesh labels with the
/// balance or a zero value.
/// </summary>
public abstract class RecoveredLegacyVisualController : MonoBehaviour
{
    private const string LobbySceneName = "02_MainLobby";
    /// <summary>
    /// Widens each side of the projected rectangle, so bounds spanning screen x 100 to 140 accept
    /// input from x 82 to 158.
    /// </summary>
    private const float ExitHitPaddingPixels = 18.0f;

    /// <summary>
    /// Filled once in Start; objects may be destroyed afterwards, which is why hit tests check each
    /// entry for null.
    /// </summary>
    private readonly List<Collider> exitColliders = new List<Collider>();
    private readonly List<Collider2D> exitColliders2D = new List<Collider2D>();

    private Camera sceneCamera;
    /// <summary>
    /// Set before LoadScene and never cleared here, so repeated input before the scene unloads
    /// triggers no second load.
    /// </summary>
    private bool loadingLobby;

    /// <summary>
    /// An empty default makes SetTextMeshValues return at once for controllers that do not override
    /// it.
    /// </summary>
    protected virtual string[] BalanceFieldNames
    {
        get { return new string[0]; }
    }

    protected virtual string[] ZeroValueFieldNames
    {
        get { return new string[0]; }
    }

    protected virtual void Start()
    {
        // A camera on this GameObject wins over Camera.main; if neither exists, every hit test
        // returns false and only Escape leaves.
        sceneCamera = GetComponent<Camera>();
        if (sceneCamera == null)
        {
            sceneCamera = Camera.main;
        }

        // Colliders are collected only here, so exit objects created later are never hit-tested.
        BindExitColliders();
        InitializeVisualFields();
    }

    private void InitializeVisualFields()
    {
        // Uses BalanceService when its instance exists, otherwise the global value; "F2" with the
        // invariant culture turns 12.5 into "12.50" whatever the device locale.
        string balanceText = ((BalanceService.Instance != null)
            ? BalanceService.Instance.AuthoritativeBalance
            : RalraVikGlobals.Balance).ToString("F2", CultureInfo.InvariantCulture);

        SetTextMeshValues(BalanceFieldNames, balanceText);
        SetTextMeshValues(ZeroValueFieldNames, "0.00");
    }

    private void SetTextMeshValues(string[] fieldNames, string value)
    {
        if (fieldNames == null || fieldNames.Length == 0)
        {
            return;
        }

        // Searches every root of this object's own scene, including inactive children, and updates
        // every label whose name matches case-insensitively, not only the first.
        GameObject[] roots = gameObject.scene.GetRootGameObjects();
        for (int r = 0; r < roots.Length; r++)
        {
            TextMesh[] labels = roots[r].GetComponentsInChildren<TextMesh>(true);
            for (int l = 0; l < labels.Length; l++)
            {
                for (int f = 0; f < fieldNames.Length; f++)
                {
                    if (string.Equals(labels[l].gameObject.name, fieldNames[f], System.StringComparison.OrdinalIgnoreCase))
                    {
                        labels[l].text = value;
                        // Stops comparing further names once this label has received the value.
                        break;
                    }
                }
            }
        }
    }

    protected virtual void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ReturnToLobby();
            return;
        }

        // While any touch is active the mouse check is skipped; only touch 0 is read, and it acts
        // when that touch ends.
        if (Input.touchCount > 0)
        {
            Touch touch = Input.GetTouch(0);
            if (touch.phase == TouchPhase.Ended && IsExitAtScreenPoint(touch.position))
            {
                ReturnToLobby();
            }
            return;
        }

        if (Input.GetMouseButtonUp(0) && IsExitAtScreenPoint(Input.mousePosition))
        {
            ReturnToLobby();
        }
    }

    private void BindExitColliders()
    {
        GameObject[] roots = gameObject.scene.GetRootGameObjects();
        for (int r = 0; r < roots.Length; r++)
        {
            Collider[] colliders = roots[r].GetComponentsInChildren<Collider>(true);
            for (int c = 0; c < colliders.Length; c++)
            {
                string colliderName = colliders[c].gameObject.name;
                // Any name containing "exit" or "close" in any case, such as "btnExit" or
                // "CloseButton", is bound.
                if (ContainsIgnoreCase(colliderName, "exit") || ContainsIgnoreCase(colliderName, "close"))
                {
                    exitColliders.Add(colliders[c]);
                }
            }

            Collider2D[] colliders2D = roots[r].GetComponentsInChildren<Collider2D>(true);
            for (int c = 0; c < colliders2D.Length; c++)
            {
                string colliderName = colliders2D[c].gameObject.name;
                if (ContainsIgnoreCase(colliderName, "exit") || ContainsIgnoreCase(colliderName, "close"))
                {
                    exitColliders2D.Add(colliders2D[c]);
                }
            }
        }
    }

    private bool IsExitAtScreenPoint(Vector2 screenPoint)
    {
        if (sceneCamera == null)
        {
            return false;
        }

        for (int i = 0; i < exitColliders.Count; i++)
        {
            Collider collider = exitColliders[i];
            // Colliders bound while inactive are still skipped here until they are enabled and
            // active.
            if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy &&
                BoundsContainScreenPoint(collider.bounds, screenPoint))
            {
                return true;
            }
        }

        for (int i = 0; i < exitColliders2D.Count; i++)
        {
            Collider2D collider = exitColliders2D[i];
            if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy &&
                BoundsContainScreenPoint(collider.bounds, screenPoint))
            {
                return true;
            }
        }

        return false;
    }

    private bool BoundsContainScreenPoint(Bounds bounds, Vector2 screenPoint)
    {
        // Only the two bounds corners are projected; Min and Max reorder them because projection
        // can reverse either axis.
        Vector3 min = sceneCamera.WorldToScreenPoint(bounds.min);
        Vector3 max = sceneCamera.WorldToScreenPoint(bounds.max);
        Rect screenRect = Rect.MinMaxRect(
            Mathf.Min(min.x, max.x) - ExitHitPaddingPixels,
            Mathf.Min(min.y, max.y) - ExitHitPaddingPixels,
            Mathf.Max(min.x, max.x) + ExitHitPaddingPixels,
            Mathf.Max(min.y, max.y) + ExitHitPaddingPixels);

        return screenRect.Contains(screenPoint);
    }

    private void ReturnToLobby()
    {
        if (loadingLobby)
        {
            return;
        }

        loadingLobby = true;
        SceneManager.LoadScene(LobbySceneName);
    }

    private static bool ContainsIgnoreCase(string value, string search)
    {
        return value.IndexOf(search, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
