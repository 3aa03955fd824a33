/*
 * Loops forever over the listed objects, switching each on for interval seconds and then off
 * before moving to the next in list order.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BingoTitleAnimation : MonoBehaviour
{
    [SerializeField] private List<GameObject> titleSprites = new List<GameObject>();
    [SerializeField] private float interval = 0.5f;

    void Start()
    {
        StartCoroutine(CycleSprites());
    }

    private IEnumerator CycleSprites()
    {
        while (true)
        {
            // With no entries it yields one frame per pass, so the endless loop never locks up a
            // single frame.
            if (titleSprites == null || titleSprites.Count == 0)
            {
                yield return null;
                continue;
            }
            foreach (var sprite in titleSprites)
            {
                sprite.SetActive(true);
                yield return new WaitForSeconds(interval);
                sprite.SetActive(false);
            }
        }
    }
}
