/*
 * Hooks the recycler mod so items for which Plugin.Protected is true cannot be reclaimed. Install
 * finds the recycler's types and members by name through reflection, checks their types and return
 * types, and then patches the analysis step, the commit step and the refund helper. Any exception
 * unpatches whatever was already applied and is rethrown. The Analyze and Commit prefixes read the
 * field and properties stored by Install, so Install must have succeeded before they run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace CookingCompatibility;

internal static class RecyclerAdapter {
  /// <summary>
  /// Assigned in Install and read by the prefixes; null before Install runs.
  /// </summary>
  private static FieldInfo item;
  private static PropertyInfo recyclingImpediments;
  private static PropertyInfo displayImpediments;

  internal static void Install(Assembly assembly) {
    // A separate Harmony id lets UnpatchSelf in the catch remove only the patches made here.
    var harmony = new Harmony(Plugin.Id + ".Recycler");

    try {
      // Passing true makes GetType throw when a type is absent, which sends control to the catch.
      var context = assembly.GetType("Recycle_N_Reclaim.GamePatches.Recycling.RecyclingAnalysisContext", true);
      var reclaimer = assembly.GetType("Recycle_N_Reclaim.GamePatches.Recycling.Reclaimer", true);
      var utilities = assembly.GetType("Recycle_N_Reclaim.GamePatches.Utils", true);
      item = context.GetField("Item");
      recyclingImpediments = context.GetProperty("RecyclingImpediments");
      displayImpediments = context.GetProperty("DisplayImpediments");
      // The type checks make the later ItemData cast in Protected and the IList cast in Analyze
      // valid.
      if (item?.FieldType != typeof(ItemDrop.ItemData) ||
          recyclingImpediments?.PropertyType != typeof(List<string>) ||
          displayImpediments?.PropertyType != typeof(List<string>)) {
        throw new NotSupportedException("Recycler context contract changed.");
      }

      // The exact parameter lists pick a single overload; a missing method yields null, which the
      // return-type check below turns into an exception.
      var analyze = reclaimer.GetMethod("TryAnalyzeOneItem", new[] { context, typeof(Inventory), typeof(Player), typeof(bool) });
      var commit = reclaimer.GetMethod("DoInventoryChanges", new[] { context, typeof(Inventory), typeof(Player), typeof(bool) });
      var refund = utilities.GetMethod("InventoryRecycleItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(Inventory), typeof(InventoryGui), typeof(UnityEngine.GameObject) });
      if (analyze?.ReturnType != typeof(bool) || commit?.ReturnType != typeof(void) || refund?.ReturnType != typeof(void)) {
        throw new NotSupportedException("Recycler entry point changed.");
      }
      // Priority.First runs these prefixes ahead of others, so skipping the original takes effect
      // early.
      harmony.Patch(analyze, new HarmonyMethod(typeof(RecyclerAdapter), nameof(Analyze)) { priority = Priority.First });
      harmony.Patch(commit, new HarmonyMethod(typeof(RecyclerAdapter), nameof(Commit)) { priority = Priority.First });
      harmony.Patch(refund, transpiler: new HarmonyMethod(typeof(RecyclerAdapter), nameof(NoFoodRefund)));
    } catch { harmony.UnpatchSelf(); throw; }
  }

  /// <summary>
  /// Requires item to be set by Install; a null context counts as unprotected.
  /// </summary>
  private static bool Protected(object context) => context != null && Plugin.Protected((ItemDrop.ItemData)item.GetValue(context));

  /// <summary>
  /// Harmony binds __0 to the first argument, the analysis context; protected items get the notice
  /// added once to each impediment list, __result is forced to false, and returning false skips the
  /// original, while unprotected items return true and run unchanged.
  /// </summary>
  private static bool Analyze(object __0, ref bool __result) {
    if (!Protected(__0)) return true;
    foreach (var property in new[] { recyclingImpediments, displayImpediments }) {
      var values = (System.Collections.IList)property.GetValue(__0, null);
      if (!values.Contains("Cooking Compatibility: alternative-recipe food cannot be reclaimed. Delete it from inventory without a refund if unwanted."))
        values.Add("Cooking Compatibility: alternative-recipe food cannot be reclaimed. Delete it from inventory without a refund if unwanted.");
    }
    __result = false;
    return false;
  }

  /// <summary>
  /// Returning false for protected items skips DoInventoryChanges entirely.
  /// </summary>
  private static bool Commit(object __0) => !Protected(__0);

  /// <summary>
  /// Called in place of ObjectDB.GetRecipe, taking the instance and argument that call had on the
  /// stack; protected items get no recipe, so the refund helper finds nothing to refund.
  /// </summary>
  private static Recipe RefundRecipe(ObjectDB db, ItemDrop.ItemData data) => Plugin.Protected(data) ? null : db.GetRecipe(data);

  /// <summary>
  /// Each of the three GetRecipe calls becomes a static call to RefundRecipe; any other count
  /// throws, which Install's catch turns into a full unpatch.
  /// </summary>
  internal static IEnumerable<CodeInstruction> NoFoodRefund(IEnumerable<CodeInstruction> instructions) {
    var code = instructions.ToList();
    var target = typeof(ObjectDB).GetMethod(nameof(ObjectDB.GetRecipe), new[] { typeof(ItemDrop.ItemData) });
    var hits = code.Where(c => (c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && object.Equals(c.operand, target)).ToArray();
    if (hits.Length != 3) throw new NotSupportedException("Recycler refund IL changed.");
    foreach (var instruction in hits) {
      instruction.opcode = OpCodes.Call;
      instruction.operand = typeof(RecyclerAdapter).GetMethod(nameof(RefundRecipe), BindingFlags.NonPublic | BindingFlags.Static);
    }
    return code;
  }
}
