/*
 * Lets players exchange road data through a cartography table. Harmony postfixes on the table's
 * write and read actions pass an empty-handed use by the local player to the plugin, and
 * TableSharing then sends the server one request RPC carrying a request number, world id, table
 * id, write flag and encoded roads. The server checks the world, the table prefab and the player's
 * distance, then loads a per-world JSON file of road sets keyed by table. For a write it merges
 * the incoming roads into that table's set and saves; for a read it returns the stored set. The
 * client accepts only a reply matching its single outstanding request number and world, and Tick
 * must run regularly to register handlers on each new RPC instance and to expire a request after
 * 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SimpleRoadMap
{
    [HarmonyPatch(typeof(MapTable), "OnWrite", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) })]
    internal static class TableWritePatch
    {
        // Harmony binds __1 and __2 to the second and third arguments by position; sharing starts
        // only after a successful write by the local player with nothing in hand.
        private static void Postfix(MapTable __instance, Humanoid __1, ItemDrop.ItemData __2, bool __result)
        {
            if (__result && __2 == null && __1 == Player.m_localPlayer && Plugin.Instance != null)
                Plugin.Instance.ShareAtTable(__instance, true);
        }
    }

    [HarmonyPatch(typeof(MapTable), "OnRead", new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class TableReadPatch
    {
        // __3 is the fourth, bool argument of OnRead; the read is shared only when it is true,
        // with the same player and empty-hand checks as the write patch.
        private static void Postfix(MapTable __instance, Humanoid __1, ItemDrop.ItemData __2, bool __3)
        {
            if (__3 && __2 == null && __1 == Player.m_localPlayer && Plugin.Instance != null)
                Plugin.Instance.ShareAtTable(__instance, false);
        }
    }

    internal sealed class TableSharing
    {
        private const string RequestRpc = "SimpleRoadMap.TableRequest.v3";
        private const string ReplyRpc = "SimpleRoadMap.TableReply.v3";
        /// <summary>
        /// Compared by reference so that a replaced RPC instance gets both handlers registered
        /// again.
        /// </summary>
        private ZRoutedRpc registered;
        /// <summary>
        /// Server-side cache for one world; after a write it is replaced by a new object only once
        /// the save succeeds.
        /// </summary>
        private TableData shared;
        private string sharedFile;
        /// <summary>
        /// False after storage failed to load; requests are then rejected instead of saved.
        /// </summary>
        private bool sharedWritable;
        private int serial;
        /// <summary>
        /// Zero means no request is outstanding; otherwise it holds the number the reply must echo.
        /// </summary>
        private int pending;
        private long pendingWorld;
        private float deadline;

        internal void Tick()
        {
            if (ZRoutedRpc.instance != null && !object.ReferenceEquals(registered, ZRoutedRpc.instance))
            {
                registered = ZRoutedRpc.instance;
                registered.Register<ZPackage>(RequestRpc, ReceiveRequest);
                registered.Register<ZPackage>(ReplyRpc, ReceiveReply);
                // Dropping the cache makes LoadServer read the file again, and clearing pending
                // lets a new request start at once.
                shared = null;
                pending = 0;
            }
            // Unscaled time keeps the 15-second timeout independent of time scale.
            if (pending != 0 && Time.unscaledTime > deadline)
            {
                pending = 0;
                Notice("Sdílení cest: server neodpověděl. Ověř, že má stejnou verzi Simple Road Map 0.5.x.");
            }
        }

        /// <summary>
        /// A host uses its own UID; a client uses the server peer's UID, and 0 (no server peer) is
        /// treated by Use as not ready.
        /// </summary>
        private static long ServerId()
        {
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            ZNetPeer p = ZNet.instance.GetServerPeer();
            return p == null ? 0L : p.m_uid;
        }

        internal void Use(MapTable table, bool write)
        {
            try
            {
                if (ZNet.instance == null || Player.m_localPlayer == null || table == null) return;
                // Requires access under any private area covering the table's position.
                if (!PrivateArea.CheckAccess(table.transform.position, 0f, false, false)) return;
                ZNetView nv = table.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                // Runs Tick first so handlers are registered before a request goes out.
                Tick();
                if (registered == null || ServerId() == 0L) { Notice("Sdílení cest: spojení se serverem není připravené."); return; }
                if (pending != 0) { Notice("Sdílení cest: počkej na dokončení předchozího přenosu."); return; }
                long world = ZNet.instance.GetWorldUID();
                // A read still sends an empty array so the package keeps one layout; the server
                // reads the array only for writes.
                byte[] bytes = new byte[0];
                if (write)
                {
                    RoadData local = Plugin.Instance.RoadsForSharing(world);
                    if (local == null) { Notice("Cesty nelze sdílet: místní data nejsou připravená."); return; }
                    bytes = TableWire.Encode(local);
                }
                // Serial may overflow and wrap; if it lands on 0, the "none pending" value, it is
                // bumped again, e.g. serial -1 becomes 0 and then 1.
                pending = ++serial;
                if (pending == 0) pending = ++serial;
                pendingWorld = world;
                deadline = Time.unscaledTime + 15f;
                // Field order here must match the reads in ReceiveRequest: protocol 3, request,
                // world, table ZDOID, write flag, bytes.
                ZPackage package = new ZPackage();
                package.Write(3); package.Write(pending); package.Write(world);
                package.Write(nv.GetZDO().m_uid); package.Write(write); package.Write(bytes);
                registered.InvokeRoutedRPC(ServerId(), RequestRpc, new object[] { package });
            }
            catch (Exception e) { pending = 0; Debug.LogError("Simple Road Map table request: " + e); Notice("Sdílení cest se nepodařilo spustit. Podrobnosti jsou v logu."); }
        }

        /// <summary>
        /// Returns early when the cache already holds this world, so the file is read once per
        /// world and cache reset.
        /// </summary>
        private void LoadServer(long world)
        {
            if (shared != null && shared.world == world) return;
            // Path is the BepInEx config folder, then SimpleRoadMap/server/<world>.tables.json.
            sharedFile = Path.Combine(Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "SimpleRoadMap"), "server"), world.ToString(CultureInfo.InvariantCulture) + ".tables.json");
            // Starting empty and writable makes a missing file act as a fresh store.
            shared = new TableData { world = world }; sharedWritable = true;
            try
            {
                if (File.Exists(sharedFile))
                {
                    // If the main file fails to parse or validate, the .bak copy is read, the bad
                    // file is kept under a tick-stamped name, and the backup's contents are saved
                    // over it; if the backup also fails, the outer catch marks storage unwritable
                    // while shared stays the empty set for this world, so later calls return
                    // early.
                    try { shared = TableStore.Read(sharedFile, world); }
                    catch
                    {
                        shared = TableStore.Read(sharedFile + ".bak", world);
                        File.Copy(sharedFile, sharedFile + ".corrupt-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
                        TableStore.Save(sharedFile, shared);
                    }
                }
                else if (File.Exists(sharedFile + ".bak")) shared = TableStore.Read(sharedFile + ".bak", world);
            }
            catch (Exception e) { sharedWritable = false; Debug.LogError("Simple Road Map server table storage: " + e); }
        }

        private static bool CanUse(long sender, ZDOID tableId)
        {
            ZDO table = ZDOMan.instance.GetZDO(tableId);
            // The table must exist and have the cartography table prefab hash.
            if (table == null || table.GetPrefab() != StableHash("piece_cartographytable")) return false;
            Vector3 p;
            // A host acting as its own sender uses its player's position; other senders need a
            // ready peer whose character ZDO exists.
            if (sender == ZNet.GetUID() && Player.m_localPlayer != null) p = Player.m_localPlayer.transform.position;
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || !peer.IsReady()) return false;
                ZDO player = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (player == null) return false;
                p = player.GetPosition();
            }
            return Vector3.Distance(p, table.GetPosition()) <= 15f;
        }

        /// <summary>
        /// Reproduces a prefab name hash so it can be compared with the ZDO's prefab: characters at
        /// even and odd indexes feed two accumulators, stopping at the end or a NUL character.
        /// </summary>
        private static int StableHash(string text)
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i == text.Length - 1 || text[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }
            return hash1 + (hash2 * 1566083941);
        }

        private void ReceiveRequest(long sender, ZPackage packet)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Declared outside the try so the catch can answer; req stays 0 until the header is
            // read, and then no reply is sent.
            int req = 0; long world = 0L;
            try
            {
                // Room for the largest payload plus 4096 bytes for the header fields.
                if (packet.GetArray().Length > TableWire.MaxCompressed + 4096) throw new InvalidDataException("Packet too large.");
                if (packet.ReadInt() != 3) throw new InvalidDataException("Protocol mismatch.");
                req = packet.ReadInt(); world = packet.ReadLong(); ZDOID table = packet.ReadZDOID(); bool write = packet.ReadBool();
                if (world != ZNet.instance.GetWorldUID() || !CanUse(sender, table)) throw new InvalidDataException("Wrong world, invalid table or player too far away.");
                LoadServer(world); if (!sharedWritable) throw new IOException("Server road storage is unavailable.");
                // Tables are keyed by the ZDOID's string form; an unknown table starts with an
                // empty set.
                string key = table.ToString(); RoadData mine;
                if (!shared.tables.TryGetValue(key, out mine)) mine = new RoadData { world = world };
                if (write)
                {
                    RoadData incoming = TableWire.Decode(packet.ReadByteArray(), world);
                    // Encoding the merged set runs validation and the size limits, so an oversized
                    // merge throws before anything is saved.
                    int added; RoadData merged = RoadMerge.Merge(mine, incoming, out added); TableWire.Encode(merged);
                    // A copied dictionary is saved first and only then swapped into the cache, so
                    // a failed save leaves the cache unchanged.
                    TableData next = new TableData { world = world, tables = new Dictionary<string, RoadData>(shared.tables) };
                    next.tables[key] = merged; TableStore.Save(sharedFile, next); shared = next;
                    Reply(sender, req, world, true, "Změny cest včetně mazání zapsány do stolu: " + added + " nových bodů.", null);
                }
                else Reply(sender, req, world, true, "", TableWire.Encode(mine));
            }
            catch (Exception e) { Debug.LogError("Simple Road Map server request: " + e); if (req != 0) Reply(sender, req, world, false, "Sdílení cest selhalo. Ověř přístup ke stolu a serverový log.", null); }
        }

        private void Reply(long peer, int request, long world, bool ok, string text, byte[] roads)
        {
            ZPackage reply = new ZPackage();
            // Layout: protocol 3, request, world, ok, text, a flag for roads, then the road bytes
            // only when present.
            reply.Write(3); reply.Write(request); reply.Write(world); reply.Write(ok); reply.Write(text); reply.Write(roads != null); if (roads != null) reply.Write(roads);
            registered.InvokeRoutedRPC(peer, ReplyRpc, new object[] { reply });
        }

        private void ReceiveReply(long sender, ZPackage packet)
        {
            // Ignores replies from anyone but the server and any reply when nothing is pending.
            if (ZNet.instance == null || sender != ServerId() || pending == 0) return;
            try
            {
                if (packet.GetArray().Length > TableWire.MaxCompressed + 4096) return;
                if (packet.ReadInt() != 3) return;
                int req = packet.ReadInt(); long world = packet.ReadLong();
                // Stale or mismatched replies are dropped silently; pending stays set until they
                // match or the deadline passes.
                if (req != pending || world != pendingWorld || world != ZNet.instance.GetWorldUID()) return;
                bool ok = packet.ReadBool(); string text = packet.ReadString(); bool roads = packet.ReadBool();
                // Cleared once the header matches, so a failure while decoding still frees the
                // slot.
                pending = 0;
                if (!ok) { Notice(text); return; }
                // Only read replies carry roads; write replies show the server's text.
                if (roads)
                {
                    RoadData incoming = TableWire.Decode(packet.ReadByteArray(), world);
                    int added = Plugin.Instance.AcceptSharedRoads(incoming);
                    Notice("Změny cest včetně mazání načteny ze stolu: " + added + " nových bodů.");
                }
                else Notice(text);
            }
            catch (Exception e) { pending = 0; Debug.LogError("Simple Road Map table reply: " + e); Notice("Načtení cest selhalo. Podrobnosti jsou v logu."); }
        }

        private static void Notice(string text)
        {
            // Shows the message top-left, and only when a local player exists.
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text, 0, null);
        }
    }

    /// <summary>
    /// Serialized shape of the server file; tables maps each table's ZDOID string to its road set.
    /// </summary>
    public class TableData
    {
        public long world;
        public int version = 3;
        public Dictionary<string, RoadData> tables = new Dictionary<string, RoadData>();
    }

    public static class TableStore
    {
        public static TableData Read(string path, long world)
        {
            JObject obj = JObject.Parse(File.ReadAllText(path));
            // All three fields must be present so that a truncated or partial file throws and
            // triggers the backup path in LoadServer.
            if (obj["tables"] == null || obj["world"] == null || obj["version"] == null) throw new InvalidDataException("Incomplete table file.");
            TableData data = obj.ToObject<TableData>();
            // Versions 1 to 3 are accepted, every road set is validated against the world, and the
            // version is then normalized to 3.
            if (data.world != world || data.version < 1 || data.version > 3 || data.tables == null) throw new InvalidDataException("Invalid table file or wrong world.");
            foreach (RoadData roads in data.tables.Values) RoadMerge.Validate(roads, world);
            data.version = 3; return data;
        }
        public static void Save(string path, TableData data) { RoadStore.WriteJson(path, JsonConvert.SerializeObject(data, Formatting.Indented)); }
    }
}
