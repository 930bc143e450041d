// Stand-in for the Seasons mod's frozen sea (Seasons), not the mod: the frozen flag that the host sets, ships
// set on the ice, and ice floes. The plugin finds it by name; the host loads it before the plugin.
using UnityEngine;

namespace Seasons
{
    public static class ZoneSystemVariantController
    {
        private static bool s_waterFrozen;

        public static bool IsWaterSurfaceFrozen() { return s_waterFrozen; }

        // Freezing puts every ship on the ice.
        public static void SetWaterFrozen(bool frozen)
        {
            s_waterFrozen = frozen;
            foreach (IMonoUpdater ship in Ship.Instances.ToArray()) PlaceShip((Ship)ship);
        }

        public static void PlaceShip(Ship ship)
        {
            Rigidbody rb = ship.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = IsWaterSurfaceFrozen();
        }

        public static bool ShouldSkipFrozenShipPhysics(Ship ship) { return IsWaterSurfaceFrozen(); }
    }

    // A floe breaks, and is gone, when one hit does at least its health in damage.
    public class IceFloe : MonoBehaviour, IDestructible
    {
        public float m_health = 500f;

        public void Damage(HitData hit)
        {
            if (hit.GetTotalDamage() >= m_health) Destroy(gameObject);
        }
    }
}
