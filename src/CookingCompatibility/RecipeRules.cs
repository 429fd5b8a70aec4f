/*
 * Defines alternative-recipe rules that tie an item from one optional mod to an item from another,
 * plus checks that decide whether a rule may be applied. Recipes is built once during static
 * initialization. A caller passes a rule, the set of supported mod ids and the set of enabled
 * module names to Unavailable, which returns a reason string or null. ValidCosts vets a
 * requirement list, Digest makes an order-independent SHA-256 of text rows, ValidDigest checks the
 * shape of such a digest, and Prefab trims an instance name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CookingCompatibility;

/// <summary>
/// Plain holder of one rule's strings; only the pork, hare and fish curing rules set Finished, and
/// the tomato-meal rules leave it null.
/// </summary>
internal sealed class RecipeRule {
  internal readonly string Id, Module, OtherMod, Output, From, To, Station, Finished;

  internal RecipeRule(string id, string module, string otherMod, string output, string from, string to, string station, string finished = null) {
    Id = id; Module = module; OtherMod = otherMod; Output = output;
    From = from; To = to; Station = station; Finished = finished;
  }
}

internal static class Rules {
  internal const string Cooking = "blacks7ar.CookingAdditions";
  internal const string Hares = "blacks7ar.OdinsHares";
  internal const string Bone = "com.rockerkitten.boneappetit";
  internal const string Ocean = "soloredis.rtdocean";
  internal const string Recycler = "Azumatt.Recycle_N_Reclaim";

  /// <summary>
  /// Every module is on by default except "Hare curing"; a name not in Modules also yields true.
  /// </summary>
  internal static bool DefaultEnabled(string module) => module != "Hare curing";

  /// <summary>
  /// Keys compare ordinally; each value is 64 uppercase hex characters, the same form Digest
  /// returns and ValidDigest accepts.
  /// </summary>
  internal static readonly Dictionary<string, string> Hashes = new(StringComparer.Ordinal) {
    [Cooking] = "C5C62179CAFC3292869A0E3DF3BB50A5B06D8BE5879EB47BB039053252BEFDCF",
    [Hares] = "3C5721B3FAFF63B406FC9C976B7F589B774566D7B2690F3827468ABC0DF30CE1",
    [Bone] = "AED040CFF6C0FB3362AA3192CF69543F24D428B110171138422A6DB2ED440D01",
    [Ocean] = "C7F08C7BABCD7BBDB72A83FBF0974C3AB7043CAD91F9BDBBE10792ED39D7E866",
    [Recycler] = "362E0A417C28CF4AC1AFE6DB8A6FE35EA8DAF7FF6DC5B71690B06B177C9D21FC",
  };

  /// <summary>
  /// RecipeRule.Module values and the names in the enabled set passed to Unavailable are matched
  /// against these strings.
  /// </summary>
  internal static readonly string[] Modules = { "Hare grilling", "Pork curing", "Hare curing", "Ocean fish curing", "Tomato meals" };
  internal static readonly RecipeRule[] Recipes = CreateRules();

  /// <summary>
  /// Yields 2 + 3 + 5 + 5 = 15 rules; the ids are "pork", "hare", the lowercased fish names and
  /// "tomato_" plus an output, and the two tomato lists share no output, so every id is distinct.
  /// </summary>
  private static RecipeRule[] CreateRules() {
    var rules = new List<RecipeRule> {
      new("pork", "Pork curing", Bone, "BCA_Undryed_RawMeat", "RawMeat", "rk_pork", "piece_preptable", "BCA_Salted_BoarMeat"),
      new("hare", "Hare curing", Hares, "BCA_Undryed_HareMeat", "HareMeat", "BOH_RawHare_Meat", "piece_preptable", "BCA_Salted_HareMeat"),
    };

    // For example "Tuna" gives id "tuna" and To "Meat_Tuna_RtD"; all three fish rules share
    // Output, From, Station and Finished.
    foreach (var species in new[] { "Cod", "Tuna", "Marlin" }) {
      rules.Add(new(species.ToLowerInvariant(), "Ocean fish curing", Ocean, "BCA_Undryed_Fish", "FishRaw", $"Meat_{species}_RtD", "piece_preptable", "BCA_Salted_Fish"));
    }

    // The first batch takes BCA_Tomato as From at BCA_CookingPot, and the second batch below
    // reverses From and To at the other station.
    foreach (var output in new[] { "BCA_FishSoup", "BCA_SpicyMeatSupreme", "BCA_SpicySerpentMeat", "BCA_SweetNSpicyFish", "BCA_TomatoSoup" }) {
      rules.Add(new($"tomato_{output}", "Tomato meals", Ocean, output, "BCA_Tomato", "Vegetable_Tomato_RtD", "BCA_CookingPot"));
    }

    foreach (var output in new[] { "Item_Soup_Tomato_RtD", "Item_Stew_Tomato_RtD", "Item_Sushi_Cod_RtD", "Item_Soup_Corn_RtD", "Item_Soup_Pumpkin_RtD" }) {
      rules.Add(new($"tomato_{output}", "Tomato meals", Ocean, output, "Vegetable_Tomato_RtD", "BCA_Tomato", "Piece_Prep_Table_RtD"));
    }
    return rules.ToArray();
  }

  /// <summary>
  /// Checks run in a fixed order and the first failure wins, so a disabled module reports
  /// "disabled" even when mods are missing; both the cooking mod and the rule's OtherMod must be
  /// supported, and null means the rule is usable.
  /// </summary>
  internal static string Unavailable(RecipeRule rule, ISet<string> supported, ISet<string> enabled, bool recyclingSafe) {
    if (!enabled.Contains(rule.Module)) return "disabled";
    if (!supported.Contains(Cooking) || !supported.Contains(rule.OtherMod)) return "missing or unsupported optional dependency";
    return recyclingSafe ? null : "unsupported recycler: alternative recipes withheld";
  }

  /// <summary>
  /// Accepts 1 to 32 non-empty, distinct names with parallel amounts of 1 to 10000, exactly one
  /// name equal to from; &amp;&amp; binds tighter than ||, so curing additionally requires exactly
  /// two entries, one of them "BCA_Salt", e.g. {"RawMeat","BCA_Salt"} with {1,1}.
  /// </summary>
  internal static bool ValidCosts(string[] items, int[] amounts, string from, bool curing) {
    if (items == null || amounts == null || items.Length != amounts.Length || items.Length < 1 || items.Length > 32) return false;
    return !items.Any(string.IsNullOrEmpty) && !amounts.Any(n => n <= 0 || n > 10000) &&
           items.Distinct(StringComparer.Ordinal).Count() == items.Length &&
           items.Count(i => i == from) == 1 && (!curing || items.Length == 2 && items.Contains("BCA_Salt"));
  }

  /// <summary>
  /// Rows are sorted ordinally and joined with newlines before hashing, so the same rows in any
  /// order give the same digest; BitConverter writes uppercase pairs split by dashes, which are
  /// removed.
  /// </summary>
  internal static string Digest(IEnumerable<string> rows) {
    using var sha = SHA256.Create();
    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", rows.OrderBy(s => s, StringComparer.Ordinal))))).Replace("-", "");
  }

  /// <summary>
  /// Only the form is checked, and lowercase hex is rejected, matching Digest's uppercase output.
  /// </summary>
  internal static bool ValidDigest(string text) => text != null && text.Length == 64 && text.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'));
  /// <summary>
  /// "(Clone)" is 7 characters, so "Boar(Clone)" becomes "Boar"; null and other names pass through
  /// unchanged.
  /// </summary>
  internal static string Prefab(string name) => name != null && name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
}
