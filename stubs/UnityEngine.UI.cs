// Stand-in for the Unity engine's UI (namespaces UnityEngine.UI and UnityEngine.EventSystems):
// graphics rebuilt into meshes at the canvas update, the controls src/ uses, and a plain pointer
// dispatch for the host. It is not the engine: it does only what src/ and example/ call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        public readonly List<Vector3> Positions = new List<Vector3>();
        public readonly List<Color32> Colors = new List<Color32>();
        public readonly List<int> Triangles = new List<int>();
        public int currentVertCount => Positions.Count;
        public void Clear() { Positions.Clear(); Colors.Clear(); Triangles.Clear(); }
        /// <summary>
        /// The uv argument is dropped in this stub, while Unity's VertexHelper stores it with the
        /// vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv) { Positions.Add(position); Colors.Add(color); }
        public void AddTriangle(int a, int b, int c) { Triangles.Add(a); Triangles.Add(b); Triangles.Add(c); }
    }

    public class Graphic : MonoBehaviour
    {
        private static readonly List<Graphic> dirty = new List<Graphic>();
        private Color tint = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Color color { get { return tint; } set { tint = value; SetVerticesDirty(); } }
        public Canvas canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => transform as RectTransform;

        public void SetVerticesDirty() { if (!dirty.Contains(this)) dirty.Add(this); }

        /// <summary>The canvas update: every dirty, active graphic builds its mesh into its CanvasRenderer.</summary>
        internal static void RebuildDirty()
        {
            Graphic[] graphics = dirty.ToArray();
            dirty.Clear();
            foreach (Graphic graphic in graphics)
            {
                if (!graphic.isActiveAndEnabled) continue;
                VertexHelper mesh = new VertexHelper();
                try { graphic.OnPopulateMesh(mesh); }
                catch (Exception e) { Debug.LogError(e); continue; }
                CanvasRenderer renderer = graphic.GetComponent<CanvasRenderer>();
                if (renderer != null) renderer.Mesh = mesh;
            }
        }

        /// <summary>By default a graphic fills its rect with its colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = rectTransform.rect;
            mesh.AddVert(new Vector2(r.xMin, r.yMin), color, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMin, r.yMax), color, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMax, r.yMax), color, Vector2.zero);
            mesh.AddVert(new Vector2(r.xMax, r.yMin), color, Vector2.zero);
            mesh.AddTriangle(0, 1, 2);
            mesh.AddTriangle(0, 2, 3);
        }

        private void OnEnable() { SetVerticesDirty(); }
        private void OnDisable()
        {
            CanvasRenderer renderer = GetComponent<CanvasRenderer>();
            if (renderer != null) renderer.Mesh = new VertexHelper();
        }
    }

    public class MaskableGraphic : Graphic { }
    public class RawImage : MaskableGraphic { public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f); }
    /// <summary>
    /// In this stub an Image fills its rect with its colour like any Graphic and never draws its
    /// sprite, unlike Unity's Image.
    /// </summary>
    public class Image : MaskableGraphic { public Sprite sprite { get; set; } }
    /// <summary>
    /// Text builds no glyphs in this stub and only fills its rect with its colour, whereas Unity's
    /// Text meshes each character.
    /// </summary>
    public class Text : MaskableGraphic
    {
        public string text { get; set; }
        public TextAnchor alignment { get; set; }
    }
    /// <summary>
    /// Clips nothing in this stub, whereas in Unity a RectMask2D clips the graphics below it to its
    /// rect.
    /// </summary>
    public class RectMask2D : MonoBehaviour { }
    public class LayoutElement : MonoBehaviour { public bool ignoreLayout { get; set; } }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    /// <summary>
    /// Has no onClick event in this stub, unlike Unity's Button.
    /// </summary>
    public class Button : Selectable { }

    public class Toggle : Selectable
    {
        private bool on;
        public UnityEvent<bool> onValueChanged { get; } = new UnityEvent<bool>();
        public bool isOn { get { return on; } set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) { on = value; }

        /// <summary>The player's click: flips the toggle, unless it is not interactable.</summary>
        public void Click() { if (interactable && isActiveAndEnabled) isOn = !isOn; }
    }

    public class Slider : Selectable
    {
        /// <summary>
        /// Only left to right exists here, whereas Unity's Slider also runs right to left, bottom
        /// to top and top to bottom.
        /// </summary>
        public enum Direction { LeftToRight }
        private float current;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();
        public float value { get { return current; } set { Set(value, true); } }
        public void SetValueWithoutNotify(float value) { Set(value, false); }

        private void Set(float value, bool notify)
        {
            value = Mathf.Clamp(value, minValue, maxValue);
            if (wholeNumbers) value = Mathf.Round(value);
            if (value == current) return;
            current = value;
            // Left to right: the fill ends and the handle sits at the value's share of the range.
            float share = maxValue > minValue ? (value - minValue) / (maxValue - minValue) : 0f;
            if (fillRect != null) fillRect.anchorMax = new Vector2(share, fillRect.anchorMax.y);
            if (handleRect != null) handleRect.anchorMin = handleRect.anchorMax = new Vector2(share, handleRect.anchorMax.y);
            if (notify) onValueChanged.Invoke(value);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        /// <summary>Marks the event as handled.</summary>
        public bool used { get; private set; }
        public void Use() { used = true; }
    }

    public interface IPointerDownHandler { void OnPointerDown(PointerEventData e); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData e); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData e); }
    public interface IDragHandler { void OnDrag(PointerEventData e); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData e); }

    /// <summary>
    /// A plain pointer dispatch for the host's left button. A press goes to the topmost active
    /// raycast graphic under the point whose raycast filter accepts it, or to the nearest parent
    /// with a handler; drags and the release go to the objects the press found. Each call returns
    /// whether a graphic took the pointer, so the host can hand the rest to the game's map.
    /// </summary>
    public static class PointerInput
    {
        private static GameObject pressed, dragged;
        private static bool dragging;

        public static bool Press(Vector2 screen)
        {
            GameObject hit = Raycast(screen);
            pressed = Handler<IPointerDownHandler>(hit);
            dragged = Handler<IDragHandler>(hit);
            dragging = false;
            Send<IPointerDownHandler>(pressed, screen, h => h.OnPointerDown);
            return hit != null;
        }

        public static bool Drag(Vector2 screen)
        {
            if (dragged == null) return false;
            if (!dragging) { dragging = true; Send<IBeginDragHandler>(dragged, screen, h => h.OnBeginDrag); }
            Send<IDragHandler>(dragged, screen, h => h.OnDrag);
            return true;
        }

        public static bool Release(Vector2 screen)
        {
            bool taken = pressed != null || dragged != null;
            Send<IPointerUpHandler>(pressed, screen, h => h.OnPointerUp);
            if (dragging) Send<IEndDragHandler>(dragged, screen, h => h.OnEndDrag);
            pressed = dragged = null;
            dragging = false;
            return taken;
        }

        private static void Send<T>(GameObject target, Vector2 screen, Func<T, Action<PointerEventData>> handler)
        {
            if (target == null) return;
            PointerEventData e = new PointerEventData { button = PointerEventData.InputButton.Left, position = screen };
            foreach (T h in target.Components<T>().ToArray()) handler(h)(e);
        }

        private static GameObject Handler<T>(GameObject hit)
        {
            for (Transform t = hit == null ? null : hit.transform; t != null; t = t.parent)
                if (t.gameObject.Components<T>().Any()) return t.gameObject;
            return null;
        }

        private static GameObject Raycast(Vector2 screen)
        {
            GameObject top = null;
            foreach (GameObject root in GameObject.all.Where(o => o.transform.parent == null).ToArray())
                foreach (UI.Graphic graphic in DrawOrder(root))
                    if (graphic.isActiveAndEnabled && graphic.raycastTarget && graphic.rectTransform != null &&
                        RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, screen, null) &&
                        graphic.gameObject.Components<ICanvasRaycastFilter>().All(f => f.IsRaycastLocationValid(screen, null)))
                        top = graphic.gameObject;
            return top;
        }

        private static IEnumerable<UI.Graphic> DrawOrder(GameObject o)
        {
            foreach (UI.Graphic graphic in o.Components<UI.Graphic>()) yield return graphic;
            foreach (Transform child in o.transform.children.ToArray())
                foreach (UI.Graphic graphic in DrawOrder(child.gameObject)) yield return graphic;
        }
    }
}
