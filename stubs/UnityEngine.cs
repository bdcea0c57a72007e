// Stand-in for the Unity engine (UnityEngine), not Unity itself: objects and components, the transform
// hierarchy with RectTransform layout, frames and time, and the host's pointer and keyboard input.
// Written from this project's callers; it renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;

        public Object() { Live.Add(this); }
        public virtual string name { get; set; }

        /// <summary>Takes effect at the end of the current frame, as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) Engine.PendingDestroy.Add(obj);
        }
        public static bool operator ==(Object a, Object b)
        {
            return ReferenceEquals(a is null || a.destroyed ? null : a, b is null || b.destroyed ? null : b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Equals compares references only, so a destroyed object does not equal null here, whereas
        /// Unity's Equals treats it as null, as == does.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            // Only Awake is sent on activation. Unity also sends OnEnable, and OnDisable on
            // deactivation, which nothing here does.
            active = value;
            Engine.Wake(this);
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Wake(this);
            return component;
        }
        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(includeInactive); }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in components.ToArray()) component.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return gameObject.components.OfType<T>().ToArray(); }
        /// <summary>This object and its descendants, depth first in sibling order.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (Transform child in node.children) Collect(child, includeInactive, found);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            MonoBehaviour behaviour = this as MonoBehaviour;
            if (behaviour != null && behaviour.awoken) behaviour.Message("OnDestroy");
            if (this is Transform) ((Transform)this).SetParent(null, false);
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only flips the flag, while in Unity it also sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken;

        /// <summary>Runs a message method found by name on this class or a base, whatever its access.</summary>
        internal void Message(string method)
        {
            MethodInfo found;
            if (!Messages.TryGetValue((GetType(), method), out found))
            {
                for (Type type = GetType(); found == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(GetType(), method)] = found;
            }
            try { found?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        protected Vector3 local;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }
        public int childCount { get { return children.Count; } }

        public virtual Vector3 localPosition { get { return local; } set { local = value; } }
        public Vector3 position
        {
            get { return parent is null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent is null ? value : parent.InverseTransformPoint(value); }
        }
        /// <summary>
        /// Rotation is ignored: points are only scaled and offset, whereas Unity also rotates them
        /// by localRotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + Vector3.Scale(localScale, point);
            return parent is null ? inParent : parent.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = (parent is null ? point : parent.InverseTransformPoint(point)) - localPosition;
            return new Vector3(inParent.x / localScale.x, inParent.y / localScale.y, inParent.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // Only the world position is kept when worldPositionStays is true, while Unity also
            // keeps the world rotation and scale.
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
        public Transform GetChild(int index) { return children[index]; }
        public void SetAsFirstSibling() { parent?.children.Remove(this); parent?.children.Insert(0, this); }
        public void SetAsLastSibling() { parent?.children.Remove(this); parent?.children.Add(this); }
        /// <summary>
        /// Only direct children are searched, and a slash is not a path separator, unlike Unity's
        /// Transform.Find, which follows paths such as a/b.
        /// </summary>
        public Transform Find(string childName) { return children.FirstOrDefault(c => c.name == childName); }
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform node = this; node != null; node = node.parent)
                if (node == ancestor) return true;
            return false;
        }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
    }

    /// <summary>Layout is computed on every read from the parent's rect, so nothing waits for a canvas update.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private Rect ParentRect { get { return parent is RectTransform rectParent ? rectParent.rect : new Rect(0f, 0f, 0f, 0f); } }
        public Rect rect
        {
            get
            {
                Rect area = ParentRect;
                float width = area.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = area.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
        /// <summary>The point in the parent that anchoredPosition is measured from.</summary>
        private Vector2 AnchorReference
        {
            get
            {
                Rect area = ParentRect;
                return new Vector2(area.xMin + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    area.yMin + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 anchor = AnchorReference; return new Vector3(anchor.x + anchoredPosition.x, anchor.y + anchoredPosition.y, local.z); }
            set { Vector2 anchor = AnchorReference; anchoredPosition = new Vector2(value.x - anchor.x, value.y - anchor.y); local.z = value.z; }
        }
        public Vector3 anchoredPosition3D
        {
            get { return new Vector3(anchoredPosition.x, anchoredPosition.y, local.z); }
            set { anchoredPosition = new Vector2(value.x, value.y); local.z = value.z; }
        }
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }
        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect area = rect;
            corners[0] = TransformPoint(new Vector3(area.xMin, area.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(area.xMin, area.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(area.xMax, area.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(area.xMax, area.yMin, 0f));
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Advanced only by the seconds given to RunFrame, not by the real clock as in Unity.
        /// </summary>
        public static float unscaledTime { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>Layout here is never stale, so there is nothing to do.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors;
        public Material(string name, params string[] colorProperties)
        {
            this.name = name;
            colors = colorProperties.ToDictionary(p => p, p => Color.white);
        }
        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
        }
        public bool HasProperty(string property) { return colors.ContainsKey(property); }
        public void SetColor(string property, Color color) { colors[property] = color; }
    }

    public class Sprite : Object { }
    public class Font : Object { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>
    /// The stand-in's own loop and input, which the host drives: Unity has no such class. A frame runs
    /// Update, then LateUpdate, on every enabled behaviour of an active object, then the pending destroys.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        /// <summary>True during the frame after PressEnter.</summary>
        public static bool EnterPressed { get; private set; }

        public static void RunFrame(float seconds)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
            MonoBehaviour[] running = Object.Live.OfType<MonoBehaviour>().ToArray();
            // No Start, OnEnable or FixedUpdate is ever sent, while Unity sends Start once before
            // a behaviour's first Update.
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour behaviour in running)
                    if (behaviour != null && behaviour.awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Message(message);
            while (PendingDestroy.Count > 0)
            {
                Object[] destroying = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object obj in destroying) if (!obj.destroyed) obj.DestroyNow();
            }
            EnterPressed = false;
        }

        /// <summary>Awake for the behaviours that have just become active.</summary>
        internal static void Wake(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(false))
                if (!behaviour.awoken)
                {
                    behaviour.awoken = true;
                    behaviour.Message("Awake");
                }
        }

        /// <summary>A pointer press and release on the object, in the order the event system delivers them.</summary>
        public static void Click(GameObject target)
        {
            PointerEventData data = new PointerEventData(EventSystem.current);
            // No pointer-up or pointer-click events are sent. Button.onClick is invoked directly
            // here, whereas a Unity Button fires it from its pointer-click handler after a press
            // and release.
            foreach (IPointerDownHandler handler in target.transform.GetComponents<IPointerDownHandler>())
                if (!(handler is Behaviour behaviour) || behaviour.enabled) handler.OnPointerDown(data);
            Selectable selectable = target.GetComponent<Selectable>();
            if (selectable != null && selectable.interactable && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target);
            Button button = target.GetComponent<Button>();
            if (button != null && button.enabled && target.activeInHierarchy && button.interactable) button.onClick.Invoke();
            TMP_InputField field = target.GetComponent<TMP_InputField>();
            if (field != null && field.interactable) field.ActivateInputField();
        }

        /// <summary>The focused input field, or null.</summary>
        public static TMP_InputField FocusedField
        {
            get { return Object.Live.OfType<TMP_InputField>().FirstOrDefault(f => f.isFocused && f.gameObject.activeInHierarchy); }
        }

        /// <summary>Types into the focused field; false when no field has focus.</summary>
        public static bool Type(string text)
        {
            TMP_InputField field = FocusedField;
            if (field == null) return false;
            field.Insert(text);
            return true;
        }

        public static void PressEnter() { EnterPressed = true; }
    }
}
