// Stand-in for the game's own classes that the plugin names (global namespace), not the game: plain versions
// that do just enough for the plugin to run in the example's world.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IMonoUpdater { }

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public string m_playerName = "";
    public long m_playerID;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    internal ShipControlls m_doodadController;

    private void Awake() { s_players.Add(this); }
    private void OnDestroy() { s_players.Remove(this); }
    public static Player GetPlayer(long playerID) { return s_players.Find(p => p.m_playerID == playerID); }
    public string GetPlayerName() { return m_playerName; }
    public long GetPlayerID() { return m_playerID; }
    public Component GetDoodadController() { return m_doodadController; }
}

public class Ship : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    public ShipControlls m_shipControlls;
    public BoxCollider m_floatCollider;
    public bool m_hasSail = true;
    public float m_sailForceFactor = 0.05f;
    public float m_backwardForce = 0.5f;
    public float m_dampingForward = 0.05f;
    private List<Player> m_players = new List<Player>();

    private void Awake() { Instances.Add(this); }
    private void OnDestroy() { Instances.Remove(this); }

    // Stands in for the hull's trigger: the players within half the hull's length are aboard.
    private void FixedUpdate()
    {
        m_players.Clear();
        float half = m_floatCollider.size.z * m_floatCollider.transform.lossyScale.z / 2f;
        foreach (Player p in FindObjectsOfType<Player>())
            if (Vector3.Distance(p.transform.position, transform.position) <= half) m_players.Add(p);
    }

    public bool IsPlayerInBoat(Player player) { return m_players.Contains(player); }

    public static Ship GetLocalShip()
    {
        foreach (IMonoUpdater u in Instances)
            if (((Ship)u).IsPlayerInBoat(Player.m_localPlayer)) return (Ship)u;
        return null;
    }

    // The wind's push on the sail grows with the sail's size and the wind's strength.
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        return EnvMan.instance.GetWindDir() * (m_sailForceFactor * sailSize * EnvMan.instance.GetWindIntensity());
    }
}

public class ShipControlls : MonoBehaviour
{
    public Ship m_ship;
    private long m_user;

    // Use takes the free helm, or lets it go when the character holds it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Player p = character as Player;
        if (hold || p == null) return false;
        if (m_user == p.GetPlayerID())
        {
            m_user = 0L;
            p.m_doodadController = null;
            return true;
        }
        if (HaveValidUser()) return false;
        m_user = p.GetPlayerID();
        p.m_doodadController = this;
        return true;
    }

    public long GetUser() { return m_user; }

    public bool HaveValidUser()
    {
        Player p = Player.GetPlayer(m_user);
        return p != null && m_ship.IsPlayerInBoat(p);
    }

    public string GetHoverText() { return Localization.instance.Localize("Rudder\n[<color=yellow><b>$KEY_Use</b></color>] Steer"); }
}

public struct ZDOID
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; private set; }
    public uint ID { get; private set; }
}

public class ZDO
{
    public static long s_sessionID = 1L;
    private static uint s_lastID;
    public readonly ZDOID m_uid;
    public readonly string m_prefab;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner;

    public ZDO(string prefab) { m_uid = new ZDOID(s_sessionID, ++s_lastID); m_prefab = prefab; }
    public void Set(string name, object value) { m_values[name] = value; }
    public string GetString(string name, string defaultValue = "") { return Get(name, defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name, defaultValue); }
    public void SetOwner(long uid) { m_owner = uid; }

    private T Get<T>(string name, T defaultValue)
    {
        object v;
        return m_values.TryGetValue(name, out v) ? (T)v : defaultValue;
    }
}

public class ZNetView : MonoBehaviour
{
    // The saved ZDO that the object being loaded wakes with; a new object makes its own.
    internal static ZDO s_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = s_initZDO ?? new ZDO(Utils.GetPrefabName(gameObject));
        s_initZDO = null;
    }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public void ClaimOwnership() { m_zdo.SetOwner(ZDO.s_sessionID); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }
    public GameObject GetPrefab(string name) { return m_prefabs.Find(p => p.name == name); }

    // Loads a saved object: its prefab wakes with the saved ZDO.
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.s_initZDO = zdo;
        return Instantiate(GetPrefab(zdo.m_prefab));
    }
}

public class Piece : MonoBehaviour
{
    public void SetCreator(long uid) { GetComponent<ZNetView>().GetZDO().Set("creator", uid); }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    // The game sends the hit to the object's owner; here it is handled at once.
    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    private void RPC_Damage(long sender, HitData hit)
    {
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        if (health <= 0f) Destroy(gameObject);
    }

    // The current health is kept in the ZDO; until the first hit it is the full m_health.
    private float GetHealth() { return m_nview.GetZDO().GetFloat("health", m_health); }
    public float GetHealthPercentage() { return Mathf.Clamp01(GetHealth() / m_health); }

    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set("health", m_health);
        return true;
    }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, Impact, Boat }

    public struct DamageTypes
    {
        public float m_blunt, m_chop, m_pickaxe;
    }

    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    private Character m_attacker;

    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() { return m_attacker; }
    public float GetTotalDamage() { return m_damage.m_blunt + m_damage.m_chop + m_damage.m_pickaxe; }
}

// Items are counted by their shared name ("$item_wood").
public class Inventory
{
    private readonly Dictionary<string, int> m_items = new Dictionary<string, int>();
    public void AddItem(string name, int stack) { m_items[name] = CountItems(name) + stack; }
    public int CountItems(string name) { int n; return m_items.TryGetValue(name, out n) ? n : 0; }
    public void RemoveItem(string name, int amount) { m_items[name] = Math.Max(0, CountItems(name) - amount); }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.Find(p => p.name == name); }
}

public class EnvSetup
{
    public string m_name;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };
    public float m_windIntensity = 0.5f;
    public Vector3 m_windDir = Vector3.forward;

    private void Awake() { instance = this; }
    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
    public float GetWindIntensity() { return m_windIntensity; }
    public Vector3 GetWindDir() { return m_windDir; }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance;
    public float m_exploreRadius = 100f;
    public List<PinData> m_pins = new List<PinData>();
    private readonly List<KeyValuePair<Vector3, float>> m_explored = new List<KeyValuePair<Vector3, float>>();

    private void Awake() { instance = this; }

    // The game's own reveal, every frame, around the local player.
    private void Update()
    {
        if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius);
    }

    private void Explore(Vector3 p, float radius) { m_explored.Add(new KeyValuePair<Vector3, float>(p, radius)); }

    public bool IsExplored(Vector3 worldPos)
    {
        foreach (KeyValuePair<Vector3, float> circle in m_explored)
            if (Vector3.Distance(circle.Key, worldPos) <= circle.Value) return true;
        return false;
    }

    /// <summary>
    /// The save and isChecked arguments are ignored here, unlike the game, where save decides
    /// whether the pin is stored with the map.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }
}

// The text prompt: the player types, and Enter hands the text (cut to the prompt's limit) to who asked.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic;
    public int m_charLimit;

    private void Awake() { instance = this; }

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_topic = topic;
        m_charLimit = charLimit;
    }

    public void OnEnter(string text)
    {
        TextReceiver sender = m_queuedSign;
        m_queuedSign = null;
        if (sender != null) sender.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    // The bound keys, by action name.
    public Dictionary<string, string> m_keys = new Dictionary<string, string> { { "Use", "E" } };

    /// <summary>
    /// Only key placeholders such as $KEY_Use are replaced here, while the game's Localization also
    /// translates other $ tokens such as item names, which this stub leaves as written.
    /// </summary>
    public string Localize(string text)
    {
        foreach (KeyValuePair<string, string> key in m_keys) text = text.Replace("$KEY_" + key.Key, key.Value);
        return text;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        int i = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? go.name.Substring(0, i) : go.name;
    }
}
