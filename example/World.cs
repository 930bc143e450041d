// The host's part: the game's world, with Seasons and the plugin loaded the way the loader does. The start
// (Program.cs) and the tests run in it.
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Example
{
    public static class World
    {
        public const string Sailing = "Sailing";
        private static readonly List<GameObject> s_spawned = new List<GameObject>();

        public static void Start()
        {
            if (ZNetScene.instance != null) return;
            GameObject main = new GameObject("_GameMain");
            main.AddComponent<EnvMan>();
            main.AddComponent<Minimap>();
            main.AddComponent<TextInput>();
            ObjectDB db = main.AddComponent<ObjectDB>();
            db.m_items.Add(Item("Wood", "$item_wood"));
            db.m_items.Add(Item("Resin", "$item_resin"));

            // The scene's prefabs are in place before it wakes.
            GameObject net = new GameObject("_NetScene");
            net.SetActive(false);
            ZNetScene scene = net.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(db.m_items);
            scene.m_prefabs.Add(ShipPrefab("Raft", 4f, 0.03f, 0.4f, 1f, true));
            scene.m_prefabs.Add(ShipPrefab("Karve", 8f, 0.05f, 0.5f, 0.8f, true));
            scene.m_prefabs.Add(ShipPrefab("VikingShip", 20f, 0.05f, 0.5f, 0.6f, true));
            scene.m_prefabs.Add(ShipPrefab("VikingShip_Ashlands", 24f, 0.06f, 0.6f, 0.6f, true));
            scene.m_prefabs.Add(ShipPrefab("BBA_Knarr", 14f, 0.08f, 0.9f, 0.7f, true));
            scene.m_prefabs.Add(ShipPrefab("BBA_Canoe", 5f, 0f, 0.5f, 1f, false));
            scene.m_prefabs.Add(ShipPrefab("Trailership", 16f, 0.1f, 1f, 0.7f, true));

            // The loader: soft dependencies first, then each plugin class on the manager object.
            Assembly.Load("Seasons");
            GameObject manager = new GameObject("BepInEx_Manager");
            foreach (System.Type t in Assembly.Load("AltaRio").GetTypes())
                if (t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract) manager.AddComponent(t);

            net.SetActive(true);
            Reset();
        }

        // Clears what was built and spawned; a new local player stands far from everything, at level 0.
        public static void Reset()
        {
            foreach (GameObject go in s_spawned) Object.Destroy(go);
            s_spawned.Clear();
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "Clear" };
            EnvMan.instance.m_windIntensity = 0.5f;
            EnvMan.instance.m_windDir = Vector3.forward;
            Seasons.ZoneSystemVariantController.SetWaterFrozen(false);
            DraravoProfessions.Api.s_messages.Clear();
            Player.m_localPlayer = AddPlayer("Ragna", 1L, new Vector3(0f, 0f, -1000f));
        }

        public static Player AddPlayer(string name, long id, Vector3 position)
        {
            Player p = Spawn(new GameObject(name)).AddComponent<Player>();
            p.m_playerName = name;
            p.m_playerID = id;
            p.transform.position = position;
            return p;
        }

        // A ship prefab (inactive, as prefabs are): the hull's length is its float collider's z size.
        public static GameObject ShipPrefab(string name, float length, float sail, float paddle, float damping, bool hasSail)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>();
            BoxCollider hull = go.AddComponent<BoxCollider>();
            hull.size = new Vector3(length / 3f, 2f, length);
            go.AddComponent<WearNTear>().m_health = 1000f;
            go.AddComponent<Piece>();
            Ship ship = go.AddComponent<Ship>();
            ship.m_shipControlls = go.AddComponent<ShipControlls>();
            ship.m_shipControlls.m_ship = ship;
            ship.m_floatCollider = hull;
            ship.m_sailForceFactor = sail;
            ship.m_backwardForce = paddle;
            ship.m_dampingForward = damping;
            ship.m_hasSail = hasSail;
            return go;
        }

        // The local player builds a piece: it wakes, then its creator is set.
        public static Ship Build(string prefab, Vector3 position)
        {
            GameObject go = Spawn(Object.Instantiate(ZNetScene.instance.GetPrefab(prefab)));
            go.transform.position = position;
            go.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            return go.GetComponent<Ship>();
        }

        // The ship leaves the loaded area and comes back: a new instance wakes with its saved ZDO.
        public static Ship Reload(Ship ship)
        {
            Vector3 position = ship.transform.position;
            Object.Destroy(ship.gameObject);
            GameObject go = Spawn(ZNetScene.instance.CreateObject(ship.GetComponent<ZNetView>().GetZDO()));
            go.transform.position = position;
            return go.GetComponent<Ship>();
        }

        public static GameObject Floe(Vector3 position)
        {
            GameObject go = Spawn(new GameObject("IceFloe"));
            go.transform.position = position;
            go.AddComponent<BoxCollider>();
            go.AddComponent<Seasons.IceFloe>();
            return go;
        }

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.25f) PlayerLoop.Frame(0.25f);
        }

        private static GameObject Item(string name, string sharedName)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = sharedName;
            return go;
        }

        private static GameObject Spawn(GameObject go)
        {
            s_spawned.Add(go);
            return go;
        }
    }
}
