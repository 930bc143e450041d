/*
 * Rewrites the sail and backward (paddle) force of ship prefabs whenever a Ship wakes, using a
 * target that is computed once per prefab name and cached. Reference values come from the
 * configured vanilla ships found in ZNetScene: each force is divided by forward damping, and the
 * list is sorted by float-collider length. For a given hull, those per-damping values are
 * interpolated by its length, then multiplied by its own damping and by Tune. Config changes and
 * each ZNetScene Awake clear the cache and the references so both rebuild lazily; the scene hook
 * also logs a before/after table, but only the first time, since s_logged is never cleared.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace AltaRio
{
    // ---- Ship prefab speed -------------------------------------------------------------------------
    // Modded ship prefabs often push differently from the vanilla ships of the same size. The sail and
    // paddle force of each vanilla yardstick ship is taken per unit of forward damping, interpolated by
    // hull length, and scaled back by the modded ship's own damping, so a modded hull gets the push of a
    // vanilla ship of its length. Excluded and vanilla prefabs stay untouched; sail-less ships can be
    // treated as rowboats instead.
    internal static class ShipSpeed
    {
        internal static ConfigEntry<bool> Normalize;
        internal static ConfigEntry<bool> AutoRowboats;
        internal static ConfigEntry<float> Tune;
        internal static ConfigEntry<string> Exclude;
        internal static ConfigEntry<string> Vanilla;
        /// <summary>
        /// Null means not built yet; it stays null until ZNetScene exists, and becomes an empty
        /// list if no configured vanilla prefab resolves to a Ship with a positive length.
        /// </summary>
        private static List<Ref> s_refs;
        private static bool s_logged;

        internal static void Bind(ConfigFile cfg)
        {
            Normalize = cfg.Bind("Ship Speed", "MatchVanilla", true,
                "Modded ships get the sail and paddle push of a vanilla ship of the same length (Raft, Karve, Longship, Drakkar). Multi-player bonuses (Oarsmen, Crew bonus) still apply on top.");
            Tune = cfg.Bind("Ship Speed", "Tune", 1f,
                "Extra multiplier on the matched push of modded ships (1 = same as vanilla of that size).");
            Exclude = cfg.Bind("Ship Speed", "Exclude", "Trailership",
                "Ship prefabs left exactly as their mod made them, separated by ','.");
            Vanilla = cfg.Bind("Ship Speed", "VanillaShips", "Raft,Karve,VikingShip,VikingShip_Ashlands",
                "The vanilla ships used as the yardstick (left untouched).");
            // Fires for a change to any entry in the file, not only this section, so every cached
            // target is dropped and recomputed.
            cfg.SettingChanged += (o, e) =>
            {
                Reset();
            };
            cfg.ConfigReloaded += (o, e) =>
            {
                Reset();
            };
            AutoRowboats = cfg.Bind("Rowboats", "AutoDetect", true,
                "Ships without a sail count as rowboats: half and full speed ignore the wind.");
        }

        /// <summary>
        /// Splits on commas, trims each entry and drops blank ones, so " Raft, ,Karve" gives {Raft,
        /// Karve}; matching is ordinal and therefore case-sensitive.
        /// </summary>
        private static HashSet<string> List(string s)
        {
            HashSet<string> o = new HashSet<string>(StringComparer.Ordinal);
            foreach (string p in (s ?? "").Split(','))
            {
                if (p.Trim().Length > 0)
                {
                    o.Add(p.Trim());
                }
            }

            return o;
        }

        /// <summary>
        /// Hull length is the float collider's local z size times its world z scale; a size of 4 at
        /// scale 1.5 gives 6. A missing collider or any exception yields 0.
        /// </summary>
        private static float Length(Ship s)
        {
            try
            {
                if (s.m_floatCollider != null)
                {
                    return Mathf.Abs(s.m_floatCollider.size.z * s.m_floatCollider.transform.lossyScale.z);
                }
            }
            catch
            {
            }

            return 0f;
        }

        /// <summary>
        /// The floor keeps the divisions in BuildRefs finite when a prefab's forward damping is
        /// zero or negative.
        /// </summary>
        private static float Damp(Ship s) => Mathf.Max(1E-4f, s.m_dampingForward);

        private static void BuildRefs()
        {
            // Returning with s_refs still null makes For skip caching, so targets are retried once
            // the scene is up.
            if (s_refs != null || ZNetScene.instance == null)
            {
                return;
            }

            List<Ref> refs = new List<Ref>();
            foreach (string name in List(Vanilla.Value))
            {
                GameObject go = ZNetScene.instance.GetPrefab(name);
                Ship sh = go != null ? go.GetComponent<Ship>() : null;
                float len = sh != null ? Length(sh) : 0f;
                // Ships of length 0 are skipped because they cannot be placed on the length scale.
                if (sh != null && len > 0f)
                {
                    refs.Add(new Ref
                    {
                        Length = len,
                        Sail = sh.m_sailForceFactor / Damp(sh),
                        Paddle = sh.m_backwardForce / Damp(sh)
                    });
                }
            }

            // Interp scans in ascending length order and depends on this sort.
            refs.Sort((a, b) => a.Length.CompareTo(b.Length));
            s_refs = refs;
        }

        /// <summary>Vanilla-equivalent sail / paddle force for a hull of the given length.</summary>
        private static void Interp(float len, out float sail, out float paddle)
        {
            // Lengths below the shortest or above the longest reference clamp to that end. With
            // references at length 4 (sail 10) and 8 (sail 20), a length of 6 gives t = 0.5 and a
            // sail of 15.
            sail = paddle = 0f;
            if (s_refs == null || s_refs.Count == 0)
            {
                return;
            }

            if (len <= s_refs[0].Length)
            {
                sail = s_refs[0].Sail;
                paddle = s_refs[0].Paddle;
                return;
            }

            for (int i = 1; i < s_refs.Count; i++)
            {
                if (len <= s_refs[i].Length)
                {
                    Ref a = s_refs[i - 1];
                    Ref b = s_refs[i];
                    // The 1E-3 floor avoids a zero divisor when two references have the same
                    // length.
                    float t = (len - a.Length) / Mathf.Max(1E-3f, b.Length - a.Length);
                    sail = Mathf.Lerp(a.Sail, b.Sail, t);
                    paddle = Mathf.Lerp(a.Paddle, b.Paddle, t);
                    return;
                }
            }

            Ref top = s_refs[s_refs.Count - 1];
            sail = top.Sail;
            paddle = top.Paddle;
        }

        /// <summary>
        /// A negative Sail or Paddle means the field is left as the prefab has it; a null Target
        /// means the ship is not touched at all.
        /// </summary>
        internal sealed class Target
        {
            public float Sail;
            public float Paddle;
            public bool Row;
        }

        private sealed class Ref
        {
            public float Length;
            public float Sail;
            public float Paddle;
        }

        private static readonly Dictionary<string, Target> s_targets = new Dictionary<string, Target>(StringComparer.Ordinal);

        /// <summary>
        /// Results are cached per prefab name, including null results. The rowboat branch comes
        /// first and only exclusion blocks it; auto-detection skips vanilla names, but a name
        /// matched by IsRowboatName counts even when vanilla.
        /// </summary>
        internal static Target For(Ship s)
        {
            if (s == null)
            {
                return null;
            }

            string name = Utils.GetPrefabName(s.gameObject);
            Target cached;
            if (s_targets.TryGetValue(name, out cached))
            {
                return cached;
            }

            BuildRefs();
            Target t = null;
            bool vanilla = List(Vanilla.Value).Contains(name);
            bool excluded = List(Exclude.Value).Contains(name);
            if (!excluded && (Plugin.Patches.IsRowboatName(name) || (AutoRowboats.Value && !s.m_hasSail && !vanilla)))
            {
                t = new Target { Sail = -1f, Paddle = -1f, Row = true };
            }
            else if (Normalize.Value && !vanilla && !excluded && s_refs != null && s_refs.Count > 0)
            {
                float sail, paddle;
                Interp(Length(s), out sail, out paddle);
                // Per-damping reference force times this hull's damping: an interpolated sail of
                // 15 with damping 0.05 and Tune 1 gives 0.75.
                t = new Target { Sail = sail * Damp(s) * Tune.Value, Paddle = paddle * Damp(s) * Tune.Value, Row = false };
            }

            // Nothing is cached while references are unbuilt, so a call made before ZNetScene
            // exists does not freeze a null result.
            if (s_refs != null)
            {
                s_targets[name] = t;
            }

            return t;
        }

        internal static bool IsRow(Ship s)
        {
            Target t = For(s);
            return t != null && t.Row;
        }

        internal static void Apply(Ship s)
        {
            Target t = For(s);
            if (t == null)
            {
                return;
            }

            // Rowboat targets carry -1 and fall through both checks, keeping the prefab's forces;
            // Approximately skips rewriting values that already match.
            if (t.Sail >= 0f && !Mathf.Approximately(s.m_sailForceFactor, t.Sail))
            {
                s.m_sailForceFactor = t.Sail;
            }

            if (t.Paddle >= 0f && !Mathf.Approximately(s.m_backwardForce, t.Paddle))
            {
                s.m_backwardForce = t.Paddle;
            }
        }

        internal static void Reset()
        {
            // s_logged is not cleared here, so a reset does not trigger a second log.
            s_targets.Clear();
            s_refs = null;
        }

        internal static void Log()
        {
            if (s_logged || ZNetScene.instance == null)
            {
                return;
            }

            s_logged = true;
            BuildRefs();
            StringBuilder sb = new StringBuilder("AltaRio ship speeds (prefab | length | sail x damping-ratio before -> after | paddle before -> after | rowboat):");
            // Calling For on every ship prefab also fills the target cache as a side effect.
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                Ship s = go != null ? go.GetComponent<Ship>() : null;
                if (s == null)
                {
                    continue;
                }

                Target t = For(s);
                sb.Append("\n  ").Append(go.name)
                    .Append(" | ").Append(Length(s).ToString("0.0", CultureInfo.InvariantCulture))
                    .Append(" | ").Append(s.m_sailForceFactor.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(" -> ").Append(t != null && t.Sail >= 0f ? t.Sail.ToString("0.###", CultureInfo.InvariantCulture) : "same")
                    .Append(" | ").Append(s.m_backwardForce.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(" -> ").Append(t != null && t.Paddle >= 0f ? t.Paddle.ToString("0.###", CultureInfo.InvariantCulture) : "same")
                    .Append(" | damp ").Append(s.m_dampingForward.ToString("0.###", CultureInfo.InvariantCulture))
                    .Append(" | ").Append(t != null && t.Row ? "row" : (s.m_hasSail ? "sail" : "no sail"));
            }

            Plugin.Log(sb.ToString());
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Priority.Last orders this postfix after other postfixes on Ship.Awake, so its force
            /// values are written after theirs; any exception is swallowed so the ship still
            /// spawns.
            /// </summary>
            [HarmonyPatch(typeof(Ship), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Awake(Ship __instance)
            {
                try
                {
                    Apply(__instance);
                }
                catch
                {
                }
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Scene()
            {
                try
                {
                    // Resetting first makes the references rebuild from this scene's prefabs
                    // rather than from a previous scene.
                    Reset();
                    Log();
                }
                catch (Exception e)
                {
                    Plugin.Log("ship speed table: " + e.Message);
                }
            }
        }
    }
}
