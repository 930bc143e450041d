/*
 * Adds a Sailing ladder to the DraravoProfessions framework and carries out its perks through
 * Harmony patches on the game's ship, damage and rudder code. Awake binds config, registers the
 * ladder and the hull-patch action, then applies the patches. Perks check either the steering
 * player's Sailing level (SteerLevel) or the local player's perks at build time. Per-ship state
 * lives in ZDO keys starting with "vp_" (builder, icebreaker, admiral, ship name), so it follows
 * the networked ship, while the local character's m_customData keeps named ships for map pins.
 * Seasons hooks are found by reflection and only change icebreaker ships.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// AltaRio: a Smoothbrain Sailing ladder, on its own card (DraravoProfessions.Api).
//   Perks: Crew bonus, Christening (name the ships you build), Hull patch, Storm rider,
//          Icebreaker (larger ships break Seasons ice), Sea chart (map reveal),
//          Admiral (your ships are built sturdier).
//   Ship speed per tier lives in ShipSpeed.cs. Icebreaker needs Seasons.
namespace AltaRio
{
    /// <summary>
    /// Seasons is a soft dependency, so the plugin still loads without it; Seasons.Patch then finds
    /// no types and every icebreaker path exits early.
    /// </summary>
    [BepInPlugin(Guid, "AltaRio", Version)]
    [BepInDependency("fentetor.draravo.professions", "0.4.0")]
    [BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "fentetor.draravo.sailing";
        public const string Version = "1.0.5";
        private const string Prof = "Sailing";

        /// <summary>
        /// Perk level thresholds, compared against the steerer's Sailing level or checked with
        /// HasPerk for the local player.
        /// </summary>
        internal static ConfigEntry<int> CrewLevel, NameLevel, PatchLevel, StormLevel, IceLevel, ChartLevel, AdmiralLevel;
        /// <summary>
        /// Fractions rather than percents: CrewPer 0.03 means +3% speed per extra player.
        /// </summary>
        internal static ConfigEntry<float> CrewPer, CrewMax, StormBonus, StormWind, IceSpeed, ChartMult, AdmiralHealth;
        /// <summary>
        /// Comma-separated lists; PatchCost holds "Item:count" pairs keyed by item prefab name.
        /// </summary>
        internal static ConfigEntry<string> PatchCost, LargeShips, Rowboats;
        internal static ConfigEntry<float> RowboatHalf, RowboatFull;
        /// <summary>
        /// Set first in Awake; Log and Seasons.Patch read it, so Seasons.Patch must run after this
        /// assignment.
        /// </summary>
        internal static Plugin Instance;
        internal static void Log(string msg) { if (Instance != null) Instance.Logger.LogInfo(msg); }

        /// <summary>
        /// _next limits Update's work to once a second; _nextPins limits pin refreshes to once
        /// every five seconds.
        /// </summary>
        private float _next, _nextPins;
        // Minimap.Explore isn't public; cached reflection method for the sea chart reveal.
        private static MethodInfo s_explore;

        private void Awake()
        {
            Instance = this;
            CrewLevel = Config.Bind("Perks", "CrewBonusLevel", 30, "Crew bonus level.");
            CrewPer = Config.Bind("Perks", "CrewBonusPerPlayer", 0.03f, "Crew bonus: extra sail speed per other player aboard while a sailor steers.");
            CrewMax = Config.Bind("Perks", "CrewBonusMax", 0.15f, "Crew bonus: most extra sail speed.");
            NameLevel = Config.Bind("Perks", "ChristeningLevel", 35, "Christening: name ships you built (Shift + use on the rudder).");
            PatchLevel = Config.Bind("Perks", "HullPatchLevel", 40, "Hull patch: repair the ship you're on, at sea (button in the Professions window).");
            PatchCost = Config.Bind("Perks", "HullPatchCost", "Wood:10,Resin:5", "Materials for one hull patch.");
            StormLevel = Config.Bind("Perks", "StormRiderLevel", 50, "Storm rider level.");
            StormBonus = Config.Bind("Perks", "StormRiderBonus", 0.15f, "Storm rider: extra sail speed in storms and strong wind.");
            StormWind = Config.Bind("Perks", "StormRiderWind", 0.7f, "Storm rider: wind strength (0-1) that counts as rough weather.");
            IceLevel = Config.Bind("Perks", "IcebreakerLevel", 60, "Icebreaker: larger ships a sailor of this level builds break Seasons ice.");
            Rowboats = Config.Bind("Rowboats", "Rowboats", "BBA_Canoe", "Ship prefabs that are rowed, not sailed: half and full speed ignore the wind and push straight ahead at a steady strength. Separated by ','.");
            RowboatHalf = Config.Bind("Rowboats", "HalfSpeed", 1.4f, "Rowboat push at half speed, as a multiple of its paddle (slow) push. Wind is ignored.");
            RowboatFull = Config.Bind("Rowboats", "FullSpeed", 1.8f, "Rowboat push at full speed, as a multiple of its paddle (slow) push. Wind is ignored.");
            LargeShips = Config.Bind("Perks", "IcebreakerShips", "VikingShip,VikingShip_Ashlands,KnarrBal,BigCargoShip,CargoShip,WarShip,MercantShip,HerculeShip,BBA_Knarr,BBA_LargeRaft", "Ship prefabs that count as larger ships.");
            IceSpeed = Config.Bind("Perks", "IcebreakerFrozenSpeed", 0.5f, "Icebreaker: sail speed while the ocean is frozen (0.5 = half).");
            ChartLevel = Config.Bind("Perks", "SeaChartLevel", 75, "Sea chart level.");
            ChartMult = Config.Bind("Perks", "SeaChartRadiusMultiplier", 2f, "Sea chart: map reveal radius for everyone aboard, as a multiple of the normal reveal radius.");
            AdmiralLevel = Config.Bind("Perks", "AdmiralLevel", 100, "Admiral level.");
            AdmiralHealth = Config.Bind("Perks", "AdmiralHealthBonus", 0.25f, "Admiral: extra health for ships the admiral builds.");
            // Names are trimmed and empty entries dropped, then matched ordinally (case-sensitive)
            // against prefab names with "(Clone)" removed.
            LargeSet = new HashSet<string>(Array.ConvertAll(LargeShips.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), n => n.Trim()), StringComparer.Ordinal);
            // Rebuilt on any config change, so a new list only affects ships built afterwards;
            // ships already flagged keep their vp_icebreaker ZDO value.
            Config.SettingChanged += (s, e) => LargeSet = new HashSet<string>(Array.ConvertAll(LargeShips.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries), n => n.Trim()), StringComparer.Ordinal);
            // Perk levels and texts are read from config once, here, when the ladder is
            // registered.
            DraravoProfessions.Api.RegisterLadder(Prof, "AltaRio " + Version,
                "Smoothbrain Sailing: faster ships, less ship damage and a bigger map reveal at sea. Ships added by mods are built by sailors, by tier.",
                new DraravoProfessions.Api.Perk(CrewLevel.Value, "Crew bonus", "When you steer, +" + Percent(CrewPer.Value) + " speed for each other player aboard, up to +" + Percent(CrewMax.Value) + "."),
                new DraravoProfessions.Api.Perk(NameLevel.Value, "Christening", "Name ships you built: Shift + use on the rudder. The name shows on hover and on your map."),
                new DraravoProfessions.Api.Perk(PatchLevel.Value, "Hull patch", "Repair the ship you're on, at sea, for " + PatchCost.Value.Replace(":", " ").Replace(",", ", ") + " (button below)."),
                new DraravoProfessions.Api.Perk(StormLevel.Value, "Storm rider", "+" + Percent(StormBonus.Value) + " sail speed in storms and strong wind while you steer."),
                new DraravoProfessions.Api.Perk(IceLevel.Value, "Icebreaker", "Larger ships you build smash winter ice floes without damage and can keep sailing through the frozen ocean at reduced speed."),
                new DraravoProfessions.Api.Perk(ChartLevel.Value, "Sea chart", "While you steer, everyone aboard reveals the map at your radius."),
                new DraravoProfessions.Api.Perk(AdmiralLevel.Value, "Admiral", "Ships you build have +" + Percent(AdmiralHealth.Value) + " health and show \"Built by <name>\"."));
            // HullPatch runs as this action at the hull-patch level and returns a message string
            // in every case.
            DraravoProfessions.Content.AddAction(Prof, PatchLevel.Value, "Patch the hull of this ship", HullPatch);

            ShipSpeed.Bind(Config);
            Harmony h = new Harmony(Guid);
            h.PatchAll(typeof(Patches));
            h.PatchAll(typeof(ShipSpeed.Patches));
            // Wrapped so that a failure while hooking Seasons is only logged and the other patches
            // stay in place.
            try { Seasons.Patch(h); }
            catch (Exception e) { Logger.LogWarning("Seasons icebreaker hooks skipped: " + e.Message); }
            Logger.LogInfo("AltaRio " + Version + " loaded.");
        }

        /// <summary>
        /// Rounds to a whole percent: 0.15 gives RoundToInt(15) = "15%", and 0.125 gives "12%"
        /// (Unity rounds halves to even).
        /// </summary>
        internal static string Percent(float f) { return Mathf.RoundToInt(f * 100f) + "%"; }
        internal static string PrefabName(GameObject go)
        {
            string n = go.name;
            // Cuts at the first "(Clone)", so "VikingShip(Clone)" becomes "VikingShip", which is
            // the form LargeSet holds.
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i >= 0 ? n.Substring(0, i) : n).Trim();
        }
        internal static ZDO Zdo(Component c)
        {
            // Returns null for a null component, a missing ZNetView or an invalid view, so callers
            // only need one null check.
            ZNetView v = c != null ? c.GetComponent<ZNetView>() : null;
            return v != null && v.IsValid() ? v.GetZDO() : null;
        }
        // Ship the local player is steering, or null.
        internal static Ship Steering()
        {
            Player p = Player.m_localPlayer;
            // Only a ShipControlls doodad counts; any other controller the player is using gives
            // null.
            ShipControlls c = p != null ? p.GetDoodadController() as ShipControlls : null;
            return c != null ? c.m_ship : null;
        }
        // The player steering a ship (on board), if any.
        internal static Player Steerer(Ship s)
        {
            if (s == null || s.m_shipControlls == null) return null;
            long u = s.m_shipControlls.GetUser();
            // A user id of 0 means nobody holds the rudder.
            if (u == 0) return null;
            Player p = Player.GetPlayer(u);
            // The user must also be aboard, so someone who holds the rudder but is not in the boat
            // gives no perks.
            return p != null && s.IsPlayerInBoat(p) ? p : null;
        }
        internal static int SteerLevel(Ship s)
        {
            Player p = Steerer(s);
            // With nobody steering the level is 0, so every perk with a threshold above 0 stays
            // off.
            return p != null ? DraravoProfessions.Api.PerkLevelOf(p, Prof) : 0;
        }
        // The ship a player is on board, else the closest one nearby (hull patch).
        internal static Ship ShipUnder(Player p)
        {
            // The local player's own ship wins outright; the scan below is for other players or
            // when the local player is not aboard.
            Ship local = Ship.GetLocalShip();
            if (local != null && p == Player.m_localPlayer) return local;
            Ship best = null;
            // Search radius of 20 m: a ship that has the player aboard is returned at once,
            // otherwise the nearest ship closer than 20 m, or null.
            float bd = 20f;
            foreach (Ship s in FindObjectsOfType<Ship>())
            {
                if (s.IsPlayerInBoat(p)) return s;
                float d = Vector3.Distance(s.transform.position, p.transform.position);
                if (d < bd) { best = s; bd = d; }
            }
            return best;
        }

        internal static HashSet<string> LargeSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Accessor for the ship's private m_players list, which SailForce uses to count the crew.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, List<Player>> s_players = AccessTools.FieldRefAccess<Ship, List<Player>>("m_players");
        /// <summary>
        /// The flag is written once at build time in SetCreator; a ship without a valid ZDO never
        /// counts as an icebreaker.
        /// </summary>
        internal static bool IsIcebreaker(Ship s) { ZDO z = Zdo(s); return z != null && z.GetBool("vp_icebreaker"); }

        private static string HullPatch()
        {
            Player p = Player.m_localPlayer;
            Ship s = p != null ? ShipUnder(p) : null;
            // Steps run in order: find the ship, check it can be damaged, check it is hurt, parse
            // the cost, check stock, repair, and only then take materials.
            if (s == null) return "Stand on (or next to) the ship you want to patch.";
            WearNTear w = s.GetComponent<WearNTear>();
            if (w == null) return "This ship can't be patched.";
            // The 0.999 threshold treats a ship that is nearly full as sound, so float rounding
            // does not allow a pointless patch.
            if (w.GetHealthPercentage() >= 0.999f) return "The hull is already sound.";
            Inventory inv = p.GetInventory();
            var costs = new List<KeyValuePair<string, int>>();
            // "Wood:10,Resin:5" becomes (Wood,10) and (Resin,5); pairs without exactly one colon
            // or with a bad count are dropped.
            foreach (string pair in PatchCost.Value.Split(','))
            {
                string[] kv = pair.Split(':');
                int n;
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) costs.Add(new KeyValuePair<string, int>(kv[0].Trim(), n));
            }
            foreach (var c in costs)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(c.Key);
                // Inventory counts use the item's shared display name, so the prefab name is
                // mapped through ObjectDB; an unknown prefab falls back to the raw key.
                string display = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : c.Key;
                if (inv.CountItems(display) < c.Value)
                    return "You need " + PatchCost.Value.Replace(":", " ").Replace(",", ", ") + " to patch the hull.";
            }
            // Materials are removed only after Repair succeeds, so a failed repair costs nothing.
            if (!w.Repair()) return "Couldn't patch the hull right now.";
            foreach (var c in costs)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(c.Key);
                inv.RemoveItem(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, c.Value);
            }
            return "Hull patched.";
        }

        // ---- per-second upkeep: sea chart reveal, icebreak, ship names on the map -------
        private void Update()
        {
            Player p = Player.m_localPlayer;
            // The next run time is moved before the work, so a thrown exception is still followed
            // by a retry one second later.
            if (p == null || Time.time < _next) return;
            _next = Time.time + 1f;
            try
            {
                Ship s = Steering();
                Ship mine = Ship.GetLocalShip();
                // Uses the steerer of the ship the local player is on, so a passenger also reveals
                // at the larger radius when the steerer has the perk.
                if (mine != null && Minimap.instance != null && SteerLevel(mine) >= ChartLevel.Value)
                {
                    // With the default multiplier of 2, a normal radius r becomes 2r around the
                    // local player.
                    float r = Minimap.instance.m_exploreRadius * ChartMult.Value;
                    // The reflection lookup happens once and is cached in s_explore for later
                    // calls.
                    if (s_explore == null) s_explore = AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) });
                    s_explore.Invoke(Minimap.instance, new object[] { p.transform.position, r });
                }
                // Only the ship the local player is steering breaks ice, so each client handles
                // the ship it steers.
                Icebreak(s);
                if (Time.time > _nextPins)
                {
                    _nextPins = Time.time + 5f;
                    Pins.Update(p);
                }
            }
            catch (Exception e) { Logger.LogWarning(e.Message); }
        }

        // Smash ice floes near an icebreaker's bow without taking damage.
        private static void Icebreak(Ship s)
        {
            if (s == null || !IsIcebreaker(s) || Seasons.FloeType == null) return;
            // Sphere of 9 m radius centred 4 m ahead of the ship's origin along its forward axis.
            foreach (Collider c in Physics.OverlapSphere(s.transform.position + s.transform.forward * 4f, 9f))
            {
                if (c == null) continue;
                // Only colliders that belong to a Seasons floe are hit; every other collider in
                // range is skipped.
                Component floe = c.GetComponentInParent(Seasons.FloeType);
                if (floe == null) continue;
                var d = floe.GetComponent<IDestructible>();
                if (d == null) continue;
                HitData hd = new HitData();
                // A single hit with 10000 blunt, chop and pickaxe damage and tool tier 100 is sent
                // to each floe found.
                hd.m_damage.m_blunt = 10000f;
                hd.m_damage.m_chop = 10000f;
                hd.m_damage.m_pickaxe = 10000f;
                hd.m_toolTier = 100;
                hd.m_point = floe.transform.position;
                hd.m_dir = s.transform.forward;
                hd.SetAttacker(Player.m_localPlayer);
                d.Damage(hd);
            }
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// s_rows caches the rowboat names; s_rowList keeps the config string object they were
            /// built from.
            /// </summary>
            private static readonly HashSet<string> s_rows = new HashSet<string>(StringComparer.Ordinal);
            private static string s_rowList;
            [HarmonyPatch(typeof(Piece), "SetCreator"), HarmonyPostfix]
            private static void SetCreator(Piece __instance)
            {
                try
                {
                    Ship s = __instance.GetComponent<Ship>();
                    Player p = Player.m_localPlayer;
                    ZDO z = Zdo(__instance);
                    if (s == null || p == null || z == null) return;
                    // The stored builder name drives christening rights and the "Built by" hover
                    // line.
                    z.Set("vp_builder", p.GetPlayerName());
                    if (DraravoProfessions.Api.HasPerk(Prof, IceLevel.Value) && LargeSet.Contains(PrefabName(__instance.gameObject)))
                        z.Set("vp_icebreaker", true);
                    if (DraravoProfessions.Api.HasPerk(Prof, AdmiralLevel.Value))
                    {
                        z.Set("vp_admiral", true);
                        WearNTear w = __instance.GetComponent<WearNTear>();
                        // Raises health at once for the new ship, e.g. 1000 with a bonus of 0.25
                        // gives 1250; WearAwake repeats this on later loads from the vp_admiral
                        // flag.
                        if (w != null) w.m_health *= 1f + AdmiralHealth.Value;
                    }
                }
                catch { }
            }

            [HarmonyPatch(typeof(WearNTear), "Awake"), HarmonyPostfix]
            private static void WearAwake(WearNTear __instance)
            {
                try
                {
                    // Only ship objects are changed, so an admiral flag never affects building
                    // pieces.
                    if (__instance.GetComponent<Ship>() == null) return;
                    ZDO z = Zdo(__instance);
                    if (z != null && z.GetBool("vp_admiral"))
                        __instance.m_health *= 1f + AdmiralHealth.Value;
                }
                catch { }
            }

            // Icebreaker ships: bumping into ice floes does no damage.
            [HarmonyPatch(typeof(WearNTear), "RPC_Damage"), HarmonyPrefix]
            private static bool ShipDamage(WearNTear __instance, HitData hit)
            {
                try
                {
                    // Only hits without an attacker are examined; hits from creatures or players
                    // always run the original damage.
                    if (hit == null || Seasons.FloeType == null || hit.GetAttacker() != null) return true;
                    switch (hit.m_hitType)
                    {
                        case HitData.HitType.Undefined:
                        case HitData.HitType.Impact:
                        case HitData.HitType.Boat:
                            // Hits pointing straight up pass through unchanged.
                            if (hit.m_dir == Vector3.up) return true;
                            Ship s = __instance.GetComponent<Ship>();
                            if (s == null || !IsIcebreaker(s)) return true;
                            // If any floe collider lies within 4 m of the hit point, returning
                            // false skips the original RPC_Damage, so the ship takes no damage.
                            foreach (Collider c in Physics.OverlapSphere(hit.m_point, 4f))
                                if (c != null && c.GetComponentInParent(Seasons.FloeType) != null) return false;
                            return true;
                        default:
                            return true;
                    }
                }
                catch { }
                return true;
            }
            /// <summary>
            /// Calls IsRowboat(null) only to refresh s_rows from the current config; with a null
            /// ship it returns false and has no other effect.
            /// </summary>
            internal static bool IsRowboatName(string name) { IsRowboat(null); return name != null && s_rows.Contains(name); }
            private static bool IsRowboat(Ship s)
            {
                string cfg = Rowboats.Value ?? string.Empty;
                // The cast makes this a reference comparison, so the set is rebuilt whenever the
                // config holds a different string object, not only when the text changes.
                if ((object)cfg != s_rowList)
                {
                    s_rowList = cfg;
                    s_rows.Clear();
                    foreach (string n in cfg.Split(',')) if (n.Trim().Length > 0) s_rows.Add(n.Trim());
                }
                // An empty list matches nothing; names come from Utils.GetPrefabName rather than
                // PrefabName.
                return s_rows.Count > 0 && s != null && s_rows.Contains(Utils.GetPrefabName(s.gameObject));
            }
            private static bool IsRowTarget(Ship s) { return ShipSpeed.IsRow(s); }
            [HarmonyPatch(typeof(Ship), "GetSailForce"), HarmonyPostfix]
            private static void SailForce(Ship __instance, float sailSize, ref Vector3 __result)
            {
                try
                {
                    // ShipSpeed.Apply runs before the sail force is replaced or scaled here.
                    ShipSpeed.Apply(__instance);
                    if (IsRowboat(__instance) || IsRowTarget(__instance))
                    {
                        // sailSize of 0.99 or more counts as full speed, anything lower as half
                        // speed.
                        float mult = sailSize >= 0.99f ? RowboatFull.Value : RowboatHalf.Value;
                        // The wind result is replaced by a push along the bow: backward force 0.5
                        // at full speed 1.8 gives 0.9.
                        __result = __instance.transform.forward * (__instance.m_backwardForce * mult);
                    }
                    int lvl = SteerLevel(__instance);
                    float f = 1f;
                    if (lvl >= CrewLevel.Value)
                    {
                        List<Player> crew = s_players(__instance);
                        // The steerer is counted in m_players, so one is subtracted to get the
                        // other players aboard.
                        int others = crew != null ? Math.Max(0, crew.Count - 1) : 0;
                        // Capped by CrewMax: 3 others give 3 × 0.03 = 0.09, while 7 others give
                        // 0.21, capped to 0.15.
                        f += Mathf.Min(CrewMax.Value, others * CrewPer.Value);
                    }
                    if (lvl >= StormLevel.Value && EnvMan.instance != null)
                    {
                        EnvSetup e = EnvMan.instance.GetCurrentEnvironment();
                        // An environment whose name contains "storm" in any case, or wind at or
                        // above StormWind, counts as rough weather.
                        if ((e != null && e.m_name != null && e.m_name.IndexOf("storm", StringComparison.OrdinalIgnoreCase) >= 0)
                            || EnvMan.instance.GetWindIntensity() >= StormWind.Value) f += StormBonus.Value;
                    }
                    // Frozen water scales the whole factor, so 1.24 × 0.5 = 0.62 for an icebreaker
                    // with default settings.
                    if (IsIcebreaker(__instance) && Seasons.Frozen()) f *= IceSpeed.Value;
                    // The factor also scales the rowboat push set above.
                    __result = __result * f;
                }
                catch { }
            }

            [HarmonyPatch(typeof(ShipControlls), "Interact"), HarmonyPrefix]
            private static bool Interact(ShipControlls __instance, Humanoid character, bool alt, ref bool __result)
            {
                try
                {
                    // Only alt use (Shift) by the local player with the christening perk is
                    // handled; every other use runs the original Interact.
                    if (!alt || character != Player.m_localPlayer || !DraravoProfessions.Api.HasPerk(Prof, NameLevel.Value)) return true;
                    ZDO z = Zdo(__instance.m_ship);
                    // Only the player whose name was stored as builder can name the ship.
                    if (z == null || z.GetString("vp_builder", "") != Player.m_localPlayer.GetPlayerName()) return true;
                    // While someone holds the rudder the original is skipped and the use reports
                    // failure.
                    if (__instance.HaveValidUser()) { DraravoProfessions.Api.Message("You can only name the ship while nobody is steering."); __result = false; return false; }
                    // The input is capped at 32 characters, the same limit Namer.SetText enforces.
                    TextInput.instance.RequestText(new Namer(__instance.m_ship), "Name your ship", 32);
                    __result = true;
                    // Returning false skips the original Interact for this use.
                    return false;
                }
                catch { return true; }
            }

            [HarmonyPatch(typeof(ShipControlls), "GetHoverText"), HarmonyPostfix]
            private static void Hover(ShipControlls __instance, ref string __result)
            {
                try
                {
                    ZDO z = Zdo(__instance.m_ship);
                    if (z == null) return;
                    string name = z.GetString("vp_shipname", "");
                    string builder = z.GetString("vp_builder", "");
                    string add = "";
                    // Each line is added only when its data exists, so ships with no stored data
                    // keep the normal hover text.
                    if (name.Length > 0) add += "\n<color=#ffd27a>" + name + "</color>";
                    if (z.GetBool("vp_admiral") && builder.Length > 0) add += "\nBuilt by " + builder;
                    if (z.GetBool("vp_icebreaker")) add += "\n<color=#9fd8ff>Icebreaker</color>";
                    if (Player.m_localPlayer != null && builder == Player.m_localPlayer.GetPlayerName() && DraravoProfessions.Api.HasPerk(Prof, NameLevel.Value))
                        add += "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Name ship";
                    // Localize resolves $KEY_Use in the added text into the player's key binding.
                    if (add.Length > 0) __result += Localization.instance.Localize(add);
                }
                catch { }
            }
        }

        /// <summary>
        /// TextReceiver for the naming dialog; GetText supplies the current name as the starting
        /// text.
        /// </summary>
        internal sealed class Namer : TextReceiver
        {
            private readonly Ship _ship;
            public Namer(Ship ship) { _ship = ship; }
            public string GetText()
            {
                ZDO z = Zdo(_ship);
                return z != null ? z.GetString("vp_shipname", "") : "";
            }
            public void SetText(string text)
            {
                ZNetView v = _ship != null ? _ship.GetComponent<ZNetView>() : null;
                if (v == null || !v.IsValid()) return;
                // Removing < and > keeps the name from forming rich-text tags in the hover text;
                // null becomes empty.
                text = (text ?? "").Replace("<", "").Replace(">", "").Trim();
                if (text.Length > 32) text = text.Substring(0, 32);
                // Takes ownership of the ship's ZDO before writing the name.
                v.ClaimOwnership();
                v.GetZDO().Set("vp_shipname", text);
                // Only the naming client records the pin; an empty name removes the ship from its
                // list.
                Pins.Remember(v.GetZDO().m_uid, text, _ship.transform.position);
                DraravoProfessions.Api.Message(text.Length > 0 ? "This ship is now the " + text + "." : "Name removed.");
            }
        }

        // Map pins for named ships. The list lives on the local character (m_customData)
        // and is refreshed from the ships currently loaded.
        internal static class Pins
        {
            /// <summary>
            /// Tracks the pins this class added, so each refresh can remove them before adding new
            /// ones.
            /// </summary>
            private static readonly Dictionary<string, Minimap.PinData> s_pins = new Dictionary<string, Minimap.PinData>();
            private static Dictionary<string, string> Store(Player p)
            {
                var d = new Dictionary<string, string>();
                string raw;
                // Stored format is "userid:id=name|x|z" entries joined by ';'; entries with an
                // empty key or no '=' are skipped, and a repeated key keeps its last value.
                if (p.m_customData != null && p.m_customData.TryGetValue("vp_ships", out raw))
                    foreach (string part in raw.Split(';'))
                    {
                        int eq = part.IndexOf('=');
                        if (eq > 0) d[part.Substring(0, eq)] = part.Substring(eq + 1);
                    }
                return d;
            }
            private static void Save(Player p, Dictionary<string, string> d)
            {
                var list = new List<string>();
                foreach (var kv in d) list.Add(kv.Key + "=" + kv.Value);
                // Writes the whole list back, replacing the previous value.
                p.m_customData["vp_ships"] = string.Join(";", list.ToArray());
            }
            /// <summary>
            /// A ship's ZDO id becomes a "user:id" string key, for example "12345:678".
            /// </summary>
            private static string Key(ZDOID id) { return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture); }
            internal static void Remember(ZDOID id, string name, Vector3 pos)
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.m_customData == null) return;
                Dictionary<string, string> d = Store(p);
                if (name.Length == 0) d.Remove(Key(id));
                else d[Key(id)] = name.Replace(";", "").Replace("=", "").Replace("|", "") + "|" + pos.x.ToString("0", CultureInfo.InvariantCulture) + "|" + pos.z.ToString("0", CultureInfo.InvariantCulture);
                Save(p, d);
            }
            internal static void Update(Player p)
            {
                if (Minimap.instance == null || p.m_customData == null) return;
                Dictionary<string, string> d = Store(p);
                bool changed = false;
                // Iterates over a copy of Ship.Instances, and only ships whose ZDO is valid are
                // checked.
                foreach (IMonoUpdater inst in new List<IMonoUpdater>(Ship.Instances))
                {
                    Ship s = inst as Ship;
                    ZDO z = s != null ? Zdo(s) : null;
                    if (z == null) continue;
                    string key = Key(z.m_uid);
                    string known;
                    // Only ships already in this character's list are updated; ships this
                    // character never named are never added here.
                    if (!d.TryGetValue(key, out known)) continue;
                    string name = z.GetString("vp_shipname", "");
                    string fresh = name.Replace(";", "").Replace("=", "").Replace("|", "") + "|" + s.transform.position.x.ToString("0", CultureInfo.InvariantCulture) + "|" + s.transform.position.z.ToString("0", CultureInfo.InvariantCulture);
                    // A ship whose name was cleared is dropped; otherwise its name and position
                    // are updated when they changed.
                    if (name.Length == 0) { d.Remove(key); changed = true; }
                    else if (fresh != known) { d[key] = fresh; changed = true; }
                }
                if (changed) Save(p, d);
                // Every earlier pin is removed and all pins are rebuilt from the stored list,
                // using a copy of s_pins while iterating.
                foreach (var kv in new Dictionary<string, Minimap.PinData>(s_pins)) Minimap.instance.RemovePin(kv.Value);
                s_pins.Clear();
                foreach (var kv in d)
                {
                    string[] parts = kv.Value.Split('|');
                    float x, z;
                    if (parts.Length != 3 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                    // Entries that do not split into exactly three fields or have bad coordinates
                    // are skipped; pins sit at height 0 and are not saved as map pins.
                    s_pins[kv.Key] = Minimap.instance.AddPin(new Vector3(x, 0f, z), Minimap.PinType.Icon4, parts[0], false, false);
                }
            }
        }

        // Optional Seasons integration: icebreaking and running in frozen water.
        // It only touches icebreaker ships.
        internal static class Seasons
        {
            /// <summary>
            /// Stays null without Seasons, which turns off Icebreak and the damage prefix.
            /// </summary>
            internal static Type FloeType; // Seasons.IceFloe
            private static MethodInfo s_frozen; // Seasons.ZoneSystemVariantController.IsWaterSurfaceFrozen

            internal static bool Frozen()
            {
                // Returns false when the method was not found or throws.
                try { return s_frozen != null && (bool)s_frozen.Invoke(null, null); }
                catch { return false; }
            }

            internal static void Patch(Harmony h)
            {
                // Seasons types are looked up by name; FloeType is assigned before the controller
                // check, so it is set even if the controller type is missing.
                Type ctrl = AccessTools.TypeByName("Seasons.ZoneSystemVariantController");
                FloeType = AccessTools.TypeByName("Seasons.IceFloe");
                if (ctrl == null) return;
                s_frozen = AccessTools.Method(ctrl, "IsWaterSurfaceFrozen");
                MethodInfo place = AccessTools.Method(ctrl, "PlaceShip");
                MethodInfo skip = AccessTools.Method(ctrl, "ShouldSkipFrozenShipPhysics");
                // Each hook is applied only if its method exists, and the log line below reports
                // which ones were applied.
                if (place != null) h.Patch(place, prefix: new HarmonyMethod(typeof(Seasons), "PlacePrefix"));
                if (skip != null) h.Patch(skip, postfix: new HarmonyMethod(typeof(Seasons), "SkipPostfix"));
                Instance.Logger.LogInfo("Seasons found: icebreaker hooks " + (place != null ? "on" : "missing") + "/" + (skip != null ? "on" : "missing") + ".");
            }

            private static bool PlacePrefix(Ship ship)
            {
                try
                {
                    // For icebreakers the rigidbody is made non-kinematic and the original
                    // PlaceShip is skipped, so the ship stays driven by physics on frozen water;
                    // other ships run the original.
                    if (ship != null && IsIcebreaker(ship))
                    {
                        Rigidbody rb = ship.GetComponent<Rigidbody>();
                        if (rb != null && rb.isKinematic) rb.isKinematic = false;
                        return false;
                    }
                }
                catch { }
                return true;
            }

            private static void SkipPostfix(Ship ship, ref bool __result)
            {
                // Turns a true result into false only for icebreakers, so their physics keep
                // running while the water is frozen.
                if (__result && ship != null && IsIcebreaker(ship)) __result = false;
            }
        }
    }
}
