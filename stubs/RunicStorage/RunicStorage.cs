// Stand-in for the Runic storage mod: its switch, the local player's mutation lease, chest
// authority, item moves, inventory snapshots and restore, item protection and the mutation gate.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RunicStorage {
    [BepInPlugin("chazman.RunicStorage", "RunicStorage", "1.0.0")]
    public class RunicStoragePlugin : BaseUnityPlugin {
        private void Awake() => PluginConfig.Enabled = Config.Bind("General", "Enabled", true, "Turns the mod on.");
    }

    public static class PluginConfig {
        public static ConfigEntry<bool> Enabled { get; internal set; }
    }
}

namespace RunicStorage.Runtime {
    public static class StorageActions {
        private static Lease current;

        private sealed class Lease : IDisposable {
            public void Dispose() { if (current == this) current = null; }
        }

        /// <summary>One lease at a time, for the local player; released on dispose.</summary>
        public static bool TryBeginMutation(string purpose, out Player owner, out IDisposable lease, bool localPlayerOnly) {
            owner = Player.m_localPlayer;
            lease = current == null && owner ? current = new Lease() : null;
            return lease != null;
        }
    }

    public static class StorageContainerAuthority {
        public static bool TryGetSynchronizedServerInventory(Container container, out Inventory inventory) {
            inventory = container ? container.GetInventory() : null;
            return inventory != null;
        }

        /// <summary>Holds while the chest lives and keeps the inventory it had.</summary>
        public static Func<bool> CaptureAuthority(Container container) {
            Inventory inventory = container.GetInventory();
            return () => container && container.GetInventory() == inventory;
        }
    }

    public sealed class StorageInventorySnapshot {
        private readonly int width, height;
        private readonly List<ItemDrop.ItemData> items;

        public StorageInventorySnapshot(Inventory inventory) {
            width = inventory.GetWidth();
            height = inventory.GetHeight();
            items = inventory.GetAllItems().Select(i => i.Clone()).ToList();
        }

        public Inventory CreateShadow() {
            var shadow = new Inventory("Shadow", null, width, height);
            RestoreInto(shadow);
            return shadow;
        }

        internal void RestoreInto(Inventory inventory) {
            inventory.GetAllItems().Clear();
            inventory.GetAllItems().AddRange(items.Select(i => i.Clone()));
        }
    }

    public static class ValheimContainerService {
        /// <summary>Moves up to the quantity of one item; returns how many moved, 0 when there is no room.</summary>
        public static int MoveUpTo(Inventory from, Inventory to, ItemDrop.ItemData item, int quantity, Vector2i? slot, Player player, IDisposable lease, Container container, out string failure) {
            failure = null;
            int amount = item == null || !from.GetAllItems().Contains(item) ? 0 : Math.Min(Math.Min(quantity, item.m_stack), to.Room(item));
            if (amount <= 0) { failure = "no room"; return 0; }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            to.AddItem(part);
            from.RemoveItem(item, amount);
            return amount;
        }

        public static object RestoreInventory(Inventory inventory, StorageInventorySnapshot snapshot, Player player, IDisposable lease) {
            snapshot.RestoreInto(inventory);
            return inventory;
        }

        public static bool CanMergeExact(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality
            && a.m_worldLevel == b.m_worldLevel && a.m_customData.Count == b.m_customData.Count && !a.m_customData.Except(b.m_customData).Any();

        public static ZPackage SaveInventory(Inventory inventory) {
            var package = new ZPackage();
            inventory.Save(package);
            return package;
        }
    }
}

namespace RunicStorage.Engine {
    public sealed class StorageProtectionSnapshot {
        private readonly int[] states;
        internal StorageProtectionSnapshot(int[] states) { this.states = states; }
        /// <summary>0 free, 2 protected.</summary>
        public int StateAt(int index) => states[index];
    }

    public static class StorageItemProtection {
        /// <summary>An item the player marked with the custom data key "runic.protected" is protected.</summary>
        public static bool TryCapture<T>(IReadOnlyList<T> items, out StorageProtectionSnapshot snapshot, out string failure, bool requireExact) where T : ItemDrop.ItemData {
            snapshot = new StorageProtectionSnapshot(items.Select(i => i.m_customData.ContainsKey("runic.protected") ? 2 : 0).ToArray());
            failure = null;
            return true;
        }
    }
}

namespace RunicAutomation {
    public static class MutationGate {
        private static readonly HashSet<Inventory> blocked = new HashSet<Inventory>();
        public static void Block(Inventory inventory) => blocked.Add(inventory);
        public static bool IsBlocked(Inventory inventory) => blocked.Contains(inventory);
    }
}
