/*
 * Holds two serialized buttons and shows or hides its own GameObject through SetLanguagePanel.
 */
using UnityEngine;
using UnityEngine.UI;

public class LanguagePanel : MonoBehaviour
{

    [SerializeField]
    private Button settingsButton;

    [SerializeField]
    private Button okButton;

    void Start()
    {

    }

    public void SetLanguagePanel(bool value)
    {
        gameObject.SetActive(value);
    }

}
