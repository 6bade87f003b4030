/*
 * Records the roads the local player builds, keeps them per world in a JSON file, and hands them
 * to map drawing, the eraser and table sharing. Update drives the lifecycle. It loads when the
 * world UID changes, saves and drops the data on leaving a world, creates the map graphics and
 * editor once the map exists, and autosaves dirty data on a 5 s timer. Harmony patches feed
 * placements into Record and force a save on shutdown. The geometryRevision counter makes the
 * cached EraseIndex and Network rebuild; Revision also changes on any setting change so drawing
 * code redraws. Load clears writable when the file cannot be read, which blocks every save and
 * edit.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace SimpleRoadMap
{
    [BepInPlugin(Guid, "Simple Road Map", "0.5.3")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "cz.calvivo.simpleroadmap";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; both patches check it for null before use.
        /// </summary>
        internal static Plugin Instance;
        
        private Harmony harmony;
        private RoadData data;
        private string file;
        /// <summary>
        /// writable gates every write and edit; unsaved marks in-memory changes that have not yet
        /// reached the file.
        /// </summary>
        private bool writable, unsaved;
        /// <summary>
        /// lastBuild is the unscaled time of the last placement seen by Record; nextSave is the
        /// earliest time Update may autosave.
        /// </summary>
        private float lastBuild, nextSave;
        private ConfigEntry<bool> visible, showDirt, showPaved;
        private MinimapManager.MapOverlay dirtFilter, pavedFilter, eraserFilter;
        private Minimap filterMap;
        private ConfigEntry<float> dash, gap, width, connection, proximity;
        private ConfigEntry<Color> paved, dirt;
        private readonly RoadRecorder recorder = new RoadRecorder();
        /// <summary>
        /// Starting at -1 while geometryRevision starts at 0 makes the first access to EraseIndex
        /// or Network build them.
        /// </summary>
        private int eraseIndexRevision = -1, networkRevision = -1;
        private RoadGraphic large, small;
        private readonly TableSharing sharing = new TableSharing();
        private RoadEditor editor;
        private ConfigEntry<float> eraserRadius;
        /// <summary>
        /// eraseStroke is the id of the drag in progress; undoStroke is the last finished stroke
        /// that changed anything, giving a single level of undo.
        /// </summary>
        private string eraseStroke, undoStroke;
        private bool strokeChanged;
        private RoadEraseIndex eraseIndex;
        private RoadNetwork network;
        private int geometryRevision;
        public RoadData Data => data;
        public int Revision { get; private set; }
        /// <summary>
        /// geometryRevision only invalidates the caches below; Revision is also bumped by setting
        /// changes and filter registration.
        /// </summary>
        private void RoadsChanged() { geometryRevision++; Revision++; }
        public bool RoadsVisible => visible.Value;
        public float StrokeWidth => width.Value;
        public float DashLength => dash.Value;
        public float GapLength => gap.Value;
        public Color RoadColor(int kind) { return kind == RoadModel.Paved ? paved.Value : dirt.Value; }
        public bool RoadVisible(int kind) { return kind == RoadModel.Paved ? showPaved.Value : showDirt.Value; }
        internal MinimapManager.MapOverlay EraserControl { get { return eraserFilter; } }
        public bool CanEdit { get { return writable && data != null && RoadsVisible; } }
        public bool CanUndoErase { get { return writable && data != null && undoStroke != null; } }
        /// <summary>
        /// The setter clamps to the same 4–100 range as the config entry.
        /// </summary>
        public float EraserRadius { get { return eraserRadius.Value; } set { eraserRadius.Value = Mathf.Clamp(value, 4f, 100f); } }
        /// <summary>
        /// Rebuilt lazily on access. For example, if Record moves geometryRevision from 3 to 4, the
        /// next access sees eraseIndexRevision 3 and builds a new index.
        /// </summary>
        public RoadEraseIndex EraseIndex { get { if (eraseIndex == null || eraseIndexRevision != geometryRevision) { eraseIndex = new RoadEraseIndex(data); eraseIndexRevision = geometryRevision; } return eraseIndex; } }
        /// <summary>
        /// The network also depends on the merge radius, which is why a change to proximity bumps
        /// geometryRevision.
        /// </summary>
        public RoadNetwork Network { get { if (network == null || networkRevision != geometryRevision) { network = new RoadNetwork(data, proximity.Value); networkRevision = geometryRevision; } return network; } }
        private void Awake()
        {
            Instance = this;
            visible = Config.Bind("Map", "Visible", true, "Show recorded roads on both maps.");
            showDirt = Config.Bind("Map", "ShowDirtRoads", true, "Show dirt paths; also controlled by the map layer toggle.");
            showPaved = Config.Bind("Map", "ShowPavedRoads", true, "Show paved roads; also controlled by the map layer toggle.");
            // Pushes config changes into the layer toggles, but only once the overlays exist for a
            // map.
            showDirt.SettingChanged += delegate { if (dirtFilter != null && filterMap != null) dirtFilter.Enabled = showDirt.Value; };
            showPaved.SettingChanged += delegate { if (pavedFilter != null && filterMap != null) pavedFilter.Enabled = showPaved.Value; };
            paved = Config.Bind("Map", "PavedColor", new Color(1f, 0.84f, 0.2f), "Paved road color.");
            dirt = Config.Bind("Map", "DirtColor", new Color(0.57f, 0.31f, 0.12f), "Dirt path color.");
            width = Config.Bind("Curves", "WidthScreenPixels", 1.25f, new ConfigDescription("Curve width in screen pixels, independent of map zoom.", new AcceptableValueRange<float>(0.5f, 5f)));
            dash = Config.Bind("Curves", "DashScreenPixels", 6f, new ConfigDescription("Dash length in screen pixels.", new AcceptableValueRange<float>(2f, 30f)));
            gap = Config.Bind("Curves", "GapScreenPixels", 4f, new ConfigDescription("Gap length in screen pixels.", new AcceptableValueRange<float>(1f, 30f)));
            connection = Config.Bind("Recording", "MaxConnectionMetres", 6f, new ConfigDescription("Maximum distance between consecutive road placements to connect.", new AcceptableValueRange<float>(1f, 12f)));
            proximity = Config.Bind("Recording", "MergeRadiusMetres", 3f, new ConfigDescription("Road placements near an existing route update that route instead of drawing a parallel line.", new AcceptableValueRange<float>(0.5f, 6f)));
            proximity.SettingChanged += delegate { geometryRevision++; };
            eraserRadius = Config.Bind("Editing", "EraserRadiusScreenPixels", 20f,
                new ConfigDescription("Map eraser radius in screen pixels; adjusted with the slider under the eraser toggle.", new AcceptableValueRange<float>(4f, 100f)));
            // Any setting change bumps Revision so both maps redraw with new colours, widths or
            // visibility.
            Config.SettingChanged += (sender, args) => { Revision++; };
            // Overlays can only be created once the game map is available, so registration waits
            // for this event.
            MinimapManager.OnVanillaMapAvailable += RegisterRoadFilters;
            harmony = new Harmony(Guid);
            harmony.PatchAll();
            Logger.LogInfo("Simple Road Map 0.5.3 loaded: cached route geometry and viewport-only rendering.");
        }
        private void RegisterRoadFilters()
        {
            filterMap = Minimap.instance;
            // Each overlay serves as a toggle in the map layer list. The eraser toggle always
            // starts off.
            dirtFilter = MinimapManager.Instance.GetMapOverlay("Prašné cesty", false);
            pavedFilter = MinimapManager.Instance.GetMapOverlay("Dlážděné cesty", false);
            eraserFilter = MinimapManager.Instance.GetMapOverlay("Guma – mazat cesty", false);
            dirtFilter.Enabled = showDirt.Value;
            pavedFilter.Enabled = showPaved.Value;
            eraserFilter.Enabled = false;
            Revision++;
        }
        private void ReadRoadFilters()
        {
            // Skips overlays that belong to an older map instance. Otherwise the overlay toggles
            // win: a change there is written into the config, and the eraser toggle switches the
            // editor mode. Once the values match, the SettingChanged handlers make no further
            // change.
            if (filterMap == null || filterMap != Minimap.instance) return;
            if (dirtFilter != null && dirtFilter.Enabled != showDirt.Value) showDirt.Value = dirtFilter.Enabled;
            if (pavedFilter != null && pavedFilter.Enabled != showPaved.Value) showPaved.Value = pavedFilter.Enabled;
            if (eraserFilter != null && editor != null && eraserFilter.Enabled != editor.Editing) editor.SetEditing(eraserFilter.Enabled);
        }
        internal void SyncEraserFilter(bool enabled)
        {
            if (eraserFilter != null && filterMap != null)
                eraserFilter.Enabled = enabled;
        }
        private void Update()
        {
            // Table sharing is ticked every frame, even outside a world.
            sharing.Tick();
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                // On leaving a world the data is saved, and it is only dropped once unsaved
                // clears. A failed save keeps it in memory and retries next frame.
                if (data != null)
                {
                    Save();
                    if (!unsaved) { data = null; recorder.Reset(); eraseStroke = undoStroke = null; RoadsChanged(); }
                }
                return;
            }
            long world = ZNet.instance.GetWorldUID();
            // A different world UID triggers Load, which saves the previous world's roads first.
            if (data == null || data.world != world) Load(world);
            ReadRoadFilters();
            if (Minimap.instance != null)
            {
                // Each graphic is created once, when its map image exists. The editor needs the
                // large graphic and the large map root.
                if (large == null && Minimap.instance.m_mapImageLarge != null) large = RoadGraphic.Create(Minimap.instance.m_mapImageLarge, false);
                if (small == null && Minimap.instance.m_mapImageSmall != null) small = RoadGraphic.Create(Minimap.instance.m_mapImageSmall, true);
                if (editor == null && large != null && Minimap.instance.m_largeRoot != null)
                    editor = RoadEditor.Create(Minimap.instance, large);
            }
            // Autosave for changes made without an immediate Save, throttled by nextSave.
            if (writable && unsaved && Time.unscaledTime >= nextSave) Save();
        }
        private void Load(long world)
        {
            // Ending the stroke first makes its compaction and save go to the old world's file.
            EndEraseStroke();
            // If the old world's save fails, the switch is abandoned and the old data kept.
            // Callers detect this by checking data.world afterwards.
            if (data != null) { Save(); if (unsaved) return; }
            recorder.Reset();
            eraseStroke = undoStroke = null;
            unsaved = false;
            // For example, world UID 12345 maps to SimpleRoadMap/12345.json under the BepInEx
            // config folder.
            file = Path.Combine(Path.Combine(Paths.ConfigPath, "SimpleRoadMap"), world.ToString(CultureInfo.InvariantCulture) + ".json");
            // A missing file is a fresh, writable, empty road set for this world.
            writable = true; data = new RoadData { world = world };
            try
            {
                if (File.Exists(file))
                {
                    bool legacy;
                    try
                    {
                        data = RoadStore.Read(file, world, out legacy);
                        // For a legacy file, a non-legacy .bak is preferred and marked unsaved so
                        // the current format overwrites the file. A one-time .legacy copy is kept
                        // either way.
                        if (legacy)
                        {
                            bool backupLegacy = true;
                            RoadData backup = null;
                            try
                            {
                                if (File.Exists(file + ".bak")) backup = RoadStore.Read(file + ".bak", world, out backupLegacy);
                            }
                            catch (Exception) { }

                            if (backup != null && !backupLegacy)
                            {
                                data = backup;
                                unsaved = true;
                            }
                            else
                            {
                                Logger.LogWarning("Legacy road file contains only world metadata, no recorded points. New roads will now save correctly.");
                            }

                            if (!File.Exists(file + ".legacy")) File.Copy(file, file + ".legacy");
                        }
                    }
                    catch (Exception readException)
                    {
                        // On a read failure the .bak is tried. Without one, or with a legacy
                        // backup, the exception reaches the outer catch and writing stays
                        // disabled. The bad file is copied aside with a tick-stamped name before
                        // it can be overwritten.
                        if (!File.Exists(file + ".bak")) throw;
                        data = RoadStore.Read(file + ".bak", world, out legacy);
                        if (legacy) throw new InvalidDataException("Backup has no recorded points.", readException);
                        File.Copy(file, file + ".corrupt-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                        unsaved = true;
                        Logger.LogWarning("Recovered roads from backup: " + readException.Message);
                    }
                    // Totals points over all lines for the log message only.
                    int count = 0;
                    foreach (RoadLine line in data.lines) count += line.points.Count;
                    Logger.LogInfo("Loaded " + count + " road points from " + file);
                }
            }
            catch (Exception e)
            {
                // With writable false, Save, Record, editing and sharing all refuse to touch this
                // world's file.
                writable = false;
                Logger.LogError("Road file could not be loaded; recording disabled to protect it: " + e.Message);
            }
            RoadsChanged();
            // Delays the first autosave by 5 s after a load.
            nextSave = Time.unscaledTime + 5f;
            // When EnsureIds reports a change, the file is rewritten at once.
            if (writable && RoadMerge.EnsureIds(data)) { unsaved = true; Save(); }
        }
        internal void ShareAtTable(MapTable table, bool write) { sharing.Use(table, write); }
        /// <summary>
        /// Returns the live data for the given world, or null when it cannot be loaded writable. It
        /// saves first so the file on disk matches what is shared.
        /// </summary>
        internal RoadData RoadsForSharing(long world)
        {
            EndEraseStroke();
            if (data == null || data.world != world) Load(world);
            if (!writable || data == null || data.world != world) return null;
            if (RoadMerge.EnsureIds(data)) unsaved = true;
            Save();
            return data;
        }
        /// <summary>
        /// Failures throw instead of returning. The merged set is written to disk before it
        /// replaces the in-memory data, so a failed write leaves the current state untouched. The
        /// recorder is reset so the next placement does not extend a pre-merge line.
        /// </summary>
        internal int AcceptSharedRoads(RoadData incoming)
        {
            EndEraseStroke();
            if (ZNet.instance == null || ZNet.instance.GetWorldUID() != incoming.world)
                throw new InvalidDataException("World changed while reading table.");
            if (data == null || data.world != incoming.world) Load(incoming.world);
            if (!writable || data == null || data.world != incoming.world)
                throw new IOException("Local road file is unavailable.");
            int imported;
            RoadData merged = RoadMerge.Merge(data, incoming, out imported);
            RoadStore.Save(file, merged);
            data = merged;
            recorder.Reset();
            unsaved = false;
            RoadsChanged();
            return imported;
        }
        /// <summary>
        /// Each drag gets a fresh stroke id, and the recorder is reset so later placements start a
        /// new chain.
        /// </summary>
        internal void BeginEraseStroke() { EndEraseStroke(); if (!CanEdit) return; eraseStroke = System.Guid.NewGuid().ToString("N"); strokeChanged = false; recorder.Reset(); }
        /// <summary>
        /// The visibility predicate matches what the map shows, so hidden road kinds are never
        /// erased. The cached Network is passed for kind resolution.
        /// </summary>
        internal void EraseAt(RoadPoint point, float radius, RoadGraphic graphic) {
            if (!CanEdit || eraseStroke == null) return;
            if (RoadEditing.Erase(data, eraseStroke, point, radius, graphic.ProjectForEditing,
                delegate(int kind) { return RoadsVisible && RoadVisible(kind); }, graphic.ExploredForEditing, Network)) { strokeChanged = true; unsaved = true; RoadsChanged(); }
        }
        /// <summary>
        /// A stroke that changed something is compacted, saved and becomes the undo target. An
        /// empty stroke leaves the previous undo target in place.
        /// </summary>
        internal void EndEraseStroke() { if (eraseStroke == null) return; if (strokeChanged) { RoadEditing.CompactUnpublishedStroke(data, eraseStroke); RoadsChanged(); undoStroke = eraseStroke; Save(); } eraseStroke = null; strokeChanged = false; }
        /// <summary>
        /// undoStroke is cleared whether or not anything was restored, so undo works only once per
        /// stroke.
        /// </summary>
        internal void UndoErase() { EndEraseStroke(); if (!CanUndoErase) return; if (RoadEditing.Undo(data, undoStroke) > 0) { unsaved = true; RoadsChanged(); Save(); } undoStroke = null; }
        internal void Save()
        {
            // The autosave deadline moves even when nothing is written, so Update waits another 5
            // s.
            nextSave = Time.unscaledTime + 5f;
            if (!writable || !unsaved || data == null || file == null) return;
            // On failure unsaved stays true, so the next Save or autosave retries.
            try { RoadStore.Save(file, data); unsaved = false; }
            catch (Exception e) { Logger.LogError("Could not save roads: " + e.Message); }
        }
        internal void Record(Piece piece, Vector3 position)
        {
            if (piece == null || ZNet.instance == null) return;
            // Strips the instance suffix. Only these four prefab names are recorded, as dirt or
            // paved; any other piece is ignored.
            string name = piece.gameObject.name.Replace("(Clone)", "");
            int kind;
            if (name == "path" || name == "path_v2") kind = RoadModel.Dirt;
            else if (name == "paved_road" || name == "paved_road_v2") kind = RoadModel.Paved;
            else return;
            long world = ZNet.instance.GetWorldUID();
            if (data == null || data.world != world) Load(world);
            if (!writable || data == null || data.world != world) return;
            // After 30 s without building, the next placement starts a fresh chain instead of
            // connecting to the last one.
            if (Time.unscaledTime - lastBuild > 30f) recorder.Reset();
            bool changed = recorder.Record(data, new RoadPoint(position.x, position.z), kind, connection.Value, proximity.Value, Network);
            lastBuild = Time.unscaledTime;
            if (!changed) return;
            // Each placement that changes the roads is saved immediately.
            RoadsChanged(); unsaved = true; Save();
        }
        private void OnApplicationQuit() { Save(); }
        private void OnDestroy()
        {
            Save();
            MinimapManager.OnVanillaMapAvailable -= RegisterRoadFilters;
            // Removes the UI objects created in Update; each graphic is destroyed through its
            // parent object.
            if (editor != null) Destroy(editor.gameObject);
            if (large != null) Destroy(large.transform.parent.gameObject);
            if (small != null) Destroy(small.transform.parent.gameObject);
            if (harmony != null) harmony.UnpatchSelf();
            Instance = null;
        }
    }
    /// <summary>
    /// Targets the exact PlacePiece overload by its parameter types. The postfix reads the piece
    /// and position positionally as __0 and __1.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece", new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
    internal static class RoadPlacementPatch
    {
        private static void Postfix(Player __instance, Piece __0, Vector3 __1)
        {
            if (__instance != Player.m_localPlayer || Plugin.Instance == null) return;
            // Exceptions are logged and swallowed so a recording error cannot disrupt building.
            try { Plugin.Instance.Record(__0, __1); }
            catch (Exception e) { Debug.LogError("Simple Road Map: " + e); }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class RoadShutdownPatch
    {
        /// <summary>
        /// Saves before the network shuts down, while the world data is still in place.
        /// </summary>
        private static void Prefix() { if (Plugin.Instance != null) Plugin.Instance.Save(); }
    }
}
