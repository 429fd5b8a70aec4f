/*
 * Hooks a drying-station type from another loaded assembly through reflection and Harmony. It can
 * force the station's rain check to report dry weather. Before the station's interact handler
 * runs, it can pull one missing input material through the bridge. Install calls Bind to resolve
 * the private members, stores the bridge, then patches both methods, undoing its own patches if
 * either patch throws. A busy flag blocks reentrant calls, and any exception sets faulted, after
 * which Interact always defers to the original handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Solrerix.RunicEnchantingCompatibility;
namespace CookingCompatibility;
internal static class DryingAdapter
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private static MethodInfo done;
    private static MethodInfo find;
    private static MethodInfo free;
    private static MethodInfo raining;
    private static FieldInfo conversions;
    private static FieldInfo from;
    private static FieldInfo view;
    private static FieldInfo distance;
    private static RunicBridge materials;
    private static bool busy;
    private static bool faulted;
    private static MethodInfo Method(Type t, string n, Type[] args = null)
    {
        // Without argument types, Single throws if zero or several declared methods share the
        // name. With argument types, GetMethod returns null on no match, which Bind's check
        // catches.
        return args == null ? t.GetMethods(All | BindingFlags.DeclaredOnly).Single(m => m.Name == n) : t.GetMethod(n, All | BindingFlags.DeclaredOnly, null, args, null);
    }
    internal static void Bind(Assembly cooking)
    {
        Type station = cooking.GetType("CookingAdditions.Functions.DryingStation", true);
        done = Method(station, "HaveDoneItem");
        find = Method(station, "FindCookableItem", new[] { typeof(Inventory) });
        free = Method(station, "GetFreeSlot");
        raining = Method(station, "IsRaining");
        conversions = station.GetField("m_conversions", All);
        from = cooking.GetType("CookingAdditions.Functions.DryingStation+ItemConversion", true).GetField("m_from", All);
        view = station.GetField("m_nview", All);
        distance = typeof(Player).GetField("m_maxInteractDistance", All);
        // Failing here stops Install before any patch is applied against members that no longer
        // match.
        if (done == null || find == null || free == null || raining == null || conversions == null || from == null || view == null || distance == null) throw new MissingMemberException("Drying rack interaction contract changed.");
    }
    internal static void Install(Assembly cooking, RunicBridge bridge)
    {
        Bind(cooking);
        materials = bridge;
        var harmony = new Harmony(Plugin.Id + ".Drying");
        try
        {
            harmony.Patch(raining, postfix: new HarmonyMethod(typeof(DryingAdapter), nameof(Weather)));
            harmony.Patch(Method(cooking.GetType("CookingAdditions.Functions.DryingStation", true), "OnInteract", new[] { typeof(Humanoid) }), prefix: new HarmonyMethod(typeof(DryingAdapter), nameof(Interact)) { priority = Priority.Last });
        }
        catch { harmony.UnpatchSelf(); throw; }
    }
    private static void Weather(ref bool __result)
    {
        // The original result stands unless the setting is on.
        if (Plugin.DryingWeatherEnabled) __result = false;
    }
    private static bool Interact(object __instance, Humanoid user, ref bool __result)
    {
        // Returning true lets the original OnInteract run unchanged. Only the local, living,
        // non-teleporting owner player is handled.
        if (!Plugin.DryingStorageEnabled || faulted || busy || materials == null || !materials.Enabled || user is not Player player || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.IsTeleporting()) return true;
        if (__instance is not Component instance || !instance) return true;
        busy = true;
        try
        {
            ZNetView view = DryingAdapter.view.GetValue(__instance) as ZNetView;
            float range = (float)distance.GetValue(player);
            // Any of these conditions means the rack already has work, can't accept an item or
            // already has an input available, so the original handler decides.
            if (view == null || !view.IsValid() || !materials.AllowsTable(instance.transform.position) || Vector3.Distance(player.transform.position, instance.transform.position) > range || (bool)done.Invoke(__instance, null) || (int)free.Invoke(__instance, null) < 0 || (bool)raining.Invoke(null, null) || find.Invoke(__instance, new object[] { player.GetInventory() }) != null) return true;
            List<Cost> shortage = new List<Cost>();
            foreach (object conversion in (System.Collections.IEnumerable)conversions.GetValue(__instance))
            {
                // Entries are only added for distinct resource ids, so this fires when a
                // conversion is reached after 128 have been collected.
                if (shortage.Count >= 128) throw new NotSupportedException("Drying conversion list exceeds review bound.");
                if (from.GetValue(conversion) is not ItemDrop item || !item || item.m_itemData?.m_shared == null) continue;
                string id = materials.Resource(item.m_itemData);
                // Each resource id is kept once, at a cost of 1, in conversion order.
                if (!string.IsNullOrEmpty(id) && !shortage.Any(c => c.Resource == id)) shortage.Add(new Cost(item.m_itemData.m_shared.m_name, id, 1));
            }
            if (shortage.Count == 0) return true;
            Dictionary<string, int> available = materials.Preview(player, shortage);
            // Preview is read by Cost.Name, and the first shortage with a positive count wins. For
            // shortage [A, B] and available {A: 0, B: 3}, B is chosen.
            Cost next = shortage.FirstOrDefault(c => available.TryGetValue(c.Name, out int count) && count > 0);
            if (next == null) return true;
            // On success the original handler runs. On failure the reason is shown and the
            // interaction is consumed with a false result.
            if (materials.Pull(player, new List<Cost> { next }, out string reason)) return true;
            player.Message(MessageHud.MessageType.Center, reason, 0, null);
            __result = false;
            return false;
        }
        catch (Exception ex)
        {
            faulted = true;
            // Failing to write the recovery record is logged on its own, so the original exception
            // is still reported below.
            try { string recovery = materials.RecoveryRecord(); if (recovery != null) { string folder = Path.Combine(Paths.ConfigPath, "CookingCompatibility-recovery"); Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".txt"), recovery); } }
            catch (Exception record) { Plugin.MaterialFailure(record); }
            Plugin.MaterialFailure(ex);
            player.Message(MessageHud.MessageType.Center, "Drying material pull stopped. Check the log before retrying.", 0, null);
            __result = false;
            return false;
        }
        finally { busy = false; }
    }
}
