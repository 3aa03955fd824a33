/*
 * Logs each active AudioListener at start as an error naming its GameObject.
 */
using UnityEngine;

public class FindAudioListener : MonoBehaviour
{
    AudioListener[] ears;

    void Start()
    {
        ears = FindObjectsOfType<AudioListener>();

        foreach (AudioListener ear in ears)
            Debug.LogError("This ear is attached to : " + ear.gameObject);
    }
}
