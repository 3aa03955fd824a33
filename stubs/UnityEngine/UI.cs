// Stand-in for Unity's UI (canvas, graphics, buttons, toggles, input fields), its event system and
// TextMesh Pro text. Nothing is drawn: graphics keep their values, the event system hit-tests the
// pointer against their rects and sends the pointer events, and input fields take typed text.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>A UI root. In overlay mode its children's rects are screen pixels; in world space the camera maps them.</summary>
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component { }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = eventSystem; }
        internal EventSystem currentInputModule;
        public bool used { get; private set; }
        public void Use() { used = true; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public float distance { get; set; }
        public int depth { get; set; }
        public Vector2 screenPosition { get; set; }
    }

    /// <summary>
    /// The event system with its pointer input module: each frame it hit-tests the pointer against
    /// the UI graphics and sends enter, exit, down, up and click to the nearest handler up the
    /// hierarchy; it also sends OnMouse… messages to the collider under the pointer, as Unity does.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        private static readonly List<GameObject> hovered = new List<GameObject>();
        private static GameObject pressTarget, clickTarget, mouseOver, mouseDown;

        /// <summary>
        /// The setter ignores its value; in Unity assigning it makes that event system the current
        /// one.
        /// </summary>
        public static EventSystem current { get { systems.RemoveAll(s => !s); return systems.FirstOrDefault(s => s.isActiveAndEnabled); } set { } }
        public GameObject currentSelectedGameObject { get; private set; }

        private void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }
        private void OnDisable() { systems.Remove(this); }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            currentSelectedGameObject?.GetComponent<InputField>()?.Deselect();
            currentSelectedGameObject = selected;
            selected?.GetComponent<InputField>()?.Select();
        }

        /// <summary>Graphics under the position that take raycasts, the top-most first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> results)
        {
            results.Clear();
            int depth = 0;
            foreach (GameObject go in Hit(eventData.position)) results.Add(new RaycastResult { gameObject = go, depth = depth++, screenPosition = eventData.position });
        }

        private static IEnumerable<GameObject> Hit(Vector2 screen)
        {
            var order = new List<Graphic>();
            foreach (GameObject root in SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().Concat(
                         Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null && t.gameObject.scene != SceneManagement.SceneManager.GetActiveScene()).Select(t => t.gameObject)))
            {
                Walk(root.transform, order);
            }
            // Only hierarchy order decides which graphic is on top; canvas sortingOrder and
            // overrideSorting are not consulted, unlike Unity, which sorts hits across canvases by
            // them.
            order.Reverse();
            return order.Where(g => g.raycastTarget && g.isActiveAndEnabled && g.ScreenRect().Contains(screen) && !Blocked(g)).Select(g => g.gameObject);
        }

        private static bool Blocked(Graphic g)
        {
            for (Transform t = g.transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.isActiveAndEnabled && !group.blocksRaycasts) return true;
            }
            return false;
        }

        private static void Walk(Transform t, List<Graphic> order)
        {
            if (!t.gameObject.activeInHierarchy) return;
            order.AddRange(t.GetComponents<Graphic>());
            foreach (Transform child in t.Children) Walk(child, order);
        }

        private static T Handler<T>(GameObject go, out GameObject owner) where T : class
        {
            for (Transform t = go?.transform; t != null; t = t.parent)
            {
                if (t.GetComponents<T>().Any()) { owner = t.gameObject; return t.GetComponents<T>().First(); }
            }
            owner = null;
            return null;
        }

        private static void Send<T>(GameObject go, Action<T> call) where T : class
        {
            if (go == null) return;
            foreach (T h in go.GetComponents<T>().ToArray())
            {
                if (h is Behaviour b && !b.isActiveAndEnabled) continue;
                call(h);
            }
        }

        /// <summary>Runs once a frame from the player loop, before Update.</summary>
        internal static void ProcessPointer()
        {
            if (!Input.PointerPresent) return;
            Vector2 screen = Input.mousePosition;
            SendMouseMessages(screen);
            EventSystem system = current;
            if (system == null) return;
            var data = new PointerEventData(system) { position = screen };
            GameObject top = Hit(screen).FirstOrDefault();
            var chain = new List<GameObject>();
            for (Transform t = top?.transform; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (GameObject left in hovered.Where(h => !chain.Contains(h)).ToArray())
            {
                hovered.Remove(left);
                if (left) Send<IPointerExitHandler>(left, h => h.OnPointerExit(data));
            }
            foreach (GameObject entered in chain.Where(c => !hovered.Contains(c)).Reverse().ToArray())
            {
                hovered.Add(entered);
                Send<IPointerEnterHandler>(entered, h => h.OnPointerEnter(data));
            }
            // Only the left button is handled; right and middle presses send no pointer events
            // here, unlike Unity's input module.
            if (Input.GetMouseButtonDown(0))
            {
                data.pressPosition = screen;
                Handler<IPointerDownHandler>(top, out pressTarget);
                Handler<IPointerClickHandler>(top, out clickTarget);
                system.SetSelectedGameObject(pressTarget ?? clickTarget);
                Send<IPointerDownHandler>(pressTarget, h => h.OnPointerDown(data));
            }
            if (Input.GetMouseButtonUp(0))
            {
                GameObject pressed = pressTarget, clicked = clickTarget;
                pressTarget = clickTarget = null;
                Send<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
                Handler<IPointerClickHandler>(top, out GameObject releasedOn);
                if (clicked != null && clicked == releasedOn) Send<IPointerClickHandler>(clicked, h => h.OnPointerClick(data));
            }
        }

        /// <summary>OnMouseEnter/Exit/Down/Up/UpAsButton/Drag on the nearest collider under the pointer.</summary>
        private static void SendMouseMessages(Vector2 screen)
        {
            Camera cam = Camera.main;
            GameObject over = null;
            if (cam != null)
            {
                Ray ray = cam.ScreenPointToRay(screen);
                RaycastHit hit3 = Physics.RaycastAll(ray).FirstOrDefault();
                RaycastHit2D hit2 = Physics2D.GetRayIntersection(ray);
                over = hit3.collider != null && (!hit2 || hit3.distance <= hit2.distance) ? hit3.collider.gameObject : hit2 ? hit2.collider.gameObject : null;
            }
            if (over != mouseOver)
            {
                if (mouseOver) SendAll(mouseOver, "OnMouseExit");
                mouseOver = over;
                if (over) SendAll(over, "OnMouseEnter");
            }
            else if (over) SendAll(over, "OnMouseOver");
            if (Input.GetMouseButtonDown(0) && over) { mouseDown = over; SendAll(over, "OnMouseDown"); }
            else if (Input.GetMouseButton(0) && mouseDown) SendAll(mouseDown, "OnMouseDrag");
            if (Input.GetMouseButtonUp(0) && mouseDown)
            {
                GameObject pressed = mouseDown;
                mouseDown = null;
                if (pressed) SendAll(pressed, "OnMouseUp");
                if (pressed && pressed == over) SendAll(pressed, "OnMouseUpAsButton");
            }
        }

        private static void SendAll(GameObject go, string message)
        {
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>().ToArray()) if (mb.isActiveAndEnabled) UnityPlayer.Send(mb, message);
        }

        internal static void ResetPointer()
        {
            hovered.Clear();
            pressTarget = clickTarget = mouseOver = mouseDown = null;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Something the UI draws; it hit-tests its rect against the pointer.</summary>
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform { get { return transform as RectTransform ?? gameObject.AddComponent<RectTransform>(); } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

        /// <summary>The rect in screen pixels: world space maps through the main camera.</summary>
        internal Rect ScreenRect()
        {
            var corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            Canvas c = canvas;
            // A ScreenSpaceCamera canvas falls through to the overlay case, its rect taken as
            // screen pixels; Unity maps it through the canvas's camera.
            if (c != null && c.renderMode == RenderMode.WorldSpace && Camera.main != null)
            {
                for (int i = 0; i < 4; i++) corners[i] = Camera.main.WorldToScreenPoint(corners[i]);
            }
            float xMin = corners.Min(p => p.x), xMax = corners.Max(p => p.x), yMin = corners.Min(p => p.y), yMax = corners.Max(p => p.y);
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }
    }

    /// <summary>
    /// No mask clipping is applied, so a graphic hidden by a mask is still hit here, unlike Unity.
    /// </summary>
    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }
        public Navigation navigation { get; set; }
        /// <summary>
        /// Empty here: no colour tint, sprite swap or animation transition runs, unlike Unity's
        /// Selectable.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public bool IsInteractable()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup g = t.GetComponent<CanvasGroup>();
                if (g != null && g.isActiveAndEnabled && !g.interactable) return false;
            }
            return interactable && isActiveAndEnabled;
        }
    }

    /// <summary>Runs onClick when a press and its release both land on it while it is interactable.</summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsInteractable()) onClick.Invoke(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool on;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic { get; set; }
        public bool isOn { get { return on; } set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
        public void OnPointerClick(PointerEventData eventData) { if (IsInteractable()) isOn = !isOn; }
    }

    /// <summary>Takes typed characters while focused: each goes through onValidateInput, then onValueChanged runs.</summary>
    public class InputField : Selectable, IPointerClickHandler
    {
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric, Name, EmailAddress }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string value = string.Empty;
        public OnValidateInput onValidateInput { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        /// <summary>
        /// Stored only: typed text is filtered just by onValidateInput and characterLimit, while
        /// Unity also applies characterValidation and contentType.
        /// </summary>
        public CharacterValidation characterValidation { get; set; }
        public ContentType contentType { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public int characterLimit { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public bool isFocused { get; private set; }
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }

        public string text
        {
            get { return value; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        private void SetText(string input, bool notify)
        {
            input = input ?? string.Empty;
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (value == input) return;
            value = input;
            if (textComponent != null) textComponent.text = input;
            caretPosition = Math.Min(caretPosition, value.Length);
            if (notify) onValueChanged.Invoke(value);
        }

        internal void Select() { isFocused = true; caretPosition = value.Length; }
        internal void Deselect() { if (isFocused) { isFocused = false; onEndEdit.Invoke(value); } }
        public void OnPointerClick(PointerEventData eventData) { if (IsInteractable()) EventSystem.current?.SetSelectedGameObject(gameObject); }

        private void Update()
        {
            if (!isFocused || !IsInteractable()) return;
            foreach (char c in Input.inputString) Append(c);
        }

        private void Append(char c)
        {
            if (c == '\b') { if (caretPosition > 0) { caretPosition--; text = value.Remove(caretPosition, 1); } return; }
            if (c == '\n' || c == '\r') { Deselect(); return; }
            if (characterLimit > 0 && value.Length >= characterLimit) return;
            int at = Math.Min(caretPosition, value.Length);
            if (onValidateInput != null) c = onValidateInput(value, at, c);
            if (c == '\0') return;
            caretPosition = at + 1;
            text = value.Insert(at, c.ToString());
        }
    }

    /// <summary>
    /// Empty marker: Hit tests graphics whether or not their canvas has one, whereas Unity raycasts
    /// UI only through this component.
    /// </summary>
    public class GraphicRaycaster : UIBehaviour { }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, Capline = 8706 }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    /// <summary>TextMesh Pro text: keeps its text and style.</summary>
    public class TMP_Text : MaskableGraphic
    {
        private string value = string.Empty;
        public virtual string text { get { return value; } set { this.value = value ?? string.Empty; } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get; set; }
        public VerticalAlignmentOptions verticalAlignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public void SetText(string sourceText) { text = sourceText; }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
