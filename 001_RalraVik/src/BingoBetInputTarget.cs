using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Relays a tap on one bet button to Bingo as SelectBet with the button's index. Bingo's own click
/// loop skips BetButton hits, so this is the only way a bet gets placed; it listens to both
/// EventSystem and OnMouse callbacks, so either input path drives it.
/// </summary>
public sealed class BingoBetInputTarget : MonoBehaviour, IPointerDownHandler
{
    Bingo controller;
    int slotIndex;
    int reportedFrame = -1;

    /// <summary>Called from both Bingo.Awake and Bingo.Start, so it only stores the values.</summary>
    public void Configure(Bingo owner, int index)
    {
        controller = owner;
        slotIndex = index;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        Relay();
    }

    void OnMouseDown()
    {
        Relay();
    }

    void Relay()
    {
        // A press can reach both callbacks in one frame; it counts as a single bet.
        if (reportedFrame == Time.frameCount)
            return;

        reportedFrame = Time.frameCount;
        controller?.SelectBet(slotIndex);
    }
}
