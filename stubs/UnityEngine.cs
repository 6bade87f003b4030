// Stand-in for the Unity engine's core (namespace UnityEngine): objects and components with their
// lifecycle messages, transforms and rect layout, the math types, time, logging and the frame loop
// that the host drives. It is not the engine: it does only what src/ and example/ call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        /// <summary>
        /// Destroys at once, so OnDisable and OnDestroy run inside this call and the object reads
        /// as null on the next line; Unity delays destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject) gameObject.DestroyNow();
            else if (obj is Component component && component != null) component.gameObject.RemoveComponent(component);
        }

        /// <summary>Keeps a root object alive when the host unloads the scene.</summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject gameObject = obj as GameObject ?? (obj as Component)?.gameObject;
            if (gameObject != null) gameObject.keep = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        internal bool keep;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            Refresh();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour) behaviour.Refresh();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components) if (component is T found) return found;
            return default(T);
        }

        internal IEnumerable<T> Components<T>() { return components.OfType<T>(); }

        /// <summary>Brings the lifecycle of every behaviour here and below up to date.</summary>
        internal void Refresh()
        {
            foreach (Behaviour behaviour in components.OfType<Behaviour>().ToArray()) behaviour.Refresh();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Refresh();
        }

        internal void RemoveComponent(Component component)
        {
            if (component is Behaviour behaviour) behaviour.Kill();
            component.destroyed = true;
            components.Remove(component);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in components.ToArray()) RemoveComponent(component);
            destroyed = true;
            if (transform.parent is Transform parent) parent.children.Remove(transform);
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        /// <summary>Searches this object and its children, depth first.</summary>
        public T GetComponentInChildren<T>() { return Below(gameObject).SelectMany(o => o.Components<T>()).FirstOrDefault(); }
        /// <summary>
        /// Below yields inactive objects too, so GetComponentInChildren here also returns
        /// components on inactive objects; Unity's parameterless GetComponentInChildren returns
        /// only those on active GameObjects.
        /// </summary>
        private static IEnumerable<GameObject> Below(GameObject o)
        {
            yield return o;
            foreach (Transform child in o.transform.children.ToArray()) foreach (GameObject found in Below(child.gameObject)) yield return found;
        }

        /// <summary>
        /// Walks up through inactive objects as well, while Unity's parameterless
        /// GetComponentInParent skips inactive GameObjects.
        /// </summary>
        internal T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private bool enabledSelf = true, awoken, running;

        public bool enabled { get { return enabledSelf; } set { enabledSelf = value; Refresh(); } }
        public bool isActiveAndEnabled => enabledSelf && !destroyed && gameObject.activeInHierarchy;

        internal void Refresh()
        {
            if (destroyed || !gameObject.activeInHierarchy && !running) return;
            if (!awoken) { awoken = true; Send("Awake"); }
            if (isActiveAndEnabled != running) { running = !running; Send(running ? "OnEnable" : "OnDisable"); }
        }

        internal void Kill()
        {
            if (running) { running = false; Send("OnDisable"); }
            if (awoken) Send("OnDestroy");
        }

        /// <summary>Calls a private message method by name, the most derived one, as the engine does.</summary>
        internal void Send(string message)
        {
            MethodInfo method;
            if (!messages.TryGetValue((GetType(), message), out method))
            {
                for (Type type = GetType(); method == null && type != typeof(Behaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(GetType(), message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>The host's part of the engine: frames, scene unloading and quitting.</summary>
    public static class EngineLoop
    {
        /// <summary>Advances the clock, runs Update then LateUpdate on every active behaviour, then the canvas update.</summary>
        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            // No Start message is ever sent, unlike Unity, which calls Start once before a
            // behaviour's first Update.
            Each("Update");
            Each("LateUpdate");
            UI.Graphic.RebuildDirty();
        }

        private static void Each(string message, bool activeOnly = true)
        {
            foreach (GameObject gameObject in GameObject.all.ToArray())
                foreach (Behaviour behaviour in gameObject.Components<Behaviour>().ToArray())
                    if (!activeOnly || behaviour.isActiveAndEnabled) behaviour.Send(message);
        }

        /// <summary>Destroys every root object that was not kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject gameObject in GameObject.all.ToArray())
                if (!gameObject.keep && gameObject.transform.parent == null) gameObject.DestroyNow();
        }

        public static void Quit()
        {
            Each("OnApplicationQuit");
            foreach (GameObject gameObject in GameObject.all.ToArray()) if (gameObject.transform.parent == null) gameObject.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// A plain stored value, not derived from the parent and not changed by SetParent; in
        /// Unity, position is the world position worked out through the hierarchy.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }

        /// <summary>
        /// worldPositionStays is ignored and position is left as it was, whereas Unity with true
        /// adjusts the local values so that the world position stays the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = parent;
            if (parent != null) parent.children.Add(this);
            gameObject.Refresh();
        }

        public void SetAsFirstSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(0, this);
        }

        /// <summary>Finds a child by name, or a descendant by a path such as "a/b", active or not.</summary>
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.children.FirstOrDefault(c => c.gameObject.name == part);
                if (found == null) return null;
            }
            return found;
        }
    }

    /// <summary>
    /// Lays out from the parent's rect as the engine does: the anchors take a share of the parent's
    /// size, sizeDelta adds to it, and the pivot sits at the anchor point plus anchoredPosition.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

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

        /// <summary>The rect in local coordinates, whose origin is the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform p) size += Vector2.Scale(p.rect.size, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The pivot's position in the coordinates of the root rect.</summary>
        private Vector2 RootPosition
        {
            get
            {
                if (!(parent is RectTransform p)) return Vector2.zero;
                Rect r = p.rect;
                Vector2 anchor = new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
                return p.RootPosition + r.min + Vector2.Scale(r.size, anchor) + anchoredPosition;
            }
        }

        private RectTransform Root { get { RectTransform root = this; while (root.parent is RectTransform p) root = p; return root; } }
        private float CanvasScale { get { Canvas canvas = GetComponentInParent<Canvas>(); return canvas == null ? 1f : canvas.scaleFactor; } }

        /// <summary>Screen point of a local point, for a screen-space overlay canvas whose root rect starts at the screen's corner.</summary>
        public Vector2 ScreenPoint(Vector2 local) { return (RootPosition + local - Root.rect.min) * CanvasScale; }
        internal Vector2 LocalPoint(Vector2 screen) { return screen / CanvasScale + Root.rect.min - RootPosition; }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the result is always true, so every point maps as on an
        /// overlay canvas; Unity uses the camera for a ScreenSpaceCamera canvas and returns false
        /// when the point cannot reach the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera camera, out Vector2 local)
        {
            local = rect.LocalPoint(screen);
            return true;
        }

        /// <summary>
        /// Ignores the camera in the same way.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screen, Camera camera)
        {
            return rect.rect.Contains(rect.LocalPoint(screen));
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 right => new Vector2(1f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static float Distance(Vector2 a, Vector2 b) { return (a - b).magnitude; }
        public static float Dot(Vector2 a, Vector2 b) { return a.x * b.x + a.y * b.y; }
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator *(float d, Vector2 a) { return a * d; }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
        /// <summary>
        /// Compares the floats exactly, while Unity's Vector2 == treats vectors within a small
        /// epsilon as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector2 v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2; }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public struct Quaternion
    {
        public float w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) { return p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax; }
        public static bool operator ==(Rect a, Rect b) { return a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height; }
        public static bool operator !=(Rect a, Rect b) { return !(a == b); }
        public override bool Equals(object other) { return other is Rect r && this == r; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() ^ width.GetHashCode() ^ height.GetHashCode(); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        private static byte Byte(float v) { return (byte)Math.Round(Mathf.Clamp01(v) * 255f); }
        public static implicit operator Color32(Color c) { return new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a)); }
        /// <summary>
        /// Gives eight hex digits, such as FF8000FF for 255, 128, 0, 255; Unity's Color32.ToString
        /// gives an RGBA(r, g, b, a) form.
        /// </summary>
        public override string ToString() { return r.ToString("X2") + g.ToString("X2") + b.ToString("X2") + a.ToString("X2"); }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
        public static float Sin(float v) { return (float)Math.Sin(v); }
        public static float Cos(float v) { return (float)Math.Cos(v); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Round(float v) { return (float)Math.Round(v, MidpointRounding.ToEven); }
        public static int RoundToInt(float v) { return (int)Round(v); }
        public static int CeilToInt(float v) { return (int)Math.Ceiling(v); }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine("error: " + message); }
    }

    public class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public enum TextAnchor { MiddleLeft }

    public class Sprite : Object { }

    /// <summary>Keeps the mesh last built for its graphic, so the host can read what is drawn.</summary>
    public class CanvasRenderer : Component
    {
        public bool cullTransparentMesh { get; set; }
        public UI.VertexHelper Mesh { get; internal set; } = new UI.VertexHelper();
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 screen, Camera camera);
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();
        public void AddListener(Action<T> listener) { listeners.Add(listener); }
        public void Invoke(T value) { foreach (Action<T> listener in listeners.ToArray()) listener(value); }
    }
}
