// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems): only the members the
// plug-in calls. GameObjects hold components and children, and Time.Step plays one frame (Update, LateUpdate).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Object
    {
        internal bool destroyed;
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>A destroyed object tests false and equals null, as in Unity.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        internal Object Copy() => (Object)MemberwiseClone();

        /// <summary>Copies a GameObject with its components and children; a component's copy is the one on the copied object.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Unlike Unity, the copy keeps the original's name without "(Clone)", and no Awake or
            // OnEnable is sent to the copied components.
            if (original is GameObject gameObject) return (T)(Object)gameObject.Clone(null);
            var component = (Component)(Object)original;
            var index = component.gameObject.components.IndexOf(component);
            return (T)(Object)component.gameObject.Clone(null).components[index];
        }

        /// <summary>
        /// Unlike Unity, which destroys objects at the end of the frame, this stub destroys them at
        /// once.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject gameObject) gameObject.Remove();
            else if (o is Component component && component is not Transform)
            {
                if (component is Behaviour { isActiveAndEnabled: true } behaviour) behaviour.Send("OnDisable");
                component.Send("OnDestroy");
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
            else o.destroyed = true;
        }

        /// <summary>
        /// Empty here, since the stub has no scenes to load. In Unity it keeps the object alive
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal List<Component> components = new();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            All.Add(this);
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour)
            {
                // Awake is sent even when the object is inactive. Unity holds it back until the
                // object is first activated.
                component.Send("Awake");
                if (((Behaviour)component).isActiveAndEnabled) component.Send("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponentsInChildren<T>() => Subtree().Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Subtree() => transform.children.SelectMany(child => child.gameObject.Subtree()).Prepend(this);
        private IEnumerable<Behaviour> Behaviours() => Subtree().SelectMany(o => o.components).OfType<Behaviour>();

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            var before = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            activeSelf = value;
            foreach (var behaviour in Behaviours())
                if (behaviour.isActiveAndEnabled != before.Contains(behaviour))
                    behaviour.Send(behaviour.isActiveAndEnabled ? "OnEnable" : "OnDisable");
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = (GameObject)Copy();
            copy.components = components.Select(component => (Component)component.Copy()).ToList();
            foreach (var component in copy.components) component.gameObject = copy;
            copy.transform = (Transform)copy.components[0];
            copy.transform.children = new List<Transform>();
            copy.transform.parent = null;
            if (parent) copy.transform.SetParent(parent, false);
            All.Add(copy);
            foreach (var child in transform.children) child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal void Remove()
        {
            foreach (var behaviour in Behaviours().ToList())
            {
                if (behaviour.isActiveAndEnabled) behaviour.Send("OnDisable");
                behaviour.Send("OnDestroy");
            }
            foreach (var o in Subtree().ToList())
            {
                o.destroyed = true;
                o.components.ForEach(component => component.destroyed = true);
                All.Remove(o);
            }
            transform.parent?.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        /// <summary>Calls one of Unity's messages (Awake, Update, ...) that the component declares, public or not.</summary>
        internal void Send(string message)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    public class Transform : Component
    {
        public Transform parent { get; internal set; }
        internal List<Transform> children = new();
        public Vector3 position { get; set; }

        /// <summary>
        /// Only direct children are matched, by exact name. Unity's Find also follows paths
        /// separated by "/".
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(child => child.gameObject.name == name);

        /// <summary>
        /// worldPositionStays is ignored and position is never changed, unlike Unity, which
        /// recomputes the local position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }

        /// <summary>The stand-in's transforms are unscaled.</summary>
        public Vector3 TransformVector(Vector3 vector) => vector;
        public Vector3 InverseTransformVector(Vector3 vector) => vector;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>The player loop: one frame of the given length, Update then LateUpdate on every active behaviour.</summary>
        public static void Step(float seconds)
        {
            // Only Update and LateUpdate run here. Unity also sends Start before a behaviour's
            // first Update, and this stub never sends Start.
            frameCount++;
            deltaTime = seconds;
            time += seconds;
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in GameObject.All.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>().ToList()))
                    if (behaviour.isActiveAndEnabled) behaviour.Send(message);
        }
    }

    public static class Application
    {
        /// <summary>
        /// Settable here so tests can change it. In Unity, Application.version is read-only.
        /// </summary>
        public static string version { get; set; } = "0.8.071";
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
        public static float Sign(float f) => f >= 0 ? 1 : -1;
        public static float Clamp01(float value) => Math.Clamp(value, 0, 1);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 operator +(Vector4 a, Vector4 b) => new(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
    }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG's header; data that isn't a PNG fails and leaves the texture as it was.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            tex.width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The pivot argument is ignored, unlike Unity, which stores it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public bool raycastTarget { get; set; } = true;
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public SpriteState spriteState { get; set; }
        public bool IsInteractable() => interactable;
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public static class ExecuteEvents
    {
        /// <summary>Hands an event to each active, enabled handler on the target, as the input module does.</summary>
        public static void Execute<T>(GameObject target, Action<T> handle) where T : IEventSystemHandler
        {
            foreach (var handler in target.components.OfType<T>().ToArray())
                if (handler is not Behaviour behaviour || behaviour.isActiveAndEnabled) handle(handler);
        }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void OnEnable() => current = this;
        private void OnDisable() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            var data = new BaseEventData(this);
            if (currentSelectedGameObject) ExecuteEvents.Execute<IDeselectHandler>(currentSelectedGameObject, h => h.OnDeselect(data));
            currentSelectedGameObject = selected;
            if (selected) ExecuteEvents.Execute<ISelectHandler>(selected, h => h.OnSelect(data));
        }
    }
}
