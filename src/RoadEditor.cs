/*
 * Adds a road eraser mode to the large minimap. Create builds three objects: a controller under
 * the minimap's large root, a transparent surface stretched over the map image that turns
 * left-button presses and drags into erase calls, and a ring cursor drawn at the pointer. Create
 * also sets the static current instance, which the Harmony prefixes read through Active to block
 * the minimap's own click, drag and pin handling while editing. The controller adds an undo toggle
 * to Jotunn's overlay panel and a radius slider inside the plugin's eraser toggle, retrying that
 * each frame until the undo toggle exists. Update keeps the slider, label, undo state and cursor
 * in step with the plugin.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;
using Jotunn.GUI;

namespace SimpleRoadMap
{
    public class RoadEditor : MonoBehaviour
    {
        /// <summary>
        /// Holds the editor from the most recent Create call; OnDestroy clears it only if it still
        /// points at the editor being destroyed, so a newer editor stays registered.
        /// </summary>
        private static RoadEditor current;
        public bool Editing { get; private set; }
        /// <summary>
        /// True only when an editor exists, is in editing mode and its object is active in the
        /// hierarchy; both Harmony patches below decide from this alone.
        /// </summary>
        public static bool Active { get { return current != null && current.Editing && current.gameObject.activeInHierarchy; } }

        private RoadGraphic map;
        private RoadEraseSurface surface;
        private RoadEraseCursor cursor;
        private Toggle undo;
        private Text radiusText;
        private Slider radiusSlider;
        private MinimapOverlayPanel panel;

        public static RoadEditor Create(Minimap minimap, RoadGraphic graphic)
        {
            var controllerObject = new GameObject("SimpleRoadMapEditingController", typeof(RectTransform));
            var rect = (RectTransform)controllerObject.transform;
            rect.SetParent(minimap.m_largeRoot.transform, false);
            rect.sizeDelta = Vector2.zero;
            var editor = controllerObject.AddComponent<RoadEditor>();
            editor.map = graphic;
            current = editor;
            editor.AttachPanelControls();

            // The surface is a child of the map image, so it covers exactly the map area, and the
            // cursor is parented to it so both share one local coordinate space.
            var surfaceObject = new GameObject("SimpleRoadMapEraser", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            Stretch((RectTransform)surfaceObject.transform, graphic.MapImage.transform);
            var image = surfaceObject.GetComponent<Image>();
            // The image is invisible but still a raycast target; transparent-mesh culling is
            // turned off so the renderer is not culled for having zero alpha.
            image.color = Color.clear;
            image.raycastTarget = true;
            surfaceObject.GetComponent<CanvasRenderer>().cullTransparentMesh = false;
            editor.surface = surfaceObject.AddComponent<RoadEraseSurface>();
            editor.surface.Owner = editor;

            var cursorObject = new GameObject("EraserCursor", typeof(RectTransform), typeof(CanvasRenderer));
            Stretch((RectTransform)cursorObject.transform, surfaceObject.transform);
            editor.cursor = cursorObject.AddComponent<RoadEraseCursor>();
            // The ring must not take raycasts itself, or it would sit between the pointer and the
            // surface.
            editor.cursor.raycastTarget = false;
            // Hidden until SetEditing(true) activates it.
            surfaceObject.SetActive(false);
            return editor;
        }

        /// <summary>
        /// Reparents without keeping world position and pins all four edges to the parent, so the
        /// child fills the parent at any size.
        /// </summary>
        private static void Stretch(RectTransform rect, Transform parent)
        {
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Reads Jotunn's non-public OverlayPanel field and the Toggle field declared on the base
        /// type of the plugin's eraser control. On any missing piece it returns with undo still
        /// null, and Update calls it again on the next frame.
        /// </summary>
        private void AttachPanelControls()
        {
            panel = AccessTools.Field(typeof(MinimapManager), "OverlayPanel")
                .GetValue(MinimapManager.Instance) as MinimapOverlayPanel;
            if (panel == null || Plugin.Instance == null || Plugin.Instance.EraserControl == null)
            {
                return;
            }
            var eraser = Plugin.Instance.EraserControl;
            var eraserToggle = AccessTools.Field(eraser.GetType().BaseType, "Toggle")
                .GetValue(eraser) as Toggle;
            if (eraserToggle == null)
            {
                return;
            }
            radiusText = eraserToggle.GetComponentInChildren<Text>();
            CreateRadiusSlider(eraserToggle);
            // The toggle acts as a momentary button: a click that turns it on runs UndoErase, then
            // it is reset to off without notification so the reset does not fire the listener
            // again.
            undo = panel.AddOverlayToggle("Simple Road Map", "Zpět");
            undo.SetIsOnWithoutNotify(false);
            undo.onValueChanged.AddListener(delegate (bool clicked)
            {
                if (clicked && Plugin.Instance != null)
                {
                    Plugin.Instance.UndoErase();
                }
                if (undo != null)
                {
                    undo.SetIsOnWithoutNotify(false);
                }
            });
        }

        /// <summary>
        /// Narrows the toggle's label to leave 26 units on the left and 78 on the right, then fits
        /// a 64 by 14 slider into the right-hand gap.
        /// </summary>
        private void CreateRadiusSlider(Toggle eraserToggle)
        {
            var textRect = (RectTransform)radiusText.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(26f, 0f);
            textRect.offsetMax = new Vector2(-78f, 0f);
            radiusText.alignment = TextAnchor.MiddleLeft;
            var sliderObject = new GameObject("RadiusSlider", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Slider), typeof(LayoutElement));
            // Keeps any layout group on the toggle from moving the slider away from its manual
            // position.
            sliderObject.GetComponent<LayoutElement>().ignoreLayout = true;
            var rect = (RectTransform)sliderObject.transform;
            rect.SetParent(eraserToggle.transform, false);
            // Anchoring and pivoting at the right middle makes anchoredPosition (-5, 0) put the
            // slider's right edge 5 units inside the toggle's right edge.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(64f, 14f);
            rect.anchoredPosition = new Vector2(-5f, 0f);
            var background = sliderObject.GetComponent<Image>();
            background.color = Color.clear;
            sliderObject.GetComponent<CanvasRenderer>().cullTransparentMesh = false;
            radiusSlider = sliderObject.GetComponent<Slider>();
            var backgroundImage = SliderImage("Background", rect, new Color(0.12f, 0.10f, 0.08f, 1f));
            // The track and the fill take up only the middle fifth of the slider's height, from
            // 0.4 to 0.6.
            backgroundImage.rectTransform.anchorMin = new Vector2(0f, 0.4f);
            backgroundImage.rectTransform.anchorMax = new Vector2(1f, 0.6f);
            var fillArea = new GameObject("FillArea", typeof(RectTransform));
            Stretch((RectTransform)fillArea.transform, rect);
            var fill = SliderImage("Fill", fillArea.transform, new Color(1f, 0.70f, 0.20f, 1f));
            fill.rectTransform.anchorMin = new Vector2(0f, 0.4f);
            fill.rectTransform.anchorMax = new Vector2(1f, 0.6f);
            var handleArea = new GameObject("HandleArea", typeof(RectTransform));
            Stretch((RectTransform)handleArea.transform, rect);
            var handle = SliderImage("Handle", handleArea.transform, new Color(1f, 0.90f, 0.65f, 1f));
            // These are starting anchors only; the Slider moves the handle's anchors to match its
            // value.
            handle.rectTransform.anchorMin = handle.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            radiusSlider.fillRect = fill.rectTransform;
            radiusSlider.handleRect = handle.rectTransform;
            radiusSlider.targetGraphic = handle;
            radiusSlider.direction = Slider.Direction.LeftToRight;
            radiusSlider.minValue = 4f;
            radiusSlider.maxValue = 100f;
            radiusSlider.wholeNumbers = true;
            GUIManager.Instance.ApplySliderStyle(radiusSlider, new Vector2(8f, 12f));
            // After Jotunn styling, the handle takes whatever sprite the fill now carries.
            handle.sprite = fill.sprite;
            // Plugin.Instance was already checked in AttachPanelControls, the only caller. Setting
            // the value without notification keeps this initial sync from writing back.
            radiusSlider.SetValueWithoutNotify(Plugin.Instance.EraserRadius);
            radiusSlider.onValueChanged.AddListener(delegate (float value)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.EraserRadius = value;
                }
            });
        }

        private static Image SliderImage(string name, Transform parent, Color color)
        {
            var imageObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            Stretch((RectTransform)imageObject.transform, parent);
            var image = imageObject.GetComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// Overlay canvases need a null camera for the RectTransformUtility calls; other render
        /// modes use the canvas's world camera.
        /// </summary>
        private Camera EventCamera { get { return map.canvas != null && map.canvas.renderMode != RenderMode.ScreenSpaceOverlay ? map.canvas.worldCamera : null; } }
        /// <summary>
        /// Divides screen-sized values into canvas-local units. The 0.01 floor prevents division by
        /// zero. For example, a radius of 20 at scale factor 2 gives 10 local units.
        /// </summary>
        private float Scale { get { return map.canvas != null ? Mathf.Max(0.01f, map.canvas.scaleFactor) : 1f; } }

        /// <summary>
        /// Maps a screen point into the surface's local space. Returns false, with point left at
        /// zero, when there is no surface or the pointer is over the overlay panel. It also returns
        /// false if the projection fails or the point lies outside the surface rect.
        /// </summary>
        internal bool LocalPoint(Vector2 screen, out Vector2 point)
        {
            point = Vector2.zero;
            if (surface == null || OverPanel(screen))
            {
                return false;
            }
            var rect = (RectTransform)surface.transform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, screen, EventCamera, out point))
            {
                return false;
            }
            return rect.rect.Contains(point);
        }

        /// <summary>
        /// Counts only the panel button and the overlay group while they are active in the
        /// hierarchy.
        /// </summary>
        private bool OverPanel(Vector2 screen)
        {
            if (panel == null)
            {
                return false;
            }
            if (panel.Button != null && panel.Button.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint((RectTransform)panel.Button.transform, screen, EventCamera))
            {
                return true;
            }
            return panel.OverlayGroup != null && panel.OverlayGroup.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint((RectTransform)panel.OverlayGroup.transform, screen, EventCamera);
        }

        /// <summary>
        /// Erases along the segment from previous to point. Samples are spaced at most half a
        /// radius apart (never under 1 unit), so the circles overlap. Example: from (0,0) to (30,0)
        /// with radius 10, the spacing is 5, steps is 6, and samples fall at x = 5, 10, …, 30.
        /// Sampling starts at i = 1, so previous is not erased again; without connect, only point
        /// is erased.
        /// </summary>
        internal void Apply(Vector2 previous, Vector2 point, bool connect)
        {
            if (!Editing || Plugin.Instance == null)
            {
                return;
            }
            float radius = Plugin.Instance.EraserRadius / Scale;
            int steps = connect ? Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(previous, point) / Mathf.Max(1f, radius * 0.5f))) : 1;
            for (int i = 1; i <= steps; i++)
            {
                var sample = connect ? Vector2.Lerp(previous, point, i / (float)steps) : point;
                Plugin.Instance.EraseAt(new RoadPoint(sample.x, sample.y), radius, map);
            }
        }

        /// <summary>
        /// Enabling is refused when there is no plugin or CanEdit is false, and the eraser filter
        /// is synced off to show the refusal. Disabling ends any open stroke before the flag
        /// clears. The surface's active state follows the flag, so deactivating it also runs the
        /// surface's OnDisable.
        /// </summary>
        internal void SetEditing(bool enabled)
        {
            if (enabled && (Plugin.Instance == null || !Plugin.Instance.CanEdit))
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.SyncEraserFilter(false);
                }
                return;
            }
            if (!enabled && Plugin.Instance != null)
            {
                Plugin.Instance.EndEraseStroke();
            }
            Editing = enabled;
            if (Plugin.Instance != null)
            {
                Plugin.Instance.SyncEraserFilter(enabled);
            }
            if (surface != null)
            {
                surface.gameObject.SetActive(enabled);
            }
        }

        /// <summary>
        /// Runs every frame, even when not editing, so the undo availability, label and slider
        /// follow the plugin's values.
        /// </summary>
        private void Update()
        {
            if (map == null || Plugin.Instance == null)
            {
                return;
            }
            if (undo == null)
            {
                AttachPanelControls();
            }
            if (undo != null)
            {
                undo.interactable = Plugin.Instance.CanUndoErase;
            }
            if (radiusText != null)
            {
                radiusText.text = "Guma " + Mathf.RoundToInt(Plugin.Instance.EraserRadius);
            }
            if (radiusSlider != null)
            {
                radiusSlider.SetValueWithoutNotify(Plugin.Instance.EraserRadius);
            }
            // Leaves editing as soon as the plugin stops allowing edits.
            if (Editing && !Plugin.Instance.CanEdit)
            {
                SetEditing(false);
            }
            if (!Editing || cursor == null)
            {
                return;
            }
            Vector2 point;
            // The cursor is hidden whenever the pointer is off the valid map area. A thickness of
            // 1/Scale keeps the ring about one screen unit wide, and its radius uses the same
            // scaling as Apply.
            bool over = LocalPoint(ZInput.pointerPosition, out point);
            cursor.SetState(over, point, Plugin.Instance.EraserRadius / Scale, 1f / Scale);
        }

        /// <summary>
        /// Leaving edit mode when hidden makes Active false, so the minimap's own input works
        /// again.
        /// </summary>
        private void OnDisable()
        {
            SetEditing(false);
        }

        /// <summary>
        /// The undo toggle, slider and surface sit outside this object's hierarchy, so they are
        /// destroyed explicitly; the cursor goes with the surface.
        /// </summary>
        private void OnDestroy()
        {
            SetEditing(false);
            if (undo != null)
            {
                Destroy(undo.gameObject);
            }
            if (radiusSlider != null)
            {
                Destroy(radiusSlider.gameObject);
            }
            if (surface != null)
            {
                Destroy(surface.gameObject);
            }
            if (current == this)
            {
                current = null;
            }
        }
    }

    /// <summary>
    /// Turns pointer events on the map into strokes. stroke marks an accepted press, connected says
    /// whether previous is a valid point to interpolate from, and previous is the last local point
    /// that was erased.
    /// </summary>
    public class RoadEraseSurface : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, ICanvasRaycastFilter
    {
        public RoadEditor Owner;
        private bool stroke;
        private bool connected;
        private Vector2 previous;

        /// <summary>
        /// Rejects hits while not editing, outside the map or over the panel, so those events reach
        /// whatever lies underneath.
        /// </summary>
        public bool IsRaycastLocationValid(Vector2 screen, Camera camera)
        {
            Vector2 point;
            return Owner != null && Owner.Editing && Owner.LocalPoint(screen, out point);
        }

        /// <summary>
        /// A stroke starts only with the left button on a valid point. The first dab erases at the
        /// press point alone.
        /// </summary>
        public void OnPointerDown(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || Owner == null || !Owner.Editing)
            {
                return;
            }
            Vector2 point;
            if (!Owner.LocalPoint(e.position, out point))
            {
                return;
            }
            Plugin.Instance.BeginEraseStroke();
            stroke = true;
            Owner.Apply(point, point, false);
            previous = point;
            connected = true;
            e.Use();
        }

        public void OnBeginDrag(PointerEventData e) { if (stroke) { e.Use(); } }

        /// <summary>
        /// Moving off the valid area clears connected, so coming back starts a fresh dab rather
        /// than erasing a line across the area the pointer left.
        /// </summary>
        public void OnDrag(PointerEventData e)
        {
            if (!stroke || Owner == null)
            {
                return;
            }
            Vector2 point;
            if (Owner.LocalPoint(e.position, out point))
            {
                Owner.Apply(previous, point, connected);
                previous = point;
                connected = true;
            }
            else
            {
                connected = false;
            }
            e.Use();
        }

        /// <summary>
        /// Only a left-button release ends a stroke, so other buttons do not cut it short.
        /// </summary>
        public void OnPointerUp(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left)
            {
                Finish();
            }
        }

        public void OnEndDrag(PointerEventData e) { Finish(); }

        /// <summary>
        /// Pointer-up and end-drag can both call this for one stroke; only the first ends it,
        /// because the flag is cleared here.
        /// </summary>
        private void Finish()
        {
            if (stroke && Plugin.Instance != null)
            {
                Plugin.Instance.EndEraseStroke();
            }
            stroke = connected = false;
        }

        private void OnDisable() { Finish(); }
    }

    /// <summary>
    /// Draws the eraser outline as a ring in the surface's local coordinates.
    /// </summary>
    public class RoadEraseCursor : MaskableGraphic
    {
        public Vector2 Center;
        public float Radius;
        public float Thickness;
        public bool Show;

        /// <summary>
        /// Skips the mesh rebuild when nothing visible changed; while the ring stays hidden, new
        /// positions are not stored.
        /// </summary>
        public void SetState(bool show, Vector2 center, float radius, float thickness)
        {
            if (Show == show && (!show || (Center == center && Radius == radius && Thickness == thickness)))
            {
                return;
            }
            Show = show;
            Center = center;
            Radius = radius;
            Thickness = thickness;
            SetVerticesDirty();
        }

        /// <summary>
        /// Builds 80 segments from 81 vertex pairs, inner at Radius − Thickness/2 and outer at
        /// Radius + Thickness/2; the last pair repeats angle 0 to close the ring. Pair i uses
        /// indices 2i and 2i+1, and each segment joins it to pair i−1; for example, i = 1 gives
        /// triangles (0,1,3) and (0,3,2).
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (!Show)
            {
                return;
            }
            Color32 color = new Color(1f, 0.35f, 0.2f, 0.95f);
            for (int i = 0; i <= 80; i++)
            {
                float angle = i * Mathf.PI * 2f / 80f;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                mesh.AddVert(Center + direction * (Radius - Thickness * 0.5f), color, Vector2.zero);
                mesh.AddVert(Center + direction * (Radius + Thickness * 0.5f), color, Vector2.zero);
                if (i == 0)
                {
                    continue;
                }
                int previous = i * 2;
                mesh.AddTriangle(previous - 2, previous - 1, previous + 1);
                mesh.AddTriangle(previous - 2, previous + 1, previous);
            }
        }
    }

    /// <summary>
    /// While the eraser is active, m_leftDownTime is zeroed and m_dragView cleared before each
    /// UpdateMap, so presses on the surface do not build up drag state in the minimap.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    internal static class EraserMapInputPatch
    {
        private static void Prefix(ref float ___m_leftDownTime, ref bool ___m_dragView)
        {
            if (!RoadEditor.Active)
            {
                return;
            }
            ___m_leftDownTime = 0f;
            ___m_dragView = false;
        }
    }

    /// <summary>
    /// Returning false from the prefix skips each target method while the eraser is active.
    /// TargetMethods yields only the listed Minimap methods that exist, silently skipping names not
    /// found.
    /// </summary>
    [HarmonyPatch]
    internal static class EraserMapClickPatch
    {
        private static bool Prefix() { return !RoadEditor.Active; }
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "OnMapLeftDown", "OnMapLeftUp", "OnMapLeftClick", "OnMapDblClick", "OnMapMiddleClick", "RemovePinUnderPointer" })
            {
                var method = AccessTools.Method(typeof(Minimap), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }
    }
}
