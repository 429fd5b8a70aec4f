// Stand-in for the Runic crafting mod: its switches and caps, its runtime state, the query of
// containers around a point, the eligibility check, and a preview of a chest's materials.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RunicCrafting {
    [BepInPlugin("chazman.RunicCrafting", "RunicCrafting", "1.0.0")]
    public class RunicCraftingPlugin : BaseUnityPlugin {
        private void Awake() {
            Configuration.Enabled = Config.Bind("General", "Enabled", true, "Turns the mod on.");
            Configuration.CraftFromContainers = Config.Bind("General", "Craft from containers", true, "Use materials from nearby containers.");
            Configuration.RequireWardAccess = Config.Bind("General", "Require ward access", true, "Use containers only where the ward permits.");
            Integration.CraftingRuntime.IsInitialized = true;
        }
    }

    public static class Configuration {
        public static ConfigEntry<bool> Enabled { get; internal set; }
        public static ConfigEntry<bool> CraftFromContainers { get; internal set; }
        public static ConfigEntry<bool> RequireWardAccess { get; internal set; }
        public static float SafeRangeCap => 20f;
        public static int SafeMaximumCandidates => 64;
        public static int SafeMaximumReturned => 16;
    }
}

namespace RunicCrafting.Integration {
    public static class CraftingRuntime {
        public static bool IsInitialized { get; internal set; }
    }

    public static class ContainerSpatialIndex {
        /// <summary>Live containers within the radius, nearest first.</summary>
        public static List<Container> Query(Vector3 center, float radius, int maximumCandidates)
            => Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Where(c => Vector3.Distance(c.transform.position, center) <= radius)
                .OrderBy(c => Vector3.Distance(c.transform.position, center)).Take(maximumCandidates).ToList();
    }

    public static class ContainerQueryRuntime {
        public static bool IsEligibleContainer(Container container, Player player, Vector3 center, float radius, out string reason, bool writable) {
            reason = !container || !player ? "gone" : Vector3.Distance(container.transform.position, center) > radius ? "out of range"
                : Configuration.RequireWardAccess.Value && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false) ? "warded"
                : writable && container.m_inUse ? "in use" : null;
            return reason == null;
        }
    }

    public class PreviewMaterialCounts {
        private readonly List<ItemDrop.ItemData> items;
        internal PreviewMaterialCounts(Inventory inventory) { items = inventory.GetAllItems().Select(i => i.Clone()).ToList(); }
        public int Count(string resource) => items.Where(i => ValheimReflection.ResourceId(i) == resource).Sum(i => i.m_stack);
    }

    public static class ValheimReflection {
        public static bool TryReadContainerInventory(Container container, out PreviewMaterialCounts counts) {
            counts = container ? new PreviewMaterialCounts(container.GetInventory()) : null;
            return counts != null;
        }

        /// <summary>An item's identity is the name of its prefab.</summary>
        public static string ResourceId(ItemDrop.ItemData item) => item.m_dropPrefab ? item.m_dropPrefab.name : null;
    }
}
