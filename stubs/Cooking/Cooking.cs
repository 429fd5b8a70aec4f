// Stand-in for the cooking content mod: its drying rack, which dries carried items in slots, and
// its shader replacement for queued prefabs.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace CookingAdditions {
    [BepInPlugin("blacks7ar.CookingAdditions", "CookingAdditions", "1.3.3")]
    public class CookingAdditionsPlugin : BaseUnityPlugin { }
}

namespace CookingAdditions.Functions {
    public class DryingStation : MonoBehaviour {
        /// <summary>The weather, as the host sets it.</summary>
        public static bool s_raining;
        public List<ItemConversion> m_conversions = new List<ItemConversion>();
        public ZNetView m_nview;
        public int m_slots = 2;
        private readonly List<(ItemConversion Conversion, float DoneAt)> drying = new List<(ItemConversion, float)>();

        public class ItemConversion {
            public ItemDrop m_from, m_to;
            public float m_cookTime = 60f;
        }

        public bool HaveDoneItem() => drying.Any(slot => Time.realtimeSinceStartup >= slot.DoneAt);
        public int GetFreeSlot() => drying.Count < m_slots ? drying.Count : -1;
        public ItemDrop.ItemData FindCookableItem(Inventory inventory) => m_conversions.Select(c => inventory.GetAllItems().FirstOrDefault(i => c.m_from && i.m_shared.m_name == c.m_from.m_itemData.m_shared.m_name)).FirstOrDefault(i => i != null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsRaining() => s_raining;

        /// <summary>Hands over a finished item, else loads one carried item it can dry into a free slot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnInteract(Humanoid user) {
            var done = drying.FirstOrDefault(slot => Time.realtimeSinceStartup >= slot.DoneAt);
            if (done.Conversion != null) {
                drying.Remove(done);
                return user.GetInventory().AddItem(done.Conversion.m_to.m_itemData.Clone());
            }
            ItemDrop.ItemData item = FindCookableItem(user.GetInventory());
            string refusal = GetFreeSlot() < 0 ? "The rack is full." : IsRaining() ? "It is too wet to dry anything." : item == null ? "You have nothing to dry." : null;
            if (refusal != null) { (user as Player)?.Message(MessageHud.MessageType.Center, refusal); return false; }
            user.GetInventory().RemoveItem(item, 1);
            ItemConversion conversion = m_conversions.First(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
            drying.Add((conversion, Time.realtimeSinceStartup + conversion.m_cookTime));
            return true;
        }
    }

    public static class ShaderReplacer {
        private static List<GameObject> GOToSwap = new List<GameObject>();

        /// <summary>Puts the game's loaded piece shader on every material of the queued prefabs.</summary>
        private static void ReplaceShaderPatch() {
            Shader replacement = Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == "Custom/Piece");
            if (!replacement) return;
            foreach (GameObject prefab in GOToSwap.Where(p => p))
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (Material material in renderer.sharedMaterials) material.shader = replacement;
        }
    }
}
