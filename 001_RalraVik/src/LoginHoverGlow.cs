/*
 * Tracks whether the pointer is over the button, showing the glow on enter or press and hiding it
 * on exit. On release the glow stays only if the pointer is still inside. Enabling the component
 * or calling Bind resets the glow to hidden.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Shows the auth login button's glow layer while hovered or pressed.
/// </summary>
public sealed class LoginHoverGlow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    [SerializeField]
    private Image glow;

    private bool pointerInside;

    public void Bind(Image image)
    {
        glow = image;
        SetVisible(false);
    }

    private void OnEnable()
    {
        pointerInside = false;
        SetVisible(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerInside = true;
        SetVisible(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerInside = false;
        SetVisible(false);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        SetVisible(true);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // Press, drag out, release outside: exit cleared pointerInside, so the glow stays hidden.
        SetVisible(pointerInside);
    }

    private void SetVisible(bool visible)
    {
        // Does nothing while no image is assigned.
        if (glow != null)
        {
            glow.enabled = visible;
        }
    }
}
