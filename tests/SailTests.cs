/*
 * Tests the sail forces the plugin gives ships and the perks that scale them. Modded hulls get a
 * sail factor and backward force matched to vanilla yardsticks of similar length, clamped at the
 * ends. Rowboats push straight ahead at a fixed rate, and steering perks multiply the push. Push
 * reads the full-sail force and Wind the perkless baseline, so perk tests state the expected push
 * as a multiple of Wind. Steered seats the local player at the rudder at a given level with extra
 * crew.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SailTests : InWorld
    {
        // The sail force's strength at full sail.
        private static float Push(Ship ship) { return ship.GetSailForce(1f, 0.02f).magnitude; }
        // What the wind alone gives: no perk, no matching beyond the ship's own sail factor.
        private static float Wind(Ship ship) { return ship.m_sailForceFactor * EnvMan.instance.m_windIntensity; }

        /// <summary>
        /// Crew ids start at 10, clear of the local player's id (1) and the id 2 used for a second
        /// player in the ship tests.
        /// </summary>
        private static Ship Steered(string prefab, int level, params Vector3[] crew)
        {
            Ship ship = World.Build(prefab, Vector3.zero);
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 1f);
            Level(Player.m_localPlayer, level);
            // Asserted because every perk test needs the local player steering.
            Assert.True(ship.m_shipControlls.Interact(Player.m_localPlayer, false, false));
            for (int i = 0; i < crew.Length; i++) World.AddPlayer("Crew" + i, 10L + i, crew[i]);
            // The quarter-second step lets the crew positions count as aboard before the force is
            // read.
            World.Run(0.25f);
            return ship;
        }

        [Fact]
        public void ModdedShipTakesTheVanillaPushOfItsLength()
        {
            Ship knarr = World.Build("BBA_Knarr", Vector3.zero);
            // Karve (8 m) and VikingShip (20 m) bracket the 14 m hull halfway; force per damping, times its own 0.7.
            Assert.Equal((0.05f / 0.8f + 0.05f / 0.6f) / 2f * 0.7f, knarr.m_sailForceFactor, 5);
            Assert.Equal((0.5f / 0.8f + 0.5f / 0.6f) / 2f * 0.7f, knarr.m_backwardForce, 5);
            // The two vanilla yardsticks are asserted as plain values, 0.05 and 0.1.
            Assert.Equal(0.05f, World.Build("Karve", new Vector3(100f, 0f, 0f)).m_sailForceFactor);
            Assert.Equal(0.1f, World.Build("Trailership", new Vector3(200f, 0f, 0f)).m_sailForceFactor);
            // The log row gives name, length, sail factor before -> after, backward force before
            // -> after, damping and kind.
            Assert.Contains(ManualLogSource.s_written, l => l.Contains("\n  BBA_Knarr | 14.0 | 0.08 -> 0.051 | 0.9 -> 0.51 | damp 0.7 | sail"));
        }

        [Fact]
        public void HullsOutsideTheYardsticksClampToTheShortestAndLongest()
        {
            ZNetScene.instance.m_prefabs.Add(World.ShipPrefab("Mod_Dinghy", 2f, 0.2f, 2f, 0.5f, true));
            ZNetScene.instance.m_prefabs.Add(World.ShipPrefab("Mod_Galleon", 40f, 0.2f, 2f, 0.5f, true));
            Ship dinghy = World.Build("Mod_Dinghy", Vector3.zero);
            Ship galleon = World.Build("Mod_Galleon", new Vector3(100f, 0f, 0f));
            // A 2 m hull takes the shortest yardstick's force per damping (0.03/1 and 0.4/1), and
            // a 40 m hull the longest's (0.06/0.6 and 0.6/0.6). Each is then scaled by the
            // prefab's 0.5, with no extrapolation beyond either end.
            Assert.Equal(0.03f / 1f * 0.5f, dinghy.m_sailForceFactor, 5);
            Assert.Equal(0.4f / 1f * 0.5f, dinghy.m_backwardForce, 5);
            Assert.Equal(0.06f / 0.6f * 0.5f, galleon.m_sailForceFactor, 5);
            Assert.Equal(0.6f / 0.6f * 0.5f, galleon.m_backwardForce, 5);
        }

        [Fact]
        public void RowboatPushesStraightAheadWhateverTheWind()
        {
            // The wind blows along +x at full strength, yet the canoe's force points along +z: 0.5
            // × 1.8 = 0.9.
            EnvMan.instance.m_windDir = new Vector3(1f, 0f, 0f);
            EnvMan.instance.m_windIntensity = 1f;
            Ship canoe = World.Build("BBA_Canoe", Vector3.zero);
            Assert.Equal(Vector3.forward * (0.5f * 1.8f), canoe.GetSailForce(1f, 0.02f));
        }

        [Fact]
        public void RowRules_HalfSailSizeAutoDetectAndExcludedShips()
        {
            EnvMan.instance.m_windDir = new Vector3(1f, 0f, 0f);
            // Half sail changes the row multiplier from 1.8 to 1.4: 0.5 × 1.4 = 0.7.
            Assert.Equal(Vector3.forward * (0.5f * 1.4f), World.Build("BBA_Canoe", Vector3.zero).GetSailForce(0.5f, 0.02f));
            // The punt passes 0 and false, yet it still rows at 0.7 × 1.8, which is the
            // auto-detect case.
            ZNetScene.instance.m_prefabs.Add(World.ShipPrefab("Mod_Punt", 6f, 0f, 0.7f, 1f, false));
            Assert.Equal(Vector3.forward * (0.7f * 1.8f), World.Build("Mod_Punt", new Vector3(100f, 0f, 0f)).GetSailForce(1f, 0.02f));
            Ship trailer = World.Build("Trailership", new Vector3(200f, 0f, 0f));
            // The Trailership is excluded from rowing, so its force lies along the +x wind instead
            // of straight ahead.
            Assert.Equal(new Vector3(0.1f * 0.5f, 0f, 0f), trailer.GetSailForce(1f, 0.02f));
        }

        [Fact]
        public void CrewBonusGivesThreePercentForEachOtherPlayerAboard()
        {
            Ship ship = Steered("VikingShip", 30, new Vector3(2f, 0f, 0f), new Vector3(-2f, 0f, 0f));
            // Two other players give 2 × 3% = 6%.
            Assert.Equal(Wind(ship) * 1.06f, Push(ship), 5);
        }

        [Fact]
        public void CrewBonusRules_CapLevelAndSteeringFromOffTheHull()
        {
            // Seven crew, all at the origin and so aboard, would give 21%, but the bonus is capped
            // at 15%.
            Ship ship = Steered("VikingShip", 30, new Vector3[7]);
            Assert.Equal(Wind(ship) * 1.15f, Push(ship), 5);
            // At level 29 the bonus vanishes with no new Interact, so the level is read each time
            // the force is computed.
            Level(Player.m_localPlayer, 29);
            Assert.Equal(Wind(ship), Push(ship), 5);
            Level(Player.m_localPlayer, 30);
            // The player stays the rudder's user but stands 30 m away; after the step the bonus is
            // gone.
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 30f);
            World.Run(0.25f);
            Assert.Equal(Wind(ship), Push(ship), 5);
        }

        [Fact]
        public void StormRiderAddsFifteenPercentInStormsAndStrongWind()
        {
            Ship ship = Steered("VikingShip", 50, new Vector3(2f, 0f, 0f));
            // One crew gives 1.03. The storm adds 15% to that sum, making 1.18 rather than 1.03 ×
            // 1.15 = 1.1845.
            Assert.Equal(Wind(ship) * 1.03f, Push(ship), 5);
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "ThunderStorm" };
            Assert.Equal(Wind(ship) * 1.18f, Push(ship), 5);
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "Clear" };
            // Clear weather with wind intensity 0.7 also counts as strong wind. Wind(ship) is
            // recomputed with the new intensity.
            EnvMan.instance.m_windIntensity = 0.7f;
            Assert.Equal(Wind(ship) * 1.18f, Push(ship), 5);
        }

        [Fact]
        public void ChangedAndReloadedSettingsApplyWhileRunning()
        {
            // Bind on an already bound section and key returns the existing entry, so the defaults
            // passed here are not applied.
            ConfigFile cfg = Object.FindObjectsOfType<BaseUnityPlugin>()[0].Config;
            ConfigEntry<float> tune = cfg.Bind("Ship Speed", "Tune", 1f, "");
            ConfigEntry<string> large = cfg.Bind("Perks", "IcebreakerShips", "", "");
            // Saved so the finally block can put the list back for later tests.
            string largeShips = large.Value;
            Ship knarr = World.Build("BBA_Knarr", Vector3.zero);
            float matched = knarr.m_sailForceFactor;
            try
            {
                tune.Value = 2f;
                // The force is computed before the factor is read; the new Tune takes effect on
                // that call and doubles the matched factor.
                knarr.GetSailForce(1f, 0.02f);
                Assert.Equal(matched * 2f, knarr.m_sailForceFactor, 5);
                // The rewritten file halves Tune and adds Karve to the icebreaker list. A level-60
                // Karve, which lacks the perk in the icebreaker test, now shows it.
                File.WriteAllText(cfg.ConfigFilePath, "[Ship Speed]\nTune = 0.5\n\n[Perks]\nIcebreakerShips = Raft, Karve\n");
                cfg.Reload();
                knarr.GetSailForce(1f, 0.02f);
                Assert.Equal(matched * 0.5f, knarr.m_sailForceFactor, 5);
                Level(Player.m_localPlayer, 60);
                Assert.Contains("Icebreaker", World.Build("Karve", new Vector3(100f, 0f, 0f)).m_shipControlls.GetHoverText());
            }
            finally
            {
                // The file lives in the run's temporary config folder. Deleting it and restoring
                // both values keeps later tests on defaults.
                File.Delete(cfg.ConfigFilePath);
                tune.Value = 1f;
                large.Value = largeShips;
            }
        }
    }
}
