using UnityEngine;

/// <summary>
/// Only holds the splash and login screen objects; Update does nothing.
/// </summary>
public class Transition : MonoBehaviour
{
    public GameObject SplashScreen;
    public GameObject LoginScreen;

    // Update is called once per frame
    void Update()
    {

    }
}
