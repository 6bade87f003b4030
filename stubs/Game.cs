// Stand-in for the game that loads the plug-in (global namespace): network and routed calls, the
// networked objects, the player and placing, the cartography table and the map with its fog of
// war and click handling. It is not the game: it does only what src/ and example/ call. Methods
// that src/ patches with Harmony are kept out of inlining.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;
    /// <summary>This session's own uid; a hosting game is the server.</summary>
    public long m_uid;
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>Calls routed during the last frame arrive now, as if they had crossed the network.</summary>
    private void Update() { if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Deliver(); }

    public long GetWorldUID() { return m_worldUID; }
    public bool IsServer() { return m_isServer; }
    public static long GetUID() { return instance == null ? 0L : instance.m_uid; }
    public ZNetPeer GetServerPeer() { return m_isServer || m_peers.Count == 0 ? null : m_peers[0]; }
    public ZNetPeer GetPeer(long uid) { return m_peers.Find(p => p.m_uid == uid); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        instance = null;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public bool m_ready;
    public bool IsReady() { return m_ready; }
}

/// <summary>Routed calls: a call to this session's own uid runs the handler registered under its name on the next frame.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> handlers = new Dictionary<string, Action<long, ZPackage>>();
    private readonly Queue<(long target, long sender, string name, byte[] data)> queue = new Queue<(long, long, string, byte[])>();

    public void Register<T>(string name, Action<long, T> handler) where T : ZPackage { handlers[name] = (sender, package) => handler(sender, (T)package); }

    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        queue.Enqueue((target, ZNet.GetUID(), name, ((ZPackage)args[0]).GetArray()));
    }

    internal void Deliver()
    {
        for (int n = queue.Count; n > 0; n--)
        {
            var call = queue.Dequeue();
            Action<long, ZPackage> handler;
            // No peers are connected here, so a call to any other uid is lost.
            if (call.target == ZNet.GetUID() && handlers.TryGetValue(call.name, out handler)) handler(call.sender, new ZPackage(call.data));
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data, 0, data.Length); stream.Position = 0; }

    public void Write(int value) { writer.Write(value); }
    public void Write(long value) { writer.Write(value); }
    public void Write(bool value) { writer.Write(value); }
    public void Write(string value) { writer.Write(value); }
    public void Write(byte[] value) { writer.Write(value.Length); writer.Write(value); }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public int ReadInt() { return reader.ReadInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public string ReadString() { return reader.ReadString(); }
    public byte[] ReadByteArray() { return reader.ReadBytes(ReadInt()); }
    public ZDOID ReadZDOID() { return new ZDOID(reader.ReadInt64(), reader.ReadUInt32()); }
    public byte[] GetArray() { return stream.ToArray(); }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public int GetPrefab() { return m_prefab; }
    public Vector3 GetPosition() { return m_position; }

    /// <summary>The game's stable string hash, which names a networked object's prefab.</summary>
    public static int StableHash(string text)
    {
        int hash1 = 5381, hash2 = hash1;
        for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
        {
            hash1 = ((hash1 << 5) + hash1) ^ text[i];
            if (i == text.Length - 1 || text[i + 1] == '\0') break;
            hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
        }
        return hash1 + hash2 * 1566083941;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint next;

    /// <summary>Ids count up from 1 in each session, so the same world built the same way has the same ids.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++next), m_prefab = prefab, m_position = position };
        objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { ZDO zdo; return objects.TryGetValue(id, out zdo) ? zdo : null; }
}

/// <summary>The network object of a piece: its ZDO is made for its prefab name and position when it wakes.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() { if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZDO.StableHash(gameObject.name.Replace("(Clone)", ""))); }
    public bool IsValid() { return m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo; }
    public ZDO GetZDO() { return m_zdo; }
}

public class Character : MonoBehaviour { }
public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>The game's placing: a copy of the piece's prefab is made at the position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 position, Quaternion rotation, bool consumeResources, bool showEffects)
    {
        GameObject placed = new GameObject(piece.gameObject.name + "(Clone)", typeof(Piece));
        placed.transform.position = position;
    }

    public void Message(MessageHud.MessageType type, string text, int amount = 0, Sprite icon = null) { Console.WriteLine("message: " + text); }
}

public class MessageHud : MonoBehaviour { public enum MessageType { TopLeft } }
public class Piece : MonoBehaviour { }
public class Switch : MonoBehaviour { }
public class ItemDrop : MonoBehaviour { public class ItemData { } }

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    private void Awake() { m_allAreas.Add(this); }
    private void OnDestroy() { m_allAreas.Remove(this); }

    /// <summary>Building and using things is allowed anywhere no ward covers.</summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        return !m_allAreas.Exists(a => Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
    }
}

/// <summary>A cartography table: writing and reading go through only with empty hands.</summary>
public class MapTable : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item) { return item == null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item, bool confirmed) { return item == null && confirmed; }
}

public static class ZInput
{
    public static Vector2 pointerPosition;
}

/// <summary>
/// The game's map: the large map (open while m_largeRoot is active) and the minimap, both centred
/// on the player; world points map to 0..1 over the whole world; the fog of war clears within
/// m_exploreRadius of where the player has been; a short left click on the large map adds a pin.
/// </summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public GameObject m_largeRoot, m_smallRoot;
    public RawImage m_mapImageLarge, m_mapImageSmall;
    public float m_worldSize = 20000f;
    /// <summary>Share of the world that each map shows across its width.</summary>
    public float m_largeZoom = 0.02f, m_smallZoom = 0.005f;
    public float m_exploreRadius = 40f, m_fogCell = 4f;
    public readonly List<Vector3> m_pins = new List<Vector3>();
    private readonly HashSet<(int, int)> m_explored = new HashSet<(int, int)>();
    private float m_leftDownTime;
    private bool m_dragView;
    private Vector2 m_leftDownPosition;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        Explore(Player.m_localPlayer.transform.position);
        UpdateMap();
    }

    private (int, int) Cell(Vector3 p) { return ((int)Math.Floor(p.x / m_fogCell), (int)Math.Floor(p.z / m_fogCell)); }

    private void Explore(Vector3 p)
    {
        int cells = (int)Math.Ceiling(m_exploreRadius / m_fogCell);
        var (cx, cz) = Cell(p);
        for (int x = cx - cells; x <= cx + cells; x++)
            for (int z = cz - cells; z <= cz + cells; z++)
                if (Vector3.Distance(new Vector3((x + .5f) * m_fogCell, 0f, (z + .5f) * m_fogCell), new Vector3(p.x, 0f, p.z)) <= m_exploreRadius)
                    m_explored.Add((x, z));
    }

    /// <summary>Centres both maps on the player and tells a press that moved from a click.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMap()
    {
        float mx, my;
        WorldToMapPoint(Player.m_localPlayer.transform.position, out mx, out my);
        Center(m_mapImageLarge, mx, my, m_largeZoom);
        Center(m_mapImageSmall, mx, my, m_smallZoom);
        if (m_leftDownTime != 0f && Vector2.Distance(ZInput.pointerPosition, m_leftDownPosition) > 5f) m_dragView = true;
    }

    private static void Center(RawImage image, float mx, float my, float zoom)
    {
        Rect rect = image.rectTransform.rect;
        float height = rect.width > 0f ? zoom * rect.height / rect.width : zoom;
        image.uvRect = new Rect(mx - zoom / 2f, my - height / 2f, zoom, height);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = p.x / m_worldSize + 0.5f;
        my = p.z / m_worldSize + 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsExplored(Vector3 p) { return m_explored.Contains(Cell(p)); }

    /// <summary>The world point under a screen point of the large map.</summary>
    public Vector3 ScreenToWorldPoint(Vector2 screen)
    {
        Vector2 local;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(m_mapImageLarge.rectTransform, screen, null, out local);
        Rect rect = m_mapImageLarge.rectTransform.rect, uv = m_mapImageLarge.uvRect;
        float mx = uv.x + (local.x - rect.xMin) / rect.width * uv.width, my = uv.y + (local.y - rect.yMin) / rect.height * uv.height;
        return new Vector3((mx - 0.5f) * m_worldSize, 0f, (my - 0.5f) * m_worldSize);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftDown() { m_leftDownTime = Time.unscaledTime; m_leftDownPosition = ZInput.pointerPosition; m_dragView = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftUp()
    {
        if (m_leftDownTime != 0f && !m_dragView) OnMapLeftClick();
        m_leftDownTime = 0f;
        m_dragView = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        Vector3 p = ScreenToWorldPoint(ZInput.pointerPosition);
        m_pins.Add(p);
        Debug.Log("map: pin added at " + Math.Round(p.x) + " " + Math.Round(p.z));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick() { OnMapLeftClick(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapMiddleClick() { RemovePinUnderPointer(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer()
    {
        Vector3 p = ScreenToWorldPoint(ZInput.pointerPosition);
        m_pins.RemoveAll(pin => Vector3.Distance(pin, p) < 2f);
    }
}
