/*
 * Uses reflection on the backpack mod to find the local player's equipped backpack inventory and
 * write material changes back into it, and runs inventory transfers between checked snapshots.
 * BackpackAccess first compares the assembly file's hash, then resolves all the members it uses
 * and fails if any is missing. Current chains checks across the mod's API and backpack component
 * and returns an Endpoint only when they all agree. Endpoint.Valid re-runs Current to detect
 * changes, while Persist and UpdateShadowParent save contents and read them back.
 * CheckedTransfer.Run executes steps between snapshots and on failure restores the starting
 * snapshot or calls quarantine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace Solrerix.RunicEnchantingCompatibility {
/// <summary>Exact AdventureBackpacks gates, provider, item, inventory and persistence checks.</summary>
internal sealed class BackpackAccess {
  internal const string Id = "vapok.mods.adventurebackpacks";
  /// <summary>
  /// Compared with the file's SHA-256 as uppercase hex without dashes, the form the constructor
  /// builds.
  /// </summary>
  internal const string Hash = "DA744EE6988C89B87B9D30382FDFB83A9B236E8E4FBAAE43205C73B752BE82CA";
  private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

  private readonly MethodInfo canCraft, equipped, publicInventory, craftEnabled, isEquipped, getInventory, save, itemData, getComponent;
  private readonly FieldInfo open, loading, emptying, publicParent;
  private readonly PropertyInfo alive, item, key, value;
  /// <summary>
  /// Returns null when no member matches exactly; the constructor checks all such results together
  /// at its end.
  /// </summary>
  private static MethodInfo Method(Type t, string n, Type[] args) => t.GetMethod(n, All, null, args, null);
  private static FieldInfo Field(Type t, string n) => t.GetField(n, All);
  /// <summary>
  /// Walks up base types with DeclaredOnly, so a property declared on a base class is found and the
  /// most derived declaration wins.
  /// </summary>
  private static PropertyInfo Property(Type t, string n) { for (; t != null; t = t.BaseType) { var p = t.GetProperty(n, All | BindingFlags.DeclaredOnly); if (p != null) return p; } return null; }

  internal BackpackAccess(Assembly assembly) {
    // The hash covers the whole file at assembly.Location and is checked before any type lookup; a
    // mismatch throws NotSupportedException.
    using (var file = File.OpenRead(assembly.Location))
    using (var sha = SHA256.Create())
      if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "") != Hash)
        throw new NotSupportedException("Unreviewed AdventureBackpacks binary.");
    var features = assembly.GetType("AdventureBackpacks.Features.CraftFromBackpack", true);
    var api = assembly.GetType("AdventureBackpacks.API.ABAPI", true);
    var component = assembly.GetType("AdventureBackpacks.Components.BackpackComponent", true);
    var itemExtensions = assembly.GetType("Vapok.Common.Managers.ItemExtensions", true);
    var itemInfo = assembly.GetType("Vapok.Common.Managers.ItemInfo", true);
    itemData = Method(itemExtensions, "Data", new[] { typeof(ItemDrop.ItemData) });
    // Picks the one generic Get<T>(string) on ItemInfo and closes it over the component type;
    // Single throws if none or several match.
    getComponent = itemInfo.GetMethods(All).Single(m => m.Name == "Get" && m.IsGenericMethodDefinition && m.GetGenericArguments().Length == 1 && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string)).MakeGenericMethod(component);
    canCraft = Method(features, "CanCraftFromBackpack", new[] { typeof(Player), typeof(Inventory).MakeByRefType() });
    equipped = Method(api, "GetEquippedBackpack", new[] { typeof(Player) });
    publicInventory = Method(api, "TryGetEquippedBackpackInventory", new[] { typeof(Player), typeof(Inventory).MakeByRefType() });
    craftEnabled = Method(api, "IsCraftFromBackpackEnabled", Type.EmptyTypes);
    isEquipped = Method(api, "IsThisBackpackEquipped", new[] { typeof(Player), typeof(ItemDrop.ItemData) });
    // The field is looked up on the underlying type of GetEquippedBackpack's nullable return type.
    publicParent = Field(Nullable.GetUnderlyingType(equipped.ReturnType), "ItemData");
    getInventory = Method(component, "GetInventory", Type.EmptyTypes);
    save = Method(component, "Save", new[] { typeof(Inventory) });
    open = Field(assembly.GetType("AdventureBackpacks.Patches.InventoryGuiPatches", true), "BackpackIsOpen");
    alive = Property(component, "IsAlive");
    loading = Field(component, "IsLoadingInventory");
    emptying = Field(component, "IsEmptyingBackpack");
    item = Property(component, "Item");
    key = Property(component, "CustomDataKey");
    value = Property(component, "Value");
    // Every resolved member is required, so the methods below can invoke them without null checks.
    if (canCraft == null || equipped == null || publicInventory == null || craftEnabled == null || isEquipped == null || publicParent == null ||
        getInventory == null || save == null || open == null || alive == null || loading == null || emptying == null || item == null || key == null || value == null ||
        itemData == null || getComponent == null) throw new MissingMemberException("Backpack material endpoint contract changed.");
  }

  /// <summary>
  /// Returns null unless all checks pass: the local, owned, living, non-teleporting player with the
  /// backpack UI closed; crafting from the backpack allowed and enabled; one and the same inventory
  /// from both out-parameter calls; an equipped parent item held in the player's inventory; and a
  /// live component, not loading or emptying, whose inventory and item match these.
  /// </summary>
  internal Endpoint Current(Player player) {
    if (!player || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.IsTeleporting() || (bool)open.GetValue(null)) return null;
    // Out parameters come back in slot 1 of the argument array, which later comparisons read.
    var backpackArgs = new object[] { player, null };
    if (!(bool)canCraft.Invoke(null, backpackArgs)) return null;
    if (!(bool)craftEnabled.Invoke(null, null)) return null;
    var providerArgs = new object[] { player, null };
    // A reference comparison, so both calls must return the same Inventory object.
    if (!(bool)publicInventory.Invoke(null, providerArgs) || providerArgs[1] != backpackArgs[1]) return null;
    var publicBackpack = equipped.Invoke(null, new object[] { player });
    var parent = publicBackpack == null ? null : publicParent.GetValue(publicBackpack) as ItemDrop.ItemData;
    if (parent == null || !(bool)isEquipped.Invoke(null, new object[] { player, parent }) || !player.GetInventory().GetAllItems().Contains(parent)) return null;
    var info = itemData.Invoke(null, new object[] { parent });
    var bag = getComponent.Invoke(info, new object[] { "" });
    var inventory = providerArgs[1] as Inventory;
    // Rejects the player's own inventory and any inventory holding more than 1024 items.
    if (bag == null || inventory == null || inventory == player.GetInventory() || inventory.GetAllItems().Count > 1024 || !(bool)alive.GetValue(bag) ||
        (bool)loading.GetValue(bag) || (bool)emptying.GetValue(bag) || getInventory.Invoke(bag, null) != inventory || item.GetValue(bag) != parent) return null;
    return new Endpoint(this, player, bag, inventory, parent, (string)key.GetValue(bag));
  }

  internal sealed class Endpoint {
    private readonly BackpackAccess access;
    private readonly Player player;
    private readonly object bag;
    internal readonly Inventory Inventory;
    internal readonly ItemDrop.ItemData Parent;
    internal readonly string Key;

    internal Endpoint(BackpackAccess access, Player player, object bag, Inventory inventory, ItemDrop.ItemData parent, string key) {
      this.access = access; this.player = player; this.bag = bag; Inventory = inventory; Parent = parent; Key = key;
    }
    /// <summary>
    /// Valid only when a fresh Current returns the same component, inventory and parent by
    /// reference and an equal key string.
    /// </summary>
    internal bool Valid() { var fresh = access.Current(player); return fresh != null && fresh.bag == bag && fresh.Inventory == Inventory && fresh.Parent == Parent && fresh.Key == Key; }
    /// <summary>
    /// Re-validates, saves the live inventory through the component, then requires both the
    /// component's Value and the parent's custom data under Key to equal expected; any mismatch
    /// throws.
    /// </summary>
    internal void Persist(string expected) {
      if (!Valid()) throw new InvalidOperationException("Equipped backpack changed during transfer.");
      access.save.Invoke(bag, new object[] { Inventory });
      if ((string)access.value.GetValue(bag) != expected || !Parent.m_customData.TryGetValue(Key, out var actual) || actual != expected)
        throw new InvalidOperationException("Backpack material changes did not persist exactly.");
    }

    /// <summary>
    /// The item at the parent's grid position in the staged inventory must be a different object
    /// with the same drop prefab and quality, and its component must be distinct from the live one,
    /// point at that item, share the key and not hold the live inventory; contents is then saved
    /// into it and read back.
    /// </summary>
    internal void UpdateShadowParent(Inventory shadow, Inventory contents, string expected) {
      var actualParent = shadow.GetItemAt(Parent.m_gridPos.x, Parent.m_gridPos.y);
      if (shadow == player.GetInventory() || contents == Inventory || actualParent == null || actualParent == Parent ||
          actualParent.m_dropPrefab != Parent.m_dropPrefab || actualParent.m_quality != Parent.m_quality)
        throw new InvalidOperationException("Backpack parent moved in the staged inventory.");
      var info = access.itemData.Invoke(null, new object[] { actualParent });
      var component = access.getComponent.Invoke(info, new object[] { "" });
      if (component == null || component == bag || access.item.GetValue(component) != actualParent || (string)access.key.GetValue(component) != Key || access.getInventory.Invoke(component, null) == Inventory)
        throw new InvalidOperationException("Backpack shadow component is not isolated from the live item.");
      access.save.Invoke(component, new object[] { contents });
      if (access.getInventory.Invoke(component, null) != contents || (string)access.value.GetValue(component) != expected || !actualParent.m_customData.TryGetValue(Key, out var persisted) || persisted != expected)
        throw new InvalidOperationException("Backpack shadow component did not retain the projected contents.");
    }
  }
}

internal static class CheckedTransfer {
  /// <summary>
  /// Compares element by element with ordinal equality, so order matters.
  /// </summary>
  internal static void Match(string[] actual, string[] expected) { if (!actual.SequenceEqual(expected, StringComparer.Ordinal)) throw new InvalidOperationException("Inventory changed outside the planned material transfer."); }

  /// <summary>
  /// checkpoints[i] is the expected state before steps[i] and checkpoints[i + 1] the state after,
  /// so two steps need three checkpoints.
  /// </summary>
  internal static void Run(IReadOnlyList<Action> steps, IReadOnlyList<string[]> checkpoints, Func<string[]> read, Action verify, Action<string[]> recover, Action quarantine) {
    if (checkpoints.Count != steps.Count + 1) throw new ArgumentException("Incomplete transfer plan.");
    Match(read(), checkpoints[0]);
    // Counts steps started; checkpoints 0 to recorded are the states that may legitimately exist
    // after a failure.
    var recorded = 0;
    try {
      // recorded is set before the step runs, so if step 1 throws partway, checkpoints 0, 1 and 2
      // are all recognized during recovery.
      for (var i = 0; i < steps.Count; i++) { Match(read(), checkpoints[i]); recorded = i + 1; steps[i](); Match(read(), checkpoints[i + 1]); }
      verify(); Match(read(), checkpoints[checkpoints.Count - 1]);
    } catch (Exception error) {
      var errors = new List<Exception> { error };
      try {
        var current = read();
        // An unrecognized current state is never overwritten; the exception sends control to
        // quarantine instead.
        if (!checkpoints.Take(recorded + 1).Any(c => current.SequenceEqual(c, StringComparer.Ordinal)))
          throw new InvalidOperationException("Recovery would overwrite an unrecognized inventory change; nothing restored.");
        // recover runs only when the state differs from the start, and its result must then read
        // back as checkpoints[0].
        if (!current.SequenceEqual(checkpoints[0], StringComparer.Ordinal)) recover(current);
        Match(read(), checkpoints[0]);
      }
      catch (Exception second) { errors.Add(second); try { quarantine(); } catch (Exception third) { errors.Add(third); } }
      // Always rethrows; a single collected error means the original state was verified, more than
      // one means it was not.
      throw new AggregateException(errors.Count == 1 ? "Material transfer stopped; original inventories verified. No automatic retry." : "Material transfer stopped; recovery required. Unknown contents preserved. No automatic retry.", errors);
    }
  }
}
}
