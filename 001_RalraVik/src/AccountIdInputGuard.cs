/*
 * Filters each typed character to a decimal digit through onValidateInput, and on every value
 * change (and once in Awake) rebuilds the text from its first eight digits, writing it back
 * without raising change events. Normalize then collapses the caret and selection to the end, and
 * LateUpdate repeats that collapse every frame while the field is focused.
 */
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Restricts the login account field to at most eight decimal digits (e.g. 12345678).
/// Attach to the account InputField on the auth screen; keeps the caret and selection at the end of the text.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(InputField))]
public sealed class AccountIdInputGuard : MonoBehaviour
{
    private const int AccountDigits = 8;

    private InputField field;
    private bool normalizing;

    private void Awake()
    {
        field = GetComponent<InputField>();
        field.characterValidation = InputField.CharacterValidation.None;
        field.keyboardType = TouchScreenKeyboardType.NumberPad;
        field.onValidateInput = ValidateCharacter;
        field.onValueChanged.AddListener(Normalize);
        // Cleans any text already in the field at startup, e.g. "12a3" becomes "123".
        Normalize(field.text);
    }

    private char ValidateCharacter(string currentText, int characterIndex, char addedChar)
    {
        if (addedChar < '0' || addedChar > '9')
        {
            // A null character tells InputField to drop the keystroke.
            return '\0';
        }

        return addedChar;
    }

    private void Normalize(string raw)
    {
        // Reentry guard for the write-back below.
        if (normalizing)
        {
            return;
        }

        StringBuilder digits = new StringBuilder(AccountDigits);
        if (!string.IsNullOrEmpty(raw))
        {
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] >= '0' && raw[i] <= '9')
                {
                    digits.Append(raw[i]);
                }

                // Checked after each append, so scanning stops at eight digits: "1-2345678 99"
                // yields "12345678".
                if (digits.Length >= AccountDigits)
                {
                    break;
                }
            }
        }

        string sanitized = digits.ToString();
        // Writes only when the text changed, leaving valid input untouched.
        if (field.text != sanitized)
        {
            normalizing = true;
            field.SetTextWithoutNotify(sanitized);
            normalizing = false;
        }

        CollapseSelectionToEnd();
    }

    private void LateUpdate()
    {
        // Runs each frame, so a click or drag cannot leave a mid-text caret or selection.
        if (field != null && field.isFocused)
        {
            CollapseSelectionToEnd();
        }
    }

    private void CollapseSelectionToEnd()
    {
        int length = field.text != null ? field.text.Length : 0;
        field.caretPosition = length;
        field.selectionAnchorPosition = length;
        field.selectionFocusPosition = length;
    }

    private void OnDestroy()
    {
        if (field != null)
        {
            // Removes only the listener added in Awake.
            field.onValueChanged.RemoveListener(Normalize);
        }
    }
}
