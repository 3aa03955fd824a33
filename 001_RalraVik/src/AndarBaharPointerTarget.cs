using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine;
using LobbyScripts;
using Newtonsoft.Json;
using UnityEngine.EventSystems;

/// <summary>
/// Relays pointer events to the controller from both EventSystem and OnMouse callbacks, so either
/// input path drives it.
/// </summary>
public sealed class AndarBaharPointerTarget : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler,
    IPointerDownHandler, IPointerUpHandler
{
    AndarBaharScript controller;
    bool pointerHandled;
    bool mouseHeld;

    public void Configure(AndarBaharScript owner)
    {
        controller = owner;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        controller?.PointerEnter(gameObject);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        controller?.PointerExit(gameObject);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // A press OnMouseDown already reported (mouse callbacks can run first) is not reported
        // again. Otherwise the flag makes OnMouseDown skip this press; OnPointerUp clears it.
        if (mouseHeld)
            return;
        pointerHandled = true;
        controller?.PointerDown(gameObject);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // Only reports a release for a press this pointer path forwarded.
        if (!pointerHandled)
            return;

        pointerHandled = false;
        controller?.PointerUp(gameObject);
    }

    void OnMouseEnter()
    {
        controller?.PointerEnter(gameObject);
    }

    void OnMouseExit()
    {
        controller?.PointerExit(gameObject);
    }

    void OnMouseDown()
    {
        if (pointerHandled)
            return;

        mouseHeld = true;
        controller?.PointerDown(gameObject);
    }

    void OnMouseUp()
    {
        // Only reports a release for a press this mouse path forwarded.
        if (!mouseHeld)
            return;

        mouseHeld = false;
        controller?.PointerUp(gameObject);
    }
}
