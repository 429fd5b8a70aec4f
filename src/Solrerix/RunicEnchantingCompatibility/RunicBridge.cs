/*
 * Binds members of two separately loaded assemblies through reflection, then uses them to preview
 * and pull crafting materials from the player's backpack and nearby containers. The constructor
 * resolves every member up front, so a missing or ambiguous member throws during construction
 * instead of partway through a transfer. Pull plans which stacks cover the missing cost. Transfer
 * rehearses each planned move on shadow copies of every inventory involved and records a
 * serialized checkpoint after each one. The deferred live moves are then handed to
 * CheckedTransfer.Run with callbacks that validate endpoints, confirm delivery, roll endpoints
 * back and block them, and RecoveryRecord reports the blocked endpoints afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace Solrerix.RunicEnchantingCompatibility;
internal sealed class RunicBridge
{
    /// <summary>
    /// Includes non-public and static members, because the bound members are looked up regardless
    /// of their visibility.
    /// </summary>
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static |
        BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Assigned once in the constructor. Most are invoked with a null target; previewCount, stateAt
    /// and shadow are instance methods, invoked on objects returned by other bound calls.
    /// </summary>
    private readonly MethodInfo query;
    private readonly MethodInfo eligible;
    private readonly MethodInfo readPreview;
    private readonly MethodInfo previewCount;
    private readonly MethodInfo resourceId;
    private readonly MethodInfo begin;
    private readonly MethodInfo acquire;
    private readonly MethodInfo move;
    private readonly MethodInfo restore;
    private readonly MethodInfo save;
    private readonly MethodInfo protect;
    private readonly MethodInfo stateAt;
    private readonly MethodInfo isBlocked;
    private readonly MethodInfo block;
    private readonly MethodInfo captureAuthority;
    private readonly MethodInfo sameItem;
    private readonly ConstructorInfo snapshot;
    /// <summary>
    /// Optional. While it is null, Preview and Pull skip the backpack and use only containers.
    /// </summary>
    private BackpackAccess backpack;
    internal void SetBackpack(BackpackAccess access) => backpack = access;
    private readonly MethodInfo shadow;
    private readonly PropertyInfo range, candidates, returned, initialized, enabled, crafting,
        wardAccess, storageEnabled;
    /// <summary>
    /// By default every slot counts as ordinary, so EquivalentToOriginal accepts any change to the
    /// carried inventory until SetSlotPolicy replaces this.
    /// </summary>
    private Func<int, int, bool> ordinarySlot = (_, _) => true;
    /// <summary>
    /// Stays null until the blocking callback in Transfer runs, so RecoveryRecord returns null
    /// before then.
    /// </summary>
    private List<TransferEndpoint> recoveryEndpoints;

    /// <summary>
    /// Single throws when no overload or more than one overload has this name and parameter count,
    /// so an ambiguous binding fails here.
    /// </summary>
    private static MethodInfo Method(Type t, string name, int args) =>
        t.GetMethods(All).Single(m => m.Name == name && m.GetParameters().Length == args);

    private static PropertyInfo Property(Type t, string name) =>
        t.GetProperty(name, All) ?? throw new MissingMemberException(t.FullName, name);

    private static object Call(MethodInfo m, object target, params object[] args) =>
        m.Invoke(target, args);

    private static bool Flag(PropertyInfo f) => ((ConfigEntry<bool>)f.GetValue(null)).Value;

    internal RunicBridge(Assembly craftingAssembly, Assembly storageAssembly)
    {
        query = Method(Runic("Integration.ContainerSpatialIndex", craftingAssembly), "Query", 3);
        eligible = Method(Runic("Integration.ContainerQueryRuntime", craftingAssembly), "IsEligibleContainer", 6);
        readPreview = Method(Runic("Integration.ValheimReflection", craftingAssembly), "TryReadContainerInventory", 2);
        previewCount = Method(Runic("Integration.PreviewMaterialCounts", craftingAssembly), "Count", 1);
        // Bound by its exact parameter type rather than by parameter count.
        resourceId = Runic("Integration.ValheimReflection", craftingAssembly)
            .GetMethod("ResourceId", All, null, new[] { typeof(ItemDrop.ItemData) }, null)
            ?? throw new MissingMethodException("Material identity method unavailable.");
        range = Property(Runic("Configuration", craftingAssembly), "SafeRangeCap");
        candidates = Property(Runic("Configuration", craftingAssembly), "SafeMaximumCandidates");
        returned = Property(Runic("Configuration", craftingAssembly), "SafeMaximumReturned");
        initialized = Property(Runic("Integration.CraftingRuntime", craftingAssembly), "IsInitialized");
        enabled = Property(Runic("Configuration", craftingAssembly), "Enabled");
        crafting = Property(Runic("Configuration", craftingAssembly), "CraftFromContainers");
        wardAccess = Property(Runic("Configuration", craftingAssembly), "RequireWardAccess");
        storageEnabled = Property(Storage("PluginConfig", storageAssembly), "Enabled");
        begin = Method(Storage("Runtime.StorageActions", storageAssembly), "TryBeginMutation", 4);
        acquire = Method(Storage("Runtime.StorageContainerAuthority", storageAssembly), "TryGetSynchronizedServerInventory", 2);
        move = Method(Storage("Runtime.ValheimContainerService", storageAssembly), "MoveUpTo", 9);
        restore = Method(Storage("Runtime.ValheimContainerService", storageAssembly), "RestoreInventory", 4);
        // MutationGate sits outside the RunicStorage namespace, so it is looked up by its full
        // name instead of through Storage.
        isBlocked = Method(storageAssembly.GetType("RunicAutomation.MutationGate", true), "IsBlocked", 1);
        block = Method(storageAssembly.GetType("RunicAutomation.MutationGate", true), "Block", 1);
        captureAuthority = Method(Storage("Runtime.StorageContainerAuthority", storageAssembly), "CaptureAuthority", 1);
        sameItem = Method(Storage("Runtime.ValheimContainerService", storageAssembly), "CanMergeExact", 2);
        save = Method(Storage("Runtime.ValheimContainerService", storageAssembly), "SaveInventory", 1);
        // TryCapture is generic and is closed over ItemData before it is stored.
        protect = Method(Storage("Engine.StorageItemProtection", storageAssembly), "TryCapture", 4).MakeGenericMethod(typeof(ItemDrop.ItemData));
        stateAt = Method(Storage("Engine.StorageProtectionSnapshot", storageAssembly), "StateAt", 1);
        snapshot = Storage("Runtime.StorageInventorySnapshot", storageAssembly).GetConstructor(All, null, new[] { typeof(Inventory) }, null) ?? throw new MissingMethodException("Exact inventory snapshot unavailable.");
        shadow = Method(snapshot.DeclaringType, "CreateShadow", 0);
    }
    /// <summary>
    /// The &amp;&amp; chain short-circuits, so IsInitialized is read only when all three
    /// configuration flags are true.
    /// </summary>
    internal bool Enabled => Flag(enabled) && Flag(crafting)
        && Flag(storageEnabled) && (bool)initialized.GetValue(null);

    /// <summary>
    /// When RequireWardAccess is off, the ward check is skipped entirely.
    /// </summary>
    internal bool AllowsTable(Vector3 position) => !Flag(wardAccess)
        || PrivateArea.CheckAccess(position, 0f, false, false);

    internal string Resource(ItemDrop.ItemData item) => (string)Call(resourceId, null, item);

    private float Radius => (float)range.GetValue(null);

    private bool Eligible(Container chest, Player player, bool writable) => (bool)Call(
        eligible, null, chest, player, player.transform.position, Radius, null, writable);

    /// <summary>
    /// The query is bounded by SafeMaximumCandidates. The loop stops once SafeMaximumReturned
    /// eligible chests are collected, so with a cap of 3, later eligible chests are ignored.
    /// </summary>
    private List<Container> Nearby(Player player, bool writable)
    {
        var result = new List<Container>();
        foreach (Container chest in (System.Collections.IEnumerable)Call(
            query, null, player.transform.position, Radius,
            (int)candidates.GetValue(null)))
        {
            if (result.Count >= (int)returned.GetValue(null)) break;
            if (Eligible(chest, player, writable)) result.Add(chest);
        }
        return result;
    }

    /// <summary>
    /// The argument array carries the out parameter, so the inventory is read back from
    /// arguments[1] after the call. A failed call yields null.
    /// </summary>
    private Inventory Acquire(Container chest)
    {
        var arguments = new object[] { chest, null };
        if (!(bool)Call(acquire, null, arguments)) return null;
        return arguments[1] as Inventory;
    }

    private string Serialized(Inventory inventory) => ((ZPackage)Call(save, null, inventory)).GetBase64();

    /// <summary>
    /// Every cost name starts at 0. ToDictionary throws if two costs share a name. Example: amount
    /// 10, backpack 4, one chest previewing 9 gives Min(10, 4 + 9) = 10.
    /// </summary>
    internal Dictionary<string, int> Preview(Player player, List<Cost> costs)
    {
        var result = costs.ToDictionary(c => c.Name,
            _ => 0, StringComparer.Ordinal);
        BackpackAccess.Endpoint bag = backpack?.Current(player);
        if (bag != null)
            foreach (Cost cost in costs)
                result[cost.Name] = Math.Min(cost.Amount, Usable(bag.Inventory)
                    .Where(i => i.m_shared.m_name == cost.Name
                        && Resource(i) == cost.Resource).Sum(i => i.m_stack));
        foreach (Container chest in Nearby(player, false))
        {
            var arguments = new object[] { chest, null };
            if (!(bool)Call(readPreview, null, arguments)) continue;
            // Negative preview counts are clamped to 0, and the sum is taken in long before
            // capping at Amount, so the addition cannot overflow int.
            foreach (Cost cost in costs)
                result[cost.Name] = (int)Math.Min(cost.Amount,
                    (long)result[cost.Name] + Math.Max(0, (int)Call(previewCount, arguments[1], cost.Resource)));
        }
        return result;
    }

    private int Move(Inventory source, Inventory destination, ItemDrop.ItemData item,
        int quantity, Player player, object lease, Container chest)
    {
        // The fifth and ninth arguments are passed as null; the player is null in shadow
        // rehearsals.
        var arguments = new object[] { source, destination, item, quantity,
            null, player, lease, chest, null };
        return (int)Call(move, null, arguments);
    }

    /// <summary>
    /// A chest source stays valid only while it is still writable-eligible and authority still
    /// hands back the very same Inventory instance.
    /// </summary>
    private bool Valid(Source source, Player player)
    {
        if (source.Bag != null) return source.Bag.Valid();
        return Eligible(source.Chest, player, true)
            && ReferenceEquals(Acquire(source.Chest), source.Inventory);
    }


    private List<ItemDrop.ItemData> Usable(Inventory inventory)
    {
        // Items are ordered by row, then column, so index i lines up with the protection snapshot
        // queried through stateAt.
        var items = inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
        var protection = new object[] { items, null, null, true };
        // More than 1024 items, or a failed capture, makes the source contribute nothing instead
        // of failing the pull.
        if (items.Count > 1024 || !(bool)Call(protect, null, protection))
            return new List<ItemDrop.ItemData>();
        var result = new List<ItemDrop.ItemData>();
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData item = items[i];
            // Skips null, empty, equipped, quest and lower-world-level items, and any item whose
            // protection state is 2.
            if (item?.m_shared != null && item.m_stack > 0 && !item.m_equipped
                && !item.m_shared.m_questItem
                && item.m_worldLevel >= Game.m_worldLevel
                && Convert.ToInt32(Call(stateAt, protection[1], i))
                    != 2) result.Add(item);
        }
        return result;
    }
    internal bool Pull(Player player, List<Cost> costs, out string reason)
    {
        // Failures below return this default message.
        reason = "Nearby materials are unavailable or busy. Close any open chests and try again.";
        var missing = Rules.Missing(costs, n => player.GetInventory().CountItems(n));
        // Nothing is missing, so no mutation gate is opened.
        if (missing.Count == 0) return true;
        var gate = new object[] { "Drying rack materials", null, null, true };
        if (!(bool)Call(begin, null, gate)) return false;
        // The lease from the gate is disposed when Pull returns, whichever path it takes.
        using var lease = (IDisposable)gate[2];
        // The gate must belong to this player, or nothing is touched.
        if ((Player)gate[1] != player) return false;
        var sources = new List<Source>();
        BackpackAccess.Endpoint bag = backpack?.Current(player);
        if (bag != null) sources.Add(new Source { Bag = bag, Inventory = bag.Inventory, Items = Usable(bag.Inventory) });
        foreach (Container chest in Nearby(player, true))
        {
            Inventory inventory = Acquire(chest);
            // Skips a chest whose authoritative inventory is the player's own or holds more than
            // 1024 items.
            if (inventory == null || ReferenceEquals(inventory, player.GetInventory())
                || inventory.GetAllItems().Count > 1024) continue;
            sources.Add(new Source { Chest = chest, Inventory = inventory, Items = Usable(inventory) });
        }
        var plan = new List<Line>();
        // Greedy plan in source order: backpack first, then chests in Nearby order, with items in
        // Usable order. Example: needing 5 with a backpack stack of 3 and a chest stack of 4 gives
        // lines of 3 and 2.
        foreach (Cost cost in missing)
        {
            int remaining = cost.Amount;
            foreach (Source source in sources)
                foreach (ItemDrop.ItemData item in source.Items)
                {
                    if (remaining <= 0) break;
                    if (item.m_shared.m_name != cost.Name || Resource(item) != cost.Resource) continue;
                    int moved = Math.Min(remaining, item.m_stack);
                    plan.Add(new Line { Source = source, Item = item, Quantity = moved });
                    remaining -= moved;
                }
            // The cost cannot be covered, so the pull fails before any move.
            if (remaining > 0) return false;
        }
        if (plan.Count > 1024)
        {
            reason = "Too many material stacks for one upgrade.";
            return false;
        }
        return Transfer(player, lease, plan, costs, out reason);
    }

    private bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        // Resource, durability, equipped and picked-up state, and crafter name (null read as
        // empty) must all match before the storage-side exact-merge check is consulted.
        if (a == null || b == null || !string.Equals(Resource(a), Resource(b), StringComparison.Ordinal)
            || !a.m_durability.Equals(b.m_durability) || a.m_equipped != b.m_equipped
            || a.m_pickedUp != b.m_pickedUp
            || !string.Equals(a.m_crafterName ?? string.Empty, b.m_crafterName ?? string.Empty,
                StringComparison.Ordinal)) return false;
        return (bool)Call(sameItem, null, a, b);
    }

    private object Restore(Inventory inventory, object backup, Player player, object lease)
    {
        // Once an inventory is blocked, rollback refuses to touch it and throws.
        if ((bool)Call(isBlocked, null, inventory))
            throw new InvalidOperationException(
                "Runic marked this inventory for recovery; automatic rollback is blocked.");
        return Call(restore, null, inventory, backup, player, lease);
    }

    internal void SetSlotPolicy(Func<int, int, bool> policy)
        => ordinarySlot = policy ?? throw new ArgumentNullException(nameof(policy));

    internal string RecoveryRecord()
    {
        if (recoveryEndpoints == null) return null;
        // Each endpoint yields its name, "before", its serialized snapshot shadow, "current", then
        // its serialized live inventory, all newline-separated.
        return string.Join("\n", recoveryEndpoints.Select(e => e.Name + "\nbefore\n"
            + Serialized((Inventory)Call(shadow, e.Before)) + "\ncurrent\n"
            + Serialized(e.Live)));
    }

    /// <summary>
    /// Exactly one of Chest or Bag is set, depending on where the items live.
    /// </summary>
    private sealed class Source
    {
        internal Container Chest;
        internal Inventory Inventory;
        internal List<ItemDrop.ItemData> Items;
        internal BackpackAccess.Endpoint Bag;
    }

    private sealed class Line
    {
        internal Source Source;
        internal ItemDrop.ItemData Item;
        internal int Quantity;
    }

    /// <summary>
    /// Pairs a live inventory with a shadow copy used for rehearsal, a snapshot taken before any
    /// move, and an authority check re-run on every validation.
    /// </summary>
    private sealed class TransferEndpoint
    {
        internal Inventory Live;
        internal Inventory Shadow;
        internal object Before;
        internal Func<bool> Authority;
        internal Source Source;
        internal string Name;
    }

    /// <summary>
    /// Thrown only by shadow rehearsals, so a shortfall returns false before any live inventory
    /// changes.
    /// </summary>
    private sealed class NoCapacityException : Exception { }

    private bool Transfer(Player player, object lease, List<Line> lines,
        List<Cost> costs, out string reason)
    {
        reason = "Keep enough ordinary inventory space for the drying ingredients.";
        var endpoints = new List<TransferEndpoint>();
        Inventory playerInventory = player.GetInventory();

        TransferEndpoint Endpoint(string name, Inventory live, Func<bool> authority,
            Source source = null)
        {
            // Each live inventory needs exactly one shadow and one snapshot, and the checkpoints
            // rely on that one-to-one order.
            if (endpoints.Any(e => ReferenceEquals(e.Live, live)))
                throw new InvalidOperationException("Duplicate transfer inventory.");
            object before = snapshot.Invoke(new object[] { live });
            var endpoint = new TransferEndpoint {
                Name = name, Live = live, Before = before,
                Shadow = (Inventory)Call(shadow, before), Authority = authority,
                Source = source
            };
            endpoints.Add(endpoint);
            return endpoint;
        }

        TransferEndpoint carried = Endpoint("player", playerInventory,
            () => player == Player.m_localPlayer
                && player.IsOwner()
                && ReferenceEquals(player.GetInventory(), playerInventory));

        var sourceEndpoints = new Dictionary<Source, TransferEndpoint>();
        foreach (Source source in lines.Select(l => l.Source).Distinct())
        {
            // A chest's authority delegate is captured now and re-checked later; a backpack uses
            // its own Valid check.
            Func<bool> authority = source.Bag == null
                ? (Func<bool>)Call(captureAuthority, null, source.Chest)
                : source.Bag.Valid;
            sourceEndpoints.Add(source, Endpoint("source-" + sourceEndpoints.Count,
                source.Inventory,
                () => authority() && Valid(source, player), source));
        }
        var stagingEndpoints = new Dictionary<Line, TransferEndpoint>();
        foreach (Line line in lines.Where(l => l.Source.Bag != null))
        {
            // Backpack lines pass through staging in stack-sized groups. Example: quantity 25 with
            // max stack 10 gives 24 / 10 + 1 = 3 groups, and (3 + 7) / 8 = 1 row of 8 slots. Max
            // guards against a zero max stack.
            int groups = checked(((line.Quantity - 1) / Math.Max(
                1, line.Item.m_shared.m_maxStackSize)) + 1);
            if (groups > 1024)
                throw new NotSupportedException("Transfer staging limit exceeded.");
            stagingEndpoints.Add(line, Endpoint("staging-" + stagingEndpoints.Count,
                new Inventory("Compatibility material staging", null, 8, (groups + 7) / 8),
                () => true));
        }

        var steps = new List<Action>();
        // Each checkpoint is an array aligned with the order of endpoints; the first records every
        // shadow before any move.
        var checkpoints = new List<string[]> { Snapshot() };
        long checkpointCharacters = checkpoints[0].Sum(s => (long)s.Length);

        string[] Snapshot() => endpoints.Select(e => Serialized(e.Shadow)).ToArray();

        // Throws if any endpoint lost authority or was blocked; otherwise it returns the live
        // states in checkpoint order for comparison.
        string[] Validate()
        {
            foreach (TransferEndpoint endpoint in endpoints)
            {
                if (!endpoint.Authority() || (bool)Call(isBlocked, null, endpoint.Live))
                    throw new InvalidOperationException(
                        "Drying endpoint ownership changed or requires recovery: " + endpoint.Name);
            }
            return endpoints.Select(e => Serialized(e.Live)).ToArray();
        }

        // Refreshes the backpack's copy inside the carried shadow, because moving out of a
        // backpack changes the item that holds its contents.
        void UpdateSourceLink(TransferEndpoint endpoint)
            => endpoint.Source?.Bag?.UpdateShadowParent(carried.Shadow, endpoint.Shadow,
                Serialized(endpoint.Shadow));

        // The projection mutates shadows immediately, while the live action is only queued. The
        // limits bound both step count and total checkpoint text, which starts with the initial
        // snapshot.
        void Step(Action project, Action execute)
        {
            project();
            string[] expected = Snapshot();
            checkpointCharacters += expected.Sum(s => (long)s.Length);
            if (steps.Count >= 1024 || checkpointCharacters > 16 * 1024 * 1024)
                throw new NotSupportedException("Drying transfer exceeds the bounded recovery-plan size.");
            checkpoints.Add(expected);
            steps.Add(execute);
        }

        // Only items present in the carried shadow are checked. Any slot that differs from the
        // pre-line copy must be one the slot policy calls ordinary.
        bool EquivalentToOriginal(Inventory before)
        {
            foreach (ItemDrop.ItemData item in carried.Shadow.GetAllItems())
            {
                ItemDrop.ItemData original = before.GetItemAt(item.m_gridPos.x, item.m_gridPos.y);
                if (original == null || !Same(item, original) || item.m_stack != original.m_stack)
                {
                    if (!ordinarySlot(item.m_gridPos.x, item.m_gridPos.y)) return false;
                }
            }
            return true;
        }

        try
        {
            foreach (Line line in lines)
            {
                TransferEndpoint source = sourceEndpoints[line.Source];
                // Copy of the carried shadow before this line's moves, used by
                // EquivalentToOriginal.
                Inventory before = (Inventory)Call(shadow, snapshot.Invoke(new object[] { carried.Shadow }));
                void OneMove(TransferEndpoint from, TransferEndpoint to, ItemDrop.ItemData original,
                    int amount, Container chest)
                {
                    // The slot position, not the item object, locates the stack, because shadow
                    // and live inventories hold different item instances.
                    Vector2i position = original.m_gridPos;
                    Step(() =>
                    {
                        if (Move(from.Shadow, to.Shadow, from.Shadow.GetItemAt(position.x, position.y),
                            amount, null, lease, chest) != amount)
                            throw new NoCapacityException();
                        UpdateSourceLink(from);
                    }, () =>
                    {
                        if (Move(from.Live, to.Live, from.Live.GetItemAt(position.x, position.y),
                            amount, player, lease, chest) != amount)
                            throw new InvalidOperationException(
                                "Material transfer was incomplete.");
                        // After a live move out of a backpack, its new contents are persisted at
                        // once.
                        from.Source?.Bag?.Persist(Serialized(from.Live));
                    });
                }
                if (stagingEndpoints.TryGetValue(line, out TransferEndpoint staging))
                {
                    OneMove(source, staging, line.Item, line.Quantity, null);
                    // Retaken after filling staging, because that move rewrites the backpack item's
                    // saved contents in the player's inventory; only the moves below are checked.
                    before = (Inventory)Call(shadow, snapshot.Invoke(new object[] { carried.Shadow }));
                    // Copied to an array because each rehearsed move removes items from the
                    // staging shadow being enumerated.
                    foreach (ItemDrop.ItemData batch in staging.Shadow.GetAllItems().ToArray())
                        OneMove(staging, carried, batch, batch.m_stack, null);
                }
                else OneMove(source, carried, line.Item, line.Quantity, line.Source.Chest);
                // No live step has run yet, so rejecting here leaves every inventory untouched.
                if (!EquivalentToOriginal(before)) return false;
            }
        }
        catch (NoCapacityException)
        {
            return false;
        }
        CheckedTransfer.Run(steps, checkpoints, Validate, () =>
        {
            // Confirms the player now holds the full original cost, not just the missing part.
            List<Cost> remaining = Rules.Missing(costs, n => playerInventory.CountItems(n));
            if (remaining.Count != 0)
                throw new InvalidOperationException("The complete drying cost was not delivered.");
        }, current =>
        {
            CheckedTransfer.Match(Validate(), current);
            foreach (TransferEndpoint endpoint in endpoints)
                endpoint.Shadow = (Inventory)Call(shadow,
                    snapshot.Invoke(new object[] { endpoint.Live }));
            foreach (TransferEndpoint endpoint in endpoints.Where(e => !ReferenceEquals(e, carried))
                .OrderBy(e => e.Source?.Bag != null ? 1 : 0)
                .Concat(new[] { carried }))
            {
                CheckedTransfer.Match(Validate(), current);
                endpoint.Shadow = (Inventory)Call(shadow, endpoint.Before);
                UpdateSourceLink(endpoint);
                string[] expected = Snapshot();
                // Restores only an endpoint whose rollback actually changes the expected state,
                // then checks live matches it before moving on.
                if (!current.SequenceEqual(expected, StringComparer.Ordinal))
                {
                    Restore(endpoint.Live, endpoint.Before, player, lease);
                    endpoint.Source?.Bag?.Persist(Serialized(endpoint.Live));
                    CheckedTransfer.Match(Validate(), expected);
                    current = expected;
                }
            }
        }, () =>
        {
            // Keeps the endpoints for RecoveryRecord and blocks every live inventory, which makes
            // later Restore calls throw.
            recoveryEndpoints = endpoints;
            foreach (TransferEndpoint endpoint in endpoints) Call(block, null, endpoint.Live);
        });
        reason = "";
        return true;
    }


    /// <summary>
    /// GetType is called with throwOnError true, so a missing type throws instead of returning
    /// null.
    /// </summary>
    private static Type Runic(string suffix, Assembly crafting)
        => crafting.GetType("RunicCrafting." + suffix, true);
    private static Type Storage(string suffix, Assembly storage)
        => storage.GetType("RunicStorage." + suffix, true);
}
