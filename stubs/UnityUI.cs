// Stand-in for Unity's UI, events and event system (UnityEngine.UI, UnityEngine.Events,
// UnityEngine.EventSystems), not Unity itself: graphics, buttons, listeners and the selected object,
// written from this project's callers. Layout, scrolling and masking are kept values only.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> persistent = new List<UnityAction>();
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        /// <summary>
        /// Stand-in for a listener saved with a prefab in the editor, which Unity's runtime API cannot add:
        /// the game stand-in wires its dialog's buttons with it.
        /// </summary>
        public void AddPersistentListener(UnityAction call) { persistent.Add(call); }
        public int GetPersistentEventCount() { return persistent.Count; }
        public string GetPersistentMethodName(int index) { return persistent[index].Method.Name; }
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke()
        {
            foreach (UnityAction call in persistent.Concat(listeners).ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// current is set here in Awake and keeps pointing at this object after it is disabled or
        /// destroyed. In Unity, an EventSystem becomes current when it is enabled and stops being
        /// current when it is disabled.
        /// </summary>
        private void Awake() { current = this; }

        /// <summary>A focused input field that loses the selection is deactivated.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            TMP_InputField field = previous != null ? previous.GetComponent<TMP_InputField>() : null;
            if (field != null && field.isFocused) field.DeactivateInputField();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor, pressedColor;
    }

    public struct SpriteState
    {
        public Sprite pressedSprite;
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// colors starts as all-zero colours here, while Unity starts a Selectable with
        /// ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Nothing here calls onClick on a pointer click or a submit, and interactable gates
        /// nothing. Unity's Button invokes onClick itself when it is active and interactable.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public float verticalNormalizedPosition { get; set; }
    }

    public class RectMask2D : MonoBehaviour { }
}
