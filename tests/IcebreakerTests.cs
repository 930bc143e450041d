/*
 * Tests the icebreaker perk. A ship of an eligible type built at Sailing level 60 shows an
 * Icebreaker line on its rudder hover, and while steered it deactivates floes close ahead. On
 * frozen water it keeps sailing at half force instead of being made kinematic, and it shrugs off
 * only one narrow kind of floe bump. Build sets the local player's level before building, so each
 * ship's behaviour follows the level at build time; Harm measures the health share one controlled
 * hit removes.
 */
using Example;
using Seasons;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class IcebreakerTests : InWorld
    {
        /// <summary>
        /// The 59 and 60 builds sit side by side later, and the 59 ship still lacks the perk after
        /// the level is back at 60, so the level must be set before World.Build.
        /// </summary>
        private static Ship Build(string prefab, int level, Vector3 position)
        {
            Level(Player.m_localPlayer, level);
            return World.Build(prefab, position);
        }

        // The share of the hull's health that a 100 damage bump 10 m from the ship's centre takes.
        private static float Harm(Ship ship, HitData.HitType type, Vector3 dir, float side, Character attacker)
        {
            WearNTear hull = ship.GetComponent<WearNTear>();
            float before = hull.GetHealthPercentage();
            // The point is offset from the ship's own position, so side +10 lies towards a floe at
            // z 12 and -10 lies away from it, wherever the ship stands.
            HitData hit = new HitData { m_hitType = type, m_dir = dir, m_point = ship.transform.position + new Vector3(0f, 0f, side) };
            hit.m_damage.m_blunt = 100f;
            hit.SetAttacker(attacker);
            hull.Damage(hit);
            // Returns a fraction of full health: the asserted 0.1 means the 100 blunt took a tenth
            // of the hull.
            return before - hull.GetHealthPercentage();
        }

        [Fact]
        public void IcebreakerBreaksFloesAheadAndSailsTheFrozenSeaAtHalfSpeed()
        {
            Ship plain = Build("VikingShip", 59, new Vector3(100f, 0f, 0f));
            Assert.DoesNotContain("Icebreaker", plain.m_shipControlls.GetHoverText());
            Assert.DoesNotContain("Icebreaker", Build("Karve", 60, new Vector3(200f, 0f, 0f)).m_shipControlls.GetHoverText());
            Ship ship = Build("VikingShip", 60, Vector3.zero);
            Assert.Contains("\n<color=#9fd8ff>Icebreaker</color>", ship.m_shipControlls.GetHoverText());

            // The player stands on the ship and the world steps a quarter second before Interact,
            // so the player takes the rudder as in the sail tests.
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 1f);
            World.Run(0.25f);
            ship.m_shipControlls.Interact(Player.m_localPlayer, false, false);
            GameObject near = World.Floe(new Vector3(0f, 0f, 12f));
            GameObject far = World.Floe(new Vector3(0f, 0f, 40f));
            // After one second of steering, the floe 12 m ahead is deactivated and the one at 40 m
            // is not, so the breaking reach lies between the two.
            World.Run(1f);
            Assert.False(near.activeSelf);
            Assert.True(far.activeSelf);

            // The open-water force is read first so freezing can be checked as a ratio: exactly
            // half, to 5 decimals.
            float open = ship.GetSailForce(1f, 0.02f).magnitude;
            ZoneSystemVariantController.SetWaterFrozen(true);
            Assert.Equal(open * 0.5f, ship.GetSailForce(1f, 0.02f).magnitude, 5);
            // On frozen water the icebreaker keeps a non-kinematic Rigidbody and is not skipped,
            // while the level-59 ship is frozen in place.
            Assert.False(ship.GetComponent<Rigidbody>().isKinematic);
            Assert.False(ZoneSystemVariantController.ShouldSkipFrozenShipPhysics(ship));
            Assert.True(plain.GetComponent<Rigidbody>().isKinematic);
            Assert.True(ZoneSystemVariantController.ShouldSkipFrozenShipPhysics(plain));
        }

        [Fact]
        public void FloeBumpRules_OnlyUnattributedBumpsOfAnIcebreakerByAFloeAreHarmless()
        {
            Ship ship = Build("VikingShip", 60, Vector3.zero);
            Ship plain = Build("VikingShip", 59, new Vector3(100f, 0f, 0f));
            // Each ship has a floe 12 m ahead along +z, on the +10 side used by Harm.
            World.Floe(new Vector3(0f, 0f, 12f));
            World.Floe(new Vector3(100f, 0f, 12f));
            // Only an Impact hit with a forward direction on the floe side and no attacker costs
            // nothing. Each later case changes one part of that (far side, upward direction,
            // player attacker, EnemyHit type, or a ship without the perk) and costs the full 0.1.
            Assert.Equal(0f, Harm(ship, HitData.HitType.Impact, Vector3.forward, 10f, null));
            Assert.Equal(0.1f, Harm(ship, HitData.HitType.Impact, Vector3.forward, -10f, null), 5);
            Assert.Equal(0.1f, Harm(ship, HitData.HitType.Impact, Vector3.up, 10f, null), 5);
            Assert.Equal(0.1f, Harm(ship, HitData.HitType.Impact, Vector3.forward, 10f, Player.m_localPlayer), 5);
            Assert.Equal(0.1f, Harm(ship, HitData.HitType.EnemyHit, Vector3.forward, 10f, null), 5);
            Assert.Equal(0.1f, Harm(plain, HitData.HitType.Boat, Vector3.forward, 10f, null), 5);
        }
    }
}
