/*
 * Drives the plug-in from outside by running engine frames and calling game objects the way play
 * would. The constructor sets the config folder, loads the plug-in and runs a frame. World then
 * builds the network singletons, the local player and a canvas holding a large and a small map,
 * and hands the map to Jotunn's MinimapManager. Later calls move the player, place pieces, press
 * overlay toggles, send pointer events or change settings, and each is followed by at least one
 * frame so the plug-in's frame code sees the change. Draw, Quads and Roads read back the meshes
 * and road data that result, and most calls read Player.m_localPlayer and Minimap.instance, which
 * World sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using SimpleRoadMap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The host's part around the plug-in: the loader creates it, the engine runs frames, the game
    /// starts a world and shows its maps, and the player acts. The plug-in is reached only through
    /// the game's methods, the map's controls and the frames.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Each Frame call advances the engine by this many seconds, and Wait turns seconds into a
        /// frame count with it.
        /// </summary>
        public const float FrameSeconds = 0.1f;
        public static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);
        /// <summary>
        /// Maps the layer names used by commands to the labels of the overlay rows. OverlayToggle
        /// finds a row by that exact label, so a label that differs from the row's name makes the
        /// lookup throw.
        /// </summary>
        private static readonly Dictionary<string, string> Layers = new Dictionary<string, string>
        {
            { "dirt", "Prašné cesty" }, { "paved", "Dlážděné cesty" }, { "eraser", "Guma – mazat cesty" }
        };
        private readonly List<MapTable> tables = new List<MapTable>();

        /// <summary>
        /// ConfigPath has to be set before Load, because the plug-in's base constructor combines it
        /// with the GUID to name its .cfg file. The closing frame lets the plug-in run once before
        /// any command.
        /// </summary>
        public Host(string configFolder)
        {
            Paths.ConfigPath = Path.GetFullPath(configFolder);
            PluginLoader.Load(typeof(Plugin));
            Frame();
        }

        public void Frame(int count = 1) { for (int i = 0; i < count; i++) EngineLoop.Frame(FrameSeconds); }
        /// <summary>
        /// Rounds up and always runs at least one frame: 0.25 s gives ceil(2.5) = 3 frames, and 0 s
        /// still gives 1.
        /// </summary>
        public void Wait(float seconds) { Frame(Math.Max(1, (int)Math.Ceiling(seconds / FrameSeconds))); }

        /// <summary>Starts a world: network, the local player hosting it at 0,0, the maps and Jotunn's overlay panel.</summary>
        public void World(long uid)
        {
            Leave();
            ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
            net.m_worldUID = uid;
            net.m_uid = 1L;
            ZRoutedRpc.instance = new ZRoutedRpc();
            ZDOMan.instance = new ZDOMan();
            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            GameObject hud = new GameObject("Hud", typeof(RectTransform), typeof(Canvas));
            ((RectTransform)hud.transform).sizeDelta = ScreenSize;
            Minimap map = new GameObject("Minimap").AddComponent<Minimap>();
            map.m_largeRoot = Panel("LargeMap", hud.transform, Vector2.zero, Vector2.one, Vector2.zero);
            map.m_mapImageLarge = MapImage(map.m_largeRoot);
            // The minimap, circular, in the top right corner.
            map.m_smallRoot = Panel("SmallMap", hud.transform, Vector2.one, Vector2.one, new Vector2(256f, 256f));
            ((RectTransform)map.m_smallRoot.transform).anchoredPosition = new Vector2(-20f, -20f);
            map.m_mapImageSmall = MapImage(map.m_smallRoot);
            // The large map starts closed; OpenMap shows it, and Erase refuses to run while it is
            // hidden.
            map.m_largeRoot.SetActive(false);
            MinimapManager.Instance.MapStarted(map);
            Frame();
        }

        /// <summary>
        /// The pivot is set to anchorMax, so a panel anchored at the top-right corner hangs down
        /// and to the left from it. The small map is 256 px square, and its anchoredPosition of
        /// (-20, -20) moves that corner 20 px in from each edge.
        /// </summary>
        private static GameObject Panel(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 size)
        {
            GameObject panel = new GameObject(name, typeof(RectTransform));
            RectTransform rect = (RectTransform)panel.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = rect.pivot = anchorMax;
            rect.sizeDelta = size;
            return panel;
        }

        /// <summary>
        /// The image fills its root with a centred pivot, and its CanvasRenderer receives the
        /// rebuilt mesh. Because it takes no raycasts, a press over bare map hits no graphic, and
        /// Pointer hands it to the map's own handler.
        /// </summary>
        private static RawImage MapImage(GameObject root)
        {
            RawImage image = Panel("MapImage", root.transform, Vector2.zero, Vector2.one, Vector2.zero).AddComponent<RawImage>();
            image.gameObject.AddComponent<CanvasRenderer>();
            ((RectTransform)image.transform).pivot = new Vector2(0.5f, 0.5f);
            image.raycastTarget = false;
            return image;
        }

        /// <summary>Leaves the world as the game does: the network shuts down, then the world's objects go.</summary>
        public void Leave()
        {
            // Without a running network there is nothing to leave, so the first World call and
            // repeated Leave calls do nothing.
            if (ZNet.instance == null) return;
            ZNet.instance.Shutdown();
            EngineLoop.UnloadScene();
            tables.Clear();
            Frame();
        }

        /// <summary>Walks the player in steps of at most 10 m, a frame each, so the map explores the way.</summary>
        public void Move(float x, float z)
        {
            Transform player = Player.m_localPlayer.transform;
            Vector3 from = player.position;
            // Chooses the number of steps so that no step exceeds 10 m. From (0,0) to (25,0) gives
            // ceil(2.5) = 3 steps, landing near x = 8.33, 16.67 and 25. A zero distance still
            // takes one step onto the target, and height is always set to 0.
            int steps = Math.Max(1, (int)Math.Ceiling(Vector3.Distance(from, new Vector3(x, 0f, z)) / 10f));
            for (int i = 1; i <= steps; i++)
            {
                float t = (float)i / steps;
                player.position = new Vector3(from.x + (x - from.x) * t, 0f, from.z + (z - from.z) * t);
                Frame();
            }
        }

        public void Place(string prefab, float x, float z)
        {
            // The player walks to the spot first. A temporary object named after the prefab
            // carries the Piece passed to PlacePiece and is destroyed right after.
            Move(x, z);
            GameObject piece = new GameObject(prefab, typeof(Piece));
            Player.m_localPlayer.PlacePiece(piece.GetComponent<Piece>(), new Vector3(x, 0f, z), Quaternion.identity, true, true);
            UnityEngine.Object.Destroy(piece);
            Frame();
        }

        public void OpenMap(bool open) { Minimap.instance.m_largeRoot.SetActive(open); Frame(); }

        /// <summary>Quads of the mesh last built for a map's road graphic, counted by colour (RRGGBBAA).</summary>
        public Dictionary<string, int> Quads(bool large)
        {
            RawImage image = large ? Minimap.instance.m_mapImageLarge : Minimap.instance.m_mapImageSmall;
            Transform curves = image.transform.Find("SimpleRoadMapClip/SimpleRoadMapCurves");
            Dictionary<string, int> quads = new Dictionary<string, int>();
            if (curves == null) return quads;
            VertexHelper mesh = curves.GetComponent<CanvasRenderer>().Mesh;
            // Reads the mesh as quads of four vertices and counts each quad once, by its first
            // vertex's colour. A graphic that was disabled holds the empty mesh its OnDisable
            // left, so it counts nothing.
            for (int i = 0; i < mesh.currentVertCount; i += 4)
            {
                string colour = mesh.Colors[i].ToString();
                quads[colour] = quads.TryGetValue(colour, out int n) ? n + 1 : 1;
            }
            return quads;
        }

        public bool EraserRingShown
        {
            get
            {
                Transform ring = Minimap.instance.m_mapImageLarge.transform.Find("SimpleRoadMapEraser/EraserCursor");
                // The ring counts as shown only when its object exists, it and all its parents are
                // active (so the large map must be open too), and its last mesh has vertices.
                return ring != null && ring.gameObject.activeInHierarchy && ring.GetComponent<CanvasRenderer>().Mesh.currentVertCount > 0;
            }
        }

        public string Draw()
        {
            // DefaultIfEmpty gives "no quads" for a map without curves, as in "large map: no
            // quads; eraser ring hidden".
            Func<bool, string> describe = large => string.Join(", ", Quads(large).Select(q => q.Key + " " + q.Value + " quads").DefaultIfEmpty("no quads"));
            return "large map: " + describe(true) + "; eraser ring " + (EraserRingShown ? "shown" : "hidden") + Environment.NewLine + "minimap: " + describe(false);
        }

        public string Roads()
        {
            RoadData data = Plugin.Instance == null ? null : Plugin.Instance.Data;
            if (data == null) return "roads: none loaded";
            IEnumerable<string> lines = data.lines.Select(l => (l.kind == RoadModel.Paved ? "paved" : "dirt") + " line, " + l.points.Count + " points");
            return string.Join(Environment.NewLine, lines.Concat(new[] { "erasures " + data.erasures.Count + ", restored " + data.restored.Count + ", paints " + data.paints.Count }));
        }

        private static Toggle OverlayToggle(string name)
        {
            // The row is looked up by its label under the large map's OverlayGroup. A missing row
            // throws instead of giving null.
            Transform row = Minimap.instance.m_largeRoot.transform.Find("OverlayGroup/" + name);
            if (row == null) throw new InvalidOperationException("no overlay toggle " + name);
            return row.GetComponent<Toggle>();
        }

        public void Layer(string layer, bool on)
        {
            if (!Layers.ContainsKey(layer)) throw new ArgumentException("unknown layer " + layer);
            Toggle toggle = OverlayToggle(Layers[layer]);
            // Clicks only when the state differs, so repeating a command changes nothing. Click
            // does nothing on a toggle that is inactive or not interactable, which leaves the
            // state as it was.
            if (toggle.isOn != on) toggle.Click();
            Frame();
        }

        public void Radius(float pixels) { OverlayToggle(Layers["eraser"]).transform.Find("RadiusSlider").GetComponent<Slider>().value = pixels; Frame(); }
        public void Undo() { OverlayToggle("Zpět").Click(); Frame(); }

        /// <summary>The screen point over a world point on the large map.</summary>
        public Vector2 ScreenPoint(float x, float z)
        {
            float mx, my;
            // WorldToMapPoint gives a point in the same units as uvRect. Subtracting the uvRect
            // offset and dividing by its size gives the share across the visible part, which is
            // then scaled into the image rect. For example, with uvRect (0.25, 0.25, 0.5, 0.5) and
            // mx = 0.5, (0.5 - 0.25) / 0.5 = 0.5, the middle of the rect's width.
            Minimap.instance.WorldToMapPoint(new Vector3(x, 0f, z), out mx, out my);
            RawImage image = Minimap.instance.m_mapImageLarge;
            Rect uv = image.uvRect, rect = image.rectTransform.rect;
            return image.rectTransform.ScreenPoint(new Vector2(rect.xMin + (mx - uv.x) / uv.width * rect.width, rect.yMin + (my - uv.y) / uv.height * rect.height));
        }

        /// <summary>A press, drags and a release through the pointer dispatch; what no control takes goes to the map's own click handling.</summary>
        public void Erase(IList<Vector2> worldPoints)
        {
            // Requires the large map to be open. An empty list throws at screen[0], and a single
            // point gives a press and a release at the same spot with no drag.
            if (!Minimap.instance.m_largeRoot.activeSelf) throw new InvalidOperationException("the large map is closed");
            List<Vector2> screen = worldPoints.Select(p => ScreenPoint(p.x, p.y)).ToList();
            // Only the press and the release can fall through to the map's handlers. Drags pass
            // null, so they reach only the graphic the press found.
            Pointer(screen[0], PointerInput.Press, map => map.OnMapLeftDown());
            foreach (Vector2 point in screen.Skip(1)) Pointer(point, PointerInput.Drag, null);
            Pointer(screen[screen.Count - 1], PointerInput.Release, map => map.OnMapLeftUp());
        }

        public void Click(float x, float z) { Erase(new[] { new Vector2(x, z) }); }

        private void Pointer(Vector2 screen, Func<Vector2, bool> dispatch, Action<Minimap> map)
        {
            // The position is set before dispatch, so anything reading ZInput.pointerPosition
            // during this frame sees the new point. One frame follows each event.
            ZInput.pointerPosition = screen;
            if (!dispatch(screen) && map != null) map(Minimap.instance);
            Frame();
        }

        /// <summary>Changes a setting given as Section.Key, as a player editing the settings would.</summary>
        public void Set(string key, string value)
        {
            // Splits at the first dot: "A.B.C" names section A and key B.C.
            int dot = key.IndexOf('.');
            if (dot < 0) throw new ArgumentException("a setting is named Section.Key");
            Plugin.Instance.Config.Set(key.Substring(0, dot), key.Substring(dot + 1), value);
            Frame();
        }

        /// <summary>Builds a cartography table at the point (or uses the one already there) and writes or reads at it.</summary>
        public MapTable Table(bool write, Vector3? at = null)
        {
            Vector3 position = at ?? Player.m_localPlayer.transform.position;
            // A table within 1 m of the point is reused instead of building a second one, and the
            // null check skips tables destroyed since.
            MapTable table = tables.FirstOrDefault(t => t != null && Vector3.Distance(t.transform.position, position) < 1f);
            if (table == null)
            {
                GameObject built = new GameObject("piece_cartographytable");
                built.transform.position = position;
                built.AddComponent<ZNetView>();
                built.AddComponent<Switch>();
                tables.Add(table = built.AddComponent<MapTable>());
            }
            Switch caller = table.GetComponent<Switch>();
            if (write) table.OnWrite(caller, Player.m_localPlayer, null);
            else table.OnRead(caller, Player.m_localPlayer, null, true);
            // The request reaches the server on the next frame and its reply on the one after.
            Frame(3);
            return table;
        }

        public void Quit() { EngineLoop.Quit(); }
    }
}
