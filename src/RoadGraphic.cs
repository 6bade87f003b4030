/*
 * Draws the recorded roads as colored, dashed strokes over a minimap image, inside a masking child
 * stretched over that image. Create builds the objects. LateUpdate marks the mesh dirty when the
 * image's UV window, the rect size, the canvas scale or the plugin revision changes, and also once
 * a second so newly explored ground appears. OnPopulateMesh projects each render part from world
 * X/Z into local rect space with the map's own projection. It skips parts that are off-rect or
 * unexplored, clips the rest to the rectangle or an ellipse, and emits one quad per visible dash.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SimpleRoadMap
{
    public class RoadGraphic : MaskableGraphic
    {
        public RawImage MapImage;
        /// <summary>
        /// When true, Clip also limits strokes to an ellipse inside the rect, inset by the stroke
        /// width on each axis, for round maps.
        /// </summary>
        public bool Circular;

        /// <summary>
        /// Two world points 100 units apart on X. OnPopulateMesh projects both to measure rect
        /// units per world unit, which scales dash offsets.
        /// </summary>
        private static readonly RoadPoint Origin = new RoadPoint(0f, 0f);
        private static readonly RoadPoint Reference = new RoadPoint(100f, 0f);

        /// <summary>
        /// Matches the out-parameter signature of Minimap.WorldToMapPoint, so the non-public method
        /// can be called through a delegate bound to one map instance instead of by reflection per
        /// point.
        /// </summary>
        private delegate void MapPoint(Vector3 position, out float x, out float y);

        private MapPoint project;
        private Func<Vector3, bool> explored;
        private Minimap boundMap;

        /// <summary>
        /// State captured at the last rebuild. LateUpdate compares it with the current values to
        /// decide whether to regenerate the mesh.
        /// </summary>
        private Rect previousUV;
        private Rect previousRect;
        /// <summary>
        /// Starts at -1, so the first LateUpdate sees a changed revision unless the plugin's
        /// revision is also -1.
        /// </summary>
        private int revision = -1;
        /// <summary>
        /// Forces a rebuild at least once per second even if nothing else changed, so segments
        /// whose midpoint becomes explored start showing.
        /// </summary>
        private float nextFogCheck;
        private float previousScale;
        /// <summary>
        /// Earliest time for the next rebuild while the revision is unchanged. This caps other
        /// rebuilds at about 30 per second.
        /// </summary>
        private float nextRebuild;

        /// <summary>
        /// Adds a RectMask2D holder as the image's first child, so it draws above the image but
        /// below its other children. The graphic sits inside the holder, so strokes are cut off at
        /// the image bounds. raycastTarget is off so the overlay never intercepts clicks on the
        /// map.
        /// </summary>
        public static RoadGraphic Create(RawImage image, bool circular)
        {
            GameObject holder = new GameObject("SimpleRoadMapClip", typeof(RectTransform), typeof(RectMask2D));
            Stretch(holder.transform as RectTransform, image.transform);
            holder.transform.SetAsFirstSibling();

            GameObject route = new GameObject("SimpleRoadMapCurves", typeof(RectTransform), typeof(CanvasRenderer));
            Stretch(route.transform as RectTransform, holder.transform);
            RoadGraphic graphic = route.AddComponent<RoadGraphic>();
            graphic.MapImage = image;
            graphic.Circular = circular;
            graphic.raycastTarget = false;
            return graphic;
        }

        private static void Stretch(RectTransform rect, Transform parent)
        {
            // Passing false keeps local values, so the anchors and offsets below fully decide the
            // rect: it exactly fills the parent.
            rect.SetParent(parent, false);
            // Independent of the source minimap's stretched insets.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private void LateUpdate()
        {
            if (MapImage == null || !MapImage.isActiveAndEnabled || Plugin.Instance == null)
            {
                return;
            }

            // A revision change skips the 1/30 s throttle; every other trigger waits until
            // nextRebuild.
            bool revisionChanged = revision != Plugin.Instance.Revision;
            if (!revisionChanged && Time.unscaledTime < nextRebuild)
            {
                return;
            }

            float scale = canvas == null ? 1f : canvas.scaleFactor;
            if (previousUV != MapImage.uvRect || previousRect != rectTransform.rect ||
                revision != Plugin.Instance.Revision || previousScale != scale ||
                Time.unscaledTime >= nextFogCheck)
            {
                previousUV = MapImage.uvRect;
                previousRect = rectTransform.rect;
                previousScale = scale;
                revision = Plugin.Instance.Revision;
                nextFogCheck = Time.unscaledTime + 1f;
                nextRebuild = Time.unscaledTime + 1f / 30f;
                // Only marks the graphic. The UI system calls OnPopulateMesh later in the canvas
                // update.
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// Caches delegates for two non-public Minimap methods, looked up by name. The IsExplored
        /// overload is picked explicitly by its Vector3 parameter. A repeat call for the same map
        /// with delegates already bound returns at once.
        /// </summary>
        private void BindMap(Minimap map)
        {
            if (boundMap == map && project != null)
            {
                return;
            }

            boundMap = map;
            project = (MapPoint)Delegate.CreateDelegate(
                typeof(MapPoint), map,
                AccessTools.Method(typeof(Minimap), "WorldToMapPoint"));
            explored = (Func<Vector3, bool>)Delegate.CreateDelegate(
                typeof(Func<Vector3, bool>), map,
                AccessTools.Method(typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) }));
        }

        /// <summary>
        /// The local rect position is packed into a RoadPoint, with rect x in x and rect y in z.
        /// </summary>
        internal RoadPoint ProjectForEditing(RoadPoint point)
        {
            BindMap(Minimap.instance);
            Vector2 projected = Project(point, MapImage.uvRect, rectTransform.rect);
            return new RoadPoint(projected.x, projected.y);
        }

        internal bool ExploredForEditing(RoadPoint point)
        {
            BindMap(Minimap.instance);
            Rect uv = MapImage.uvRect;
            Rect rect = rectTransform.rect;
            Vector2 p = Project(point, uv, rect);
            // True only when the point falls inside this rect and the map reports it as explored.
            return rect.Contains(p) && explored(new Vector3(point.x, 0f, point.z));
        }

        private Vector2 Project(RoadPoint p, Rect uv, Rect rect)
        {
            // Minimap.WorldToMapPoint returns normalized [0,1] coordinates regardless
            // of map size; UV sampling converts that same value to image pixels.
            float x, y;
            project(new Vector3(p.x, 0f, p.z), out x, out y);
            // Maps the map coordinate through the visible UV window into the rect. Example: uv x
            // 0.4, width 0.2, rect xMin -100, width 200, point x 0.5 gives -100 + 0.1/0.2*200 = 0,
            // the rect's center.
            return new Vector2(
                rect.xMin + (x - uv.x) / uv.width * rect.width,
                rect.yMin + (y - uv.y) / uv.height * rect.height);
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            // Cleared before the early returns, so hiding roads or losing the map leaves an empty
            // mesh instead of stale strokes.
            mesh.Clear();
            Plugin plugin = Plugin.Instance;
            Minimap minimap = Minimap.instance;
            if (plugin == null || plugin.Data == null || !plugin.RoadsVisible ||
                minimap == null || MapImage == null || !MapImage.isActiveAndEnabled)
            {
                return;
            }

            BindMap(minimap);
            Rect uv = MapImage.uvRect;
            Rect rect = rectTransform.rect;
            // A zero or negative UV size would divide by zero in Project.
            if (uv.width <= 0f || uv.height <= 0f)
            {
                return;
            }
            // Settings are divided by the canvas scale so strokes keep a constant on-screen size.
            // The 0.01 floor avoids dividing by zero.
            float scale = canvas == null ? 1f : Mathf.Max(0.01f, canvas.scaleFactor);
            float width = plugin.StrokeWidth / scale;
            float dash = plugin.DashLength / scale;
            float gap = plugin.GapLength / scale;
            IList<RoadRenderPart> parts = plugin.Network.GetRenderParts();
            // Assumes uniform scale. Example: if Reference lands 40 rect units from Origin, this
            // gives 0.4 rect units per world unit.
            double pixelsPerWorld = Vector2.Distance(
                Project(Origin, uv, rect),
                Project(Reference, uv, rect)) / 100d;
            for (int i = 0; i < parts.Count; i++)
            {
                RoadRenderPart s = parts[i];
                if (!plugin.RoadVisible(s.kind))
                {
                    continue;
                }

                Vector2 a = Project(s.a, uv, rect), b = Project(s.b, uv, rect);
                // Cheap bounding-box rejection, padded by the stroke width. The explored test uses
                // the world midpoint, so a segment is shown or hidden as a whole.
                if (Mathf.Max(a.x, b.x) < rect.xMin - width ||
                    Mathf.Min(a.x, b.x) > rect.xMax + width ||
                    Mathf.Max(a.y, b.y) < rect.yMin - width ||
                    Mathf.Min(a.y, b.y) > rect.yMax + width ||
                    !explored(new Vector3((s.a.x + s.b.x) * .5f, 0f, (s.a.z + s.b.z) * .5f)))
                {
                    continue;
                }
                Color32 color = plugin.RoadColor(s.kind);
                if (s.point)
                {
                    // A point part gets a stub half the stroke width long, so Quad has a direction
                    // and draws a small square-ish mark.
                    b = a + Vector2.right * width * 0.5f;
                    if (Clip(ref a, ref b, rect, width))
                    {
                        Quad(mesh, a, b, width, color);
                    }
                }
                else
                {
                    // The part's distance, converted to rect units, offsets where the dash pattern
                    // starts on this segment.
                    DashedSegment(mesh, a, b, s.distance * pixelsPerWorld,
                        width, dash, gap, color, rect);
                }
                // Stops adding once the mesh passes 60000 vertices; the remaining parts are
                // skipped for this rebuild.
                if (mesh.currentVertCount > 60000)
                {
                    return;
                }
            }
        }

        private void DashedSegment(VertexHelper mesh, Vector2 a, Vector2 b,
            double distance, float width, float dash, float gap,
            Color32 color, Rect rect)
        {
            Vector2 original = a;
            if (!Clip(ref a, ref b, rect, width))
            {
                return;
            }
            // Adds the length trimmed off the start, so the dash phase stays anchored to the
            // unclipped start. Example: offset 5 plus 12 clipped units gives 17.
            distance += Vector2.Distance(original, a);
            double length = Vector2.Distance(a, b);
            if (length < 0.0001)
            {
                return;
            }

            RoadDash visible = new RoadDash(distance, length, dash, gap);
            while (visible.MoveNext())
            {
                // Interval ends are distances from the clipped start. Dividing by length turns
                // them into Lerp fractions.
                RoadInterval r = visible.Current;
                Quad(mesh, Vector2.Lerp(a, b, (float)(r.from / length)),
                    Vector2.Lerp(a, b, (float)(r.to / length)), width, color);
            }
        }

        /// <summary>
        /// First trims the parametric segment a + t·d, t in [0,1], against the four rect edges.
        /// Then, if Circular, it intersects with the inset ellipse. Returns false when nothing
        /// remains.
        /// </summary>
        private bool Clip(ref Vector2 a, ref Vector2 b, Rect rect, float width)
        {
            Vector2 d = b - a;
            float low = 0f, high = 1f;
            if (!Boundary(-d.x, a.x - rect.xMin, ref low, ref high) ||
                !Boundary(d.x, rect.xMax - a.x, ref low, ref high) ||
                !Boundary(-d.y, a.y - rect.yMin, ref low, ref high) ||
                !Boundary(d.y, rect.yMax - a.y, ref low, ref high))
            {
                return false;
            }
            if (Circular)
            {
                Vector2 r = rect.size * 0.5f - Vector2.one * width;
                if (r.x <= 0f || r.y <= 0f)
                {
                    return false;
                }
                // In ellipse-normalized space, a point is inside when |q + t·e|² ≤ 1, which gives
                // the quadratic c·t² + h·t + o = 0.
                Vector2 q = new Vector2((a.x - rect.center.x) / r.x, (a.y - rect.center.y) / r.y);
                Vector2 e = new Vector2(d.x / r.x, d.y / r.y);
                float c = Vector2.Dot(e, e);
                float h = 2f * Vector2.Dot(q, e);
                float o = Vector2.Dot(q, q) - 1f;
                // A near-zero direction means a is about equal to b; keep it only if a lies inside
                // the ellipse.
                if (c < 1e-7f)
                {
                    if (o > 0f)
                    {
                        return false;
                    }
                }
                else
                {
                    float disc = h * h - 4f * c * o;
                    if (disc < 0f)
                    {
                        return false;
                    }
                    float root = Mathf.Sqrt(disc);
                    low = Mathf.Max(low, (-h - root) / (2f * c));
                    high = Mathf.Min(high, (-h + root) / (2f * c));
                    if (high < low)
                    {
                        return false;
                    }
                }
            }
            // b is computed before a is overwritten, because both ends must use the original a.
            b = a + d * high;
            a = a + d * low;
            return true;
        }

        /// <summary>
        /// Applies one edge: p is the edge-ward component of d, q the start's margin inside the
        /// edge. Example: a.x -10, xMin 0, d.x 20 gives p -20, q -10, so low becomes 0.5.
        /// </summary>
        private static bool Boundary(float p, float q, ref float low, ref float high)
        {
            if (Mathf.Abs(p) < 1e-6f)
            {
                // A segment parallel to the edge survives only if its start is on the inside.
                return q >= 0f;
            }
            float boundary = q / p;
            if (p < 0f)
            {
                low = Mathf.Max(low, boundary);
            }
            else
            {
                high = Mathf.Min(high, boundary);
            }
            return low <= high;
        }

        /// <summary>
        /// Emits a rectangle of the given width centered on a→b, as two triangles sharing the i to
        /// i+2 diagonal. A zero-length input normalizes to zero and is skipped.
        /// </summary>
        private static void Quad(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color32 color)
        {
            Vector2 d = (b - a).normalized;
            if (d.sqrMagnitude < .1f) return;
            Vector2 n = new Vector2(-d.y, d.x) * width * .5f;
            // Overlap square caps slightly, hiding hairline AA seams.
            a -= d * 0.02f;
            b += d * 0.02f;
            int i = mesh.currentVertCount;
            mesh.AddVert(a - n, color, Vector2.zero);
            mesh.AddVert(a + n, color, Vector2.zero);
            mesh.AddVert(b + n, color, Vector2.zero);
            mesh.AddVert(b - n, color, Vector2.zero);
            mesh.AddTriangle(i, i + 1, i + 2);
            mesh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
