// Stand-in for the game's own classes (global namespace, as in the game): only the members that the plug-in, the
// host and the tests call. This process hosts the world and is its only peer. World at the end is the host's
// side: the one world start and the player's actions that the example and the tests share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer; readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data, 0, data.Length); stream.Position = 0; }
    public byte[] GetArray() => stream.ToArray();
    public void Write(int value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(ZDOID value) { writer.Write(value.UserID); writer.Write(value.ID); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion q) { writer.Write(q.x); writer.Write(q.y); writer.Write(q.z); writer.Write(q.w); }
    public int ReadInt() => reader.ReadInt32();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
public struct ZDOID
{
    public long UserID; public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}
public static class ZDOVars { public const string s_dead = "dead", s_playerID = "playerID", s_support = "support"; }
public class ZDO
{
    public ZDOID m_uid; public string m_prefab;
    Vector3 position; Quaternion rotation = Quaternion.identity; long owner;
    readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public void Set(string name, object value) => values[name] = value;
    T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out object value) && value is T typed ? typed : defaultValue;
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name, default(ZDOID));
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) => rotation = rot;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
}
public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    uint next;
    public ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++next), m_prefab = prefab };
        // Every ZDO is owned by the fixed UID 1, whereas in the game a new ZDO's owner is the
        // creating peer's session ID.
        zdo.SetPosition(position); zdo.SetOwner(ZNet.GetUID()); return objects[zdo.m_uid] = zdo;
    }
    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    // Every zone counts as loaded, so one pass finds them all.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        zdos.AddRange(objects.Values.Where(z => z.m_prefab == prefab)); return true;
    }
    // As ZNetScene does, the object of a destroyed ZDO goes with it.
    public void DestroyZDO(ZDO zdo)
    {
        objects.Remove(zdo.m_uid);
        foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) if (view.GetZDO() == zdo) Object.Destroy(view.gameObject);
    }
}
public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    ZDO m_zdo;
    private void Awake() { m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "")); m_zdo.SetRotation(transform.rotation); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public Vector3 m_referencePosition;
    /// <summary>
    /// This always returns true, unlike the game, where only the server instance answers true.
    /// </summary>
    public bool IsServer() => true;
    /// <summary>
    /// This is fixed at 1, unlike the game, where it is the session's own unique ID.
    /// </summary>
    public static long GetUID() => 1;
    public List<ZDO> GetAllCharacterZDOS() { var list = new List<ZDO>(); int index = 0; ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player", list, ref index); return list; }
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
}
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    readonly Dictionary<string, Action<long, ZPackage>> handlers = new Dictionary<string, Action<long, ZPackage>>();
    public void Register<T>(string name, Action<long, T> f) where T : ZPackage => handlers[name] = (sender, package) => f(sender, (T)package);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        HandleRoutedRPC(ZNet.GetUID(), targetPeerID, methodName, (ZPackage)parameters[0]);
    // Each delivery gets a fresh copy of the package; calls for other peers go nowhere, as none is connected.
    public void HandleRoutedRPC(long senderPeerID, long targetPeerID, string methodName, ZPackage parameters)
    {
        if ((targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) && handlers.TryGetValue(methodName, out var handler))
            handler(senderPeerID, new ZPackage(parameters.GetArray()));
    }
    private long GetServerPeerID() => ZNet.GetUID();
}
public class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO()); else Object.Destroy(go);
    }
}
public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<Recipe> m_recipes = new List<Recipe>();
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(r => r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}
public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }
public class ZoneSystem
{
    public static ZoneSystem instance;
    public const float BaseHeight = 32;
    readonly List<(Vector3 at, float radius, bool square)> levelled = new List<(Vector3, float, bool)>();
    // The base height, or the height of the last levelling that covers the point.
    public float GetGroundHeight(Vector3 p)
    {
        for (int i = levelled.Count - 1; i >= 0; i--)
        {
            var (at, r, square) = levelled[i]; float dx = Math.Abs(p.x - at.x), dz = Math.Abs(p.z - at.z);
            if (square ? dx <= r && dz <= r : dx * dx + dz * dz <= r * r) return at.y;
        }
        return BaseHeight;
    }
    internal void Level(Vector3 at, float radius, bool square) => levelled.Add((at, radius, square));
    /// <summary>
    /// Every zone counts as loaded here, whereas the game answers true only for zones currently
    /// loaded around a peer.
    /// </summary>
    public bool IsZoneLoaded(Vector2i zone) => true;
    public static Vector2i GetZone(Vector3 p) => new Vector2i((int)Math.Floor(p.x / 64), (int)Math.Floor(p.z / 64));
}
public class TerrainOp : MonoBehaviour
{
    public class Settings { public bool m_level, m_square; public float m_levelRadius; }
    public Settings m_settings = new Settings();
    private void Awake()
    {
        if (m_settings.m_level) ZoneSystem.instance.Level(transform.position, m_settings.m_levelRadius, m_settings.m_square);
        Object.Destroy(gameObject);
    }
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
public class MessageHud { public enum MessageType { Center } }
/// <summary>
/// Access is always granted, unlike the game, which refuses points inside a ward the player is not
/// permitted on.
/// </summary>
public static class PrivateArea { public static bool CheckAccess(Vector3 point, float radius = 0, bool flash = true, bool wardCheck = false) => true; }
public class EffectList
{
    public string m_name = "";
    /// <summary>
    /// This only prints the effect's name and returns an empty array, whereas the game instantiates
    /// each effect prefab in the list.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1, int variant = -1)
    {
        if (m_name.Length > 0) Console.WriteLine("[effect " + m_name + " at " + basePos + "]");
        return new GameObject[0];
    }
}
public class CraftingStation : MonoBehaviour { public string m_name; }
public class Recipe { public ItemDrop m_item; public int m_amount = 1, m_minStationLevel; public CraftingStation m_craftingStation; public Piece.Requirement[] m_resources; }
public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); }
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel; public bool m_recover; }
    public string m_name, m_description; public PieceCategory m_category; public Sprite m_icon;
    public bool m_groundOnly, m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
}
public class WearNTear : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
    float m_support = 100;
    float GetMaxSupport() => 100;
    // Only a piece that stands on the ground is supported here.
    void UpdateSupport() => m_support = Math.Abs(transform.position.y - ZoneSystem.instance.GetGroundHeight(transform.position)) < .5f ? GetMaxSupport() : 0;
    private void Update()
    {
        UpdateSupport(); if (m_support > 0) return;
        m_destroyedEffect.Create(transform.position, transform.rotation); ZNetScene.instance.Destroy(gameObject);
    }
}
public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name, m_description; public int m_maxStackSize = 1; public float m_weight = 1;
        public Sprite[] m_icons = new Sprite[0]; public PieceTable m_buildPieces;
        public SharedData Clone() => (SharedData)MemberwiseClone();
    }
    public class ItemData
    {
        public SharedData m_shared = new SharedData(); public int m_stack = 1; public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public ItemData Clone() { var copy = (ItemData)MemberwiseClone(); copy.m_customData = new Dictionary<string, string>(m_customData); return copy; }
    }
    public ItemData m_itemData = new ItemData();
    // The engine copies the item data of a copied item, shared data included.
    internal override void Cloned() { m_itemData = m_itemData.Clone(); m_itemData.m_shared = m_itemData.m_shared.Clone(); }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item; item.m_stack = amount; return drop;
    }
}
public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    /// <summary>
    /// There is no grid or size limit, and a whole incoming stack joins the first stack of the same
    /// name even past its maximum size. The game's inventory has a fixed grid and splits stacks at
    /// the maximum.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.Find(i => i.m_shared.m_maxStackSize > 1 && i.m_shared.m_name == item.m_shared.m_name);
        if (stack != null) stack.m_stack += item.m_stack; else m_inventory.Add(item);
    }
    public void AddItem(GameObject prefab, int amount) { ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_stack = amount; AddItem(item); }
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int take = Math.Min(amount, item.m_stack); item.m_stack -= take; amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    float m_maxAirAltitude;
    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}
public class Humanoid : Character
{
    protected internal Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// This only shows a message, unlike the game, which acts on the item, for example by equipping
    /// it.
    /// </summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) => Message(MessageHud.MessageType.Center, "Nothing happens.");
    public bool Pickup(GameObject go)
    {
        // Any item is taken, with no check for inventory space, unlike the game.
        m_inventory.AddItem(go.GetComponent<ItemDrop>().m_itemData); ZNetScene.instance.Destroy(go); return true;
    }
}
public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public ParticleSystem m_breathParticles;
    public Vector3 m_placementPosition; public Quaternion m_placementRotation = Quaternion.identity;
    int m_removeRayMask = ~0;
    bool m_teleporting;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Console.WriteLine("[message] " + msg);
    public bool IsTeleporting() => m_teleporting;
    // The transform goes to the player's ZDO each frame, as the game's transform sync does.
    private void Update()
    {
        m_nview.GetZDO().SetPosition(transform.position); m_nview.GetZDO().SetRotation(transform.rotation);
        UpdateBreathParticles(Time.deltaTime);
    }
    void UpdateBreathParticles(float dt)
    {
        if (EnvMan.instance.GetCurrentEnvironment().m_isCold) m_breathParticles.Play(); else m_breathParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
    public bool HaveRequirements(Piece.Requirement[] resources) => resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    /// <summary>
    /// The quality level is ignored and the flat amount is always removed. The game scales the
    /// amount by quality level.
    /// </summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement r in requirements) if (r.m_resItem) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }
    // Crafting as the game's crafting panel does it; stations are not modelled.
    public bool Craft(Recipe recipe)
    {
        if (!HaveRequirements(recipe.m_resources)) { Message(MessageHud.MessageType.Center, "Missing requirements."); return false; }
        ConsumeResources(recipe.m_resources, 0);
        ItemDrop.ItemData item = recipe.m_item.m_itemData.Clone(); item.m_stack = recipe.m_amount; m_inventory.AddItem(item);
        Message(MessageHud.MessageType.Center, "Crafted " + item.m_shared.m_name + "."); return true;
    }
    // Places at the placement ghost's pose; no building in interiors (high above the world) unless overridden.
    public bool TryPlacePiece(Piece piece)
    {
        if (transform.position.y > 3000 && !EnvMan.CheckInteriorBuildingOverride()) { Message(MessageHud.MessageType.Center, "Can't build here."); return false; }
        // This stub places the piece and consumes resources without checking whether the player
        // has them, unlike the game, which refuses when requirements are missing.
        PlacePiece(piece, m_placementPosition, m_placementRotation, true); ConsumeResources(piece.m_resources, 0); return true;
    }
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        Object.Instantiate(piece.gameObject, pos, rot); piece.m_placeEffect.Create(pos, rot);
    }
    public bool RemovePiece()
    {
        Transform eye = GameCamera.instance.transform;
        if (!Physics.Raycast(new Ray(eye.position, eye.forward), out RaycastHit hit, 50f, m_removeRayMask)) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (!piece || !piece.m_canBeRemoved) return false;
        ZNetScene.instance.Destroy(piece.gameObject); return true;
    }
    public GameObject GetHoverObject()
    {
        Transform eye = GameCamera.instance.transform;
        return Physics.Raycast(new Ray(eye.position, eye.forward), out RaycastHit hit, 5f) ? hit.collider.gameObject : null;
    }
    public bool Interact(GameObject go, bool hold, bool alt) => go != null && go.GetComponentInParent<Interactable>() is Interactable target && target.Interact(this, hold, alt);
    public void OnSpawned(bool spawnValkyrie) => m_teleporting = false;
}
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    // Follows the local player's eye and heading.
    private void Update()
    {
        Player p = Player.m_localPlayer; if (!p) return;
        transform.position = p.GetEyePoint(); transform.rotation = p.transform.rotation;
    }
}
public class EnvSetup
{
    public string m_name;
    public bool m_isCold, m_isColdAtNight, m_isFreezing, m_isFreezingAtNight, m_isWet;
    public float m_windMin, m_windMax, m_snowBuildup, m_ambientVol;
    public GameObject m_envObject; public GameObject[] m_psystems = new GameObject[0];
    public AudioClip m_ambientLoop; public string m_ambientList = "";
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    string m_forceEnv = "";
    public void SetForceEnvironment(string env) => m_forceEnv = env;
    /// <summary>
    /// Only the forced environment or the first one in the list is ever chosen, while the game
    /// picks by biome and weather.
    /// </summary>
    public EnvSetup GetCurrentEnvironment() => m_environments.Find(e => e.m_name == m_forceEnv) ?? m_environments[0];
    public static bool CheckInteriorBuildingOverride() => false;
}
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioSource m_windLoopSource, m_oceanAmbientSource;
    private void Awake() { m_windLoopSource = gameObject.AddComponent<AudioSource>(); m_oceanAmbientSource = gameObject.AddComponent<AudioSource>(); }
    private void Update() { UpdateWindAmbience(Time.deltaTime); UpdateOceanAmbiance(Time.deltaTime); }
    // Each frame the loops fade in towards full volume.
    void UpdateWindAmbience(float dt) => m_windLoopSource.volume = Math.Min(1, m_windLoopSource.volume + dt);
    void UpdateOceanAmbiance(float dt) => m_oceanAmbientSource.volume = Math.Min(1, m_oceanAmbientSource.volume + dt);
}
public class PlayerProfile
{
    public long m_playerID = 71;
    Vector3? m_logoutPoint, m_customSpawnPoint;
    Inventory m_inventory = new Inventory(); Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public void SaveLogoutPoint() { if (Player.m_localPlayer) SetLogoutPoint(Player.m_localPlayer.transform.position); }
    public void SetLogoutPoint(Vector3 point) => m_logoutPoint = point;
    public Vector3? GetLogoutPoint() => m_logoutPoint;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    /// <summary>
    /// The profile keeps the very Inventory and dictionary objects, so the next spawned player
    /// shares them. The game instead serialises player data into the profile.
    /// </summary>
    public void SavePlayerData(Player player) { m_inventory = player.m_inventory; m_customData = player.m_customData; }
    public void LoadPlayerData(Player player) { player.m_inventory = m_inventory; player.m_customData = m_customData; }
}
public class Game
{
    public static Game instance;
    readonly PlayerProfile m_playerProfile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = new GameObject("Player"); go.SetActive(false); go.transform.position = spawnPoint;
        go.AddComponent<Rigidbody>().position = spawnPoint; go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        player.m_breathParticles = new GameObject("Breath").AddComponent<ParticleSystem>(); player.m_breathParticles.transform.SetParent(go.transform, false);
        go.SetActive(true); go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, m_playerProfile.m_playerID);
        m_playerProfile.LoadPlayerData(player); Player.m_localPlayer = player; player.OnSpawned(false); return player;
    }
}

public static class World
{
    public static readonly Vector3 Home = new Vector3(0, ZoneSystem.BaseHeight, 0);
    // Ends all that a start made; tests start many worlds in one process.
    public static void Clear()
    {
        foreach (Transform root in Object.live.OfType<Transform>().Where(t => t.parent == null).ToArray()) Object.Destroy(root.gameObject);
    }
    // The hosted world: the game's content the plug-in looks up, Jotunn's signal, and the local player.
    public static void Start()
    {
        var main = new GameObject("_GameMain");
        ZNet.instance = main.AddComponent<ZNet>(); EnvMan.instance = main.AddComponent<EnvMan>(); AudioMan.instance = main.AddComponent<AudioMan>();
        GameCamera.instance = new GameObject("GameCamera").AddComponent<GameCamera>();
        ZDOMan.instance = new ZDOMan(); ZNetScene.instance = new ZNetScene(); ObjectDB.instance = new ObjectDB();
        ZoneSystem.instance = new ZoneSystem(); Game.instance = new Game(); ZRoutedRpc.instance = new ZRoutedRpc();
        EnvMan.instance.m_environments.Add(new EnvSetup { m_name = "Clear", m_isCold = true, m_isWet = true, m_windMin = .4f, m_windMax = 1, m_ambientVol = .5f });
        foreach (var (name, stack) in new[] { ("LeatherScraps", 50), ("SurtlingCore", 20), ("GreydwarfEye", 50), ("DeerHide", 50), ("Wood", 50), ("Hammer", 1) })
        {
            GameObject item = Prefab(name); item.AddComponent<BoxCollider>(); Model(item);
            item.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_dropPrefab = item, m_shared = new ItemDrop.SharedData { m_name = name, m_maxStackSize = stack } };
            ObjectDB.instance.m_items.Add(item);
        }
        PieceTable hammer = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer;
        GameObject floor = Prefab("wood_floor"); floor.AddComponent<ZNetView>(); Model(floor);
        floor.AddComponent<BoxCollider>().center = new Vector3(0, -.25f, 0); floor.GetComponent<BoxCollider>().size = new Vector3(2, .5f, 2);
        Piece piece = floor.AddComponent<Piece>(); piece.m_name = "Wood floor"; piece.m_placeEffect.m_name = "vfx_Place_wood_floor";
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2 } };
        floor.AddComponent<WearNTear>().m_destroyedEffect.m_name = "vfx_SawDust";
        hammer.m_pieces.Add(floor);
        Prefab("piece_workbench").AddComponent<CraftingStation>().m_name = "Workbench";
        PrefabManager.VanillaPrefabsAvailable();
        Game.instance.SpawnPlayer(Home); Time.Run(0);
    }
    static GameObject Prefab(string name) { var go = new GameObject(name); PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false)); return go; }
    static void Model(GameObject prefab)
    {
        var model = new GameObject("model"); model.transform.SetParent(prefab.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh(); model.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = prefab.name };
    }

    // What lies below a height at x, z: the top of a floor, or else the ground.
    public static float Below(float x, float y, float z) =>
        Physics.Raycast(new Ray(new Vector3(x, y + 1, z), Vector3.down), out RaycastHit hit, 10000) ? hit.point.y : ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z));
    public static void Go(float x, float z, float heading = 0)
    {
        Transform t = Player.m_localPlayer.transform;
        t.position = new Vector3(x, Below(x, t.position.y, z), z); t.rotation = Quaternion.Euler(0, heading, 0); Time.Run(0);
    }
    // Levels a circle as the hoe does.
    public static void Ground(float x, float z, float radius, float height)
    {
        var go = new GameObject("ground"); go.SetActive(false); go.transform.position = new Vector3(x, height, z);
        TerrainOp op = go.AddComponent<TerrainOp>(); op.m_settings.m_level = true; op.m_settings.m_levelRadius = radius; go.SetActive(true);
    }
    // The hammer: the named piece from its table, placed distance ahead of the player on what lies below.
    public static bool Build(string name, float distance = 4)
    {
        Player p = Player.m_localPlayer; Vector3 at = p.transform.position + p.transform.forward * distance;
        at.y = Below(at.x, p.transform.position.y, at.z); p.m_placementPosition = at; p.m_placementRotation = p.transform.rotation;
        PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        return p.TryPlacePiece(table.m_pieces.Find(g => g.name == name).GetComponent<Piece>());
    }
    public static void Pickup()
    {
        Player p = Player.m_localPlayer;
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (Vector3.Distance(drop.transform.position, p.transform.position) < 3) p.Pickup(drop.gameObject);
    }
    // Logging out saves the logout point; the new connection is seen for a frame before the player spawns there.
    public static void Relog()
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        profile.SaveLogoutPoint(); Leave(); ZRoutedRpc.instance = new ZRoutedRpc(); Time.Run(0);
        Game.instance.SpawnPlayer(profile.GetLogoutPoint() ?? Home); Time.Run(0);
    }
    public static void Die()
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        Leave(); Game.instance.SpawnPlayer(profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : Home); Time.Run(0);
    }
    public static void Leave() { Game.instance.GetPlayerProfile().SavePlayerData(Player.m_localPlayer); ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject); }
}
