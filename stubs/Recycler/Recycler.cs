// Stand-in for the recycler mod: analysis of whether an item can be reclaimed, the inventory change
// that reclaims it, and the inventory recycle that refunds its recipe's resources.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Recycle_N_Reclaim {
    [BepInPlugin("Azumatt.Recycle_N_Reclaim", "Recycle_N_Reclaim", "1.4.5")]
    public class Recycle_N_ReclaimPlugin : BaseUnityPlugin { }
}

namespace Recycle_N_Reclaim.GamePatches.Recycling {
    public class RecyclingAnalysisContext {
        public ItemDrop.ItemData Item;
        public Recipe Recipe;
        public List<string> RecyclingImpediments { get; } = new List<string>();
        public List<string> DisplayImpediments { get; } = new List<string>();
    }

    public static class Reclaimer {
        public static bool TryAnalyzeOneItem(RecyclingAnalysisContext analysisContext, Inventory inventory, Player player, bool ignoreContainers) {
            analysisContext.Recipe = ObjectDB.instance.GetRecipe(analysisContext.Item);
            if (!analysisContext.Recipe || analysisContext.Item.m_stack < analysisContext.Recipe.m_amount) {
                analysisContext.RecyclingImpediments.Add("No recipe to reclaim " + analysisContext.Item.m_shared.m_name);
                analysisContext.DisplayImpediments.Add("No recipe to reclaim " + analysisContext.Item.m_shared.m_name);
            }
            return analysisContext.RecyclingImpediments.Count == 0;
        }

        public static void DoInventoryChanges(RecyclingAnalysisContext analysisContext, Inventory inventory, Player player, bool ignoreContainers) {
            if (!inventory.RemoveItem(analysisContext.Item, analysisContext.Recipe.m_amount)) return;
            GamePatches.Utils.Refund(analysisContext.Recipe, 1, inventory);
        }
    }
}

namespace Recycle_N_Reclaim.GamePatches {
    public static class Utils {
        /// <summary>Deletes the items and gives back the resources of the crafts they stand for.</summary>
        public static void InventoryRecycleItem(ItemDrop.ItemData item, int amount, Inventory inventory, InventoryGui gui, GameObject gameObject) {
            if (!inventory.RemoveItem(item, amount) || ObjectDB.instance.GetRecipe(item) == null) return;
            int crafts = amount / Math.Max(1, ObjectDB.instance.GetRecipe(item).m_amount);
            Refund(ObjectDB.instance.GetRecipe(item), crafts, inventory);
        }

        internal static void Refund(Recipe recipe, int crafts, Inventory inventory) {
            foreach (Piece.Requirement requirement in recipe.m_resources) {
                if (crafts <= 0 || !requirement.m_resItem || !requirement.m_recover) continue;
                ItemDrop.ItemData resource = requirement.m_resItem.m_itemData.Clone();
                resource.m_stack = requirement.m_amount * crafts;
                inventory.AddItem(resource);
            }
        }
    }
}
