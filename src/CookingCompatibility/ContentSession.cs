/*
 * Adds temporary cloned recipes in which one ingredient of a matching native recipe is swapped for
 * another, and can add a hare conversion to griller cooking stations. Each outcome is recorded in
 * Report. Prepare must run first: it checks every rule, registers the clones in the ObjectDB,
 * enables the grill, and folds the settings, each clone's description and the protected item names
 * into the Fingerprint digest. ApplyStation and ApplyExistingStations extend station instances
 * only after Prepare has enabled the grill. Dispose removes exactly the conversions and recipes
 * this session added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CookingCompatibility {
    /// <summary>Temporary cloned recipes plus independently confirmed station conversions.</summary>
    internal sealed class ContentSession : IDisposable {
        private readonly ObjectDB db;
        private readonly ZNetScene scene;
        internal string Fingerprint { get; private set; }
        internal int RecipeCount => recipes.Count;
        internal readonly HashSet<string> ProtectedNames = new HashSet<string>(StringComparer.Ordinal);
        internal readonly List<string> Report = new List<string>();
        private readonly List<Recipe> recipes = new List<Recipe>();
        /// <summary>
        /// Maps each patched station to the exact conversion object added to it. Dispose uses this
        /// to remove that object by reference, and ApplyStation uses it to avoid patching a station
        /// twice.
        /// </summary>
        private readonly Dictionary<CookingStation, CookingStation.ItemConversion> conversions =
            new Dictionary<CookingStation, CookingStation.ItemConversion>();
        private ItemDrop hareFrom, hareTo;
        private bool grill;

        internal ContentSession(ObjectDB db, ZNetScene scene) { this.db = db; this.scene = scene; }

        internal void Prepare(ISet<string> supported, ISet<string> enabled, bool recyclingSafe) {
            var parts = new List<string> { "CookingCompatibility/0.1.0/protocol1" };
            // Each module's on/off state goes into the fingerprint, so different settings give a
            // different digest even when every recipe matches.
            foreach (string module in Rules.Modules)
                parts.Add("setting|" + module + "|" + enabled.Contains(module));
            foreach (RecipeRule rule in Rules.Recipes) {
                // AddRecipe runs only when Rules.Unavailable gives no reason. AddRecipe returns
                // null on success, so only failures are added to Report here.
                string reason = Rules.Unavailable(
                    rule, supported, enabled, recyclingSafe) ?? AddRecipe(rule, parts);
                if (reason != null) Report.Add(rule.Id + ": " + reason);
            }
            if (enabled.Contains("Hare grilling")
                && supported.Contains(Rules.Cooking)
                && supported.Contains(Rules.Hares)) {
                hareFrom = Item("BOH_RawHare_Meat");
                hareTo = Item("BOH_CookedHare_Meat");
                GameObject griller = scene.GetPrefab("BCA_Griller");
                var station = griller ? griller.GetComponent<CookingStation>() : null;
                var native = scene.GetPrefab("piece_cookingstation")?.GetComponent<CookingStation>();
                var nativeConversions = native?.m_conversion?.Where(
                    c => c.m_from == hareFrom && c.m_to == hareTo).ToArray();
                // The native cooking station must hold exactly one raw-to-cooked hare conversion
                // with a 25-second cook time. Otherwise the grill is skipped.
                if (hareFrom && hareTo && station && nativeConversions != null
                    && nativeConversions.Length == 1
                    && Math.Abs(nativeConversions[0].m_cookTime - 25f) < .001f) {
                    var existing = station.m_conversion?.Where(c => c.m_from == hareFrom).ToArray();
                    // A null conversion list on the griller also leads to the "existing
                    // conversion" branch, not only a list that already cooks raw hare.
                    if (existing != null && existing.Length == 0) {
                        grill = true;
                        ApplyStation(station);
                        parts.Add("grill|BCA_Griller|BOH_RawHare_Meat|BOH_CookedHare_Meat|25");
                        Report.Add("Hare grilling: active, 25 seconds");
                    } else Report.Add("Hare grilling: existing conversion; left unchanged");
                } else Report.Add("Hare grilling: missing/changed native conversion or station; skipped");
            } else Report.Add("Hare grilling: disabled, absent or unsupported optional dependency");
            parts.AddRange(ProtectedNames.Select(name => "no-refund|" + name));
            Fingerprint = Rules.Digest(parts);
        }

        private string AddRecipe(RecipeRule rule, List<string> signature) {
            ItemDrop output = Item(rule.Output), from = Item(rule.From), to = Item(rule.To);
            GameObject stationObject = scene.GetPrefab(rule.Station);
            var station = stationObject ? stationObject.GetComponent<CraftingStation>() : null;
            if (!output || !from || !to || !station || (rule.Finished != null && !Item(rule.Finished))) return "required item/station missing";
            // Clones are excluded by their name prefix, so exactly one recipe without that prefix
            // must produce the output.
            Recipe[] matches = db.m_recipes.Where(r => r && r.m_item == output
                && !r.name.StartsWith("Recipe_Solrerix_Cooking_", StringComparison.Ordinal)).ToArray();
            if (matches.Length != 1) return "native recipe absent or ambiguous";
            Recipe native = matches[0];
            if (!native.m_enabled || native.m_noCraftOnlyUpgrade || native.m_requireOnlyOneIngredient || native.m_amount <= 0
                || native.m_amount > 1000 || native.m_minStationLevel < 1) return "native recipe disabled or unsupported";
            if (native.m_craftingStation != station || native.m_resources == null) return "native station changed or invalid costs";
            // Null requirements become a null name and a zero amount, so Rules.ValidCosts judges
            // them. The replacement item must not already be an ingredient.
            string[] compositionNames = native.m_resources.Select(requirement => requirement?.m_resItem
                ? requirement.m_resItem.gameObject.name : null).ToArray();
            int[] compositionAmounts = native.m_resources.Select(requirement => requirement != null ? requirement.m_amount : 0).ToArray();
            if (!Rules.ValidCosts(compositionNames, compositionAmounts,
                    rule.From, rule.Finished != null) || compositionNames.Contains(rule.To))
                return "native ingredients changed or invalid";
            if (rule.Finished == null && output.m_itemData.m_shared.m_food <= 0
                && output.m_itemData.m_shared.m_foodStamina <= 0 && output.m_itemData.m_shared.m_foodEitr <= 0) return "output is not edible food";
            string name = "Recipe_Solrerix_Cooking_" + rule.Id;
            if (db.m_recipes.Any(r => r && r.name == name)) return "recipe identifier already present";
            // The clone's m_resources is rebuilt with new Requirement objects, so the ingredient
            // swap never edits the native recipe's requirements.
            Recipe clone = UnityEngine.Object.Instantiate(native);
            clone.name = name;
            clone.m_resources = native.m_resources.Select(
                requirement => {
                    var replacement = new Piece.Requirement();
                    // Every public instance field is copied, and then only the requirement using
                    // the From item is redirected. For example, a requirement of 2 From becomes 2
                    // To.
                    foreach (FieldInfo field in typeof(Piece.Requirement).GetFields(BindingFlags.Instance | BindingFlags.Public))
                        field.SetValue(replacement, field.GetValue(requirement));
                    if (requirement.m_resItem == from) replacement.m_resItem = to;
                    return replacement;
                }).ToArray();
            string content = Describe(clone);
            // If any recipe for the same output already has an identical description, the clone is
            // destroyed before it is registered.
            if (db.m_recipes.Any(r => r && r.m_item == output && Describe(r) == content)) {
                UnityEngine.Object.Destroy(clone);
                return "equivalent recipe already present";
            }
            recipes.Add(clone);
            db.m_recipes.Add(clone);
            ProtectedNames.Add(rule.Output);
            if (rule.Finished != null) ProtectedNames.Add(rule.Finished);
            signature.Add(name + "|" + content);
            Report.Add(rule.Id + ": active");
            return null;
        }

        private ItemDrop Item(string name) => db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
        /// <summary>
        /// Builds a fixed text form of a recipe: its public fields sorted by name, then each
        /// requirement's public fields in the same order. A null resource array or a null entry
        /// turns the whole description into "invalid". The result is used both for the fingerprint
        /// and for duplicate checks.
        /// </summary>
        private static string Describe(Recipe recipe) {
            var values = new List<string>();
            foreach (var field in typeof(Recipe).GetFields(BindingFlags.Instance | BindingFlags.Public).Where(f => f.Name != "m_resources").OrderBy(f => f.Name, StringComparer.Ordinal))
                values.Add(field.Name + "=" + Value(field.GetValue(recipe)));
            if (recipe.m_resources == null) return "invalid";
            foreach (var r in recipe.m_resources) {
                if (r == null) return "invalid";
                values.Add("requirement:" + string.Join(",", typeof(Piece.Requirement).GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.Name, StringComparer.Ordinal).Select(field => field.Name + "=" + Value(field.GetValue(r)))));
            }
            return string.Join("|", values);
        }

        private static string Value(object value) {
            if (value == null) return "null";
            // Unity objects are shown by name, and destroyed ones as "null". Numbers use the
            // invariant culture, so 1.5 never becomes "1,5".
            if (value is Component component) return component ? component.gameObject.name : "null";
            if (value is UnityEngine.Object unity) return unity ? unity.name : "null";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal void ApplyStation(CookingStation station) {
            // Only griller instances, recognised through Rules.Prefab on the object name, are
            // patched, and only when none of their conversions already starts from raw hare.
            if (!grill || !station || Rules.Prefab(station.gameObject.name) != "BCA_Griller"
                || station.m_conversion == null || conversions.ContainsKey(station)
                || station.m_conversion.Any(c => c.m_from == hareFrom)) return;
            var conversion = new CookingStation.ItemConversion { m_from = hareFrom, m_to = hareTo, m_cookTime = 25f };
            // A new list is assigned, so a list shared with the prefab or with other stations is
            // left unchanged.
            station.m_conversion = station.m_conversion.Concat(new[] { conversion }).ToList();
            conversions.Add(station, conversion);
        }

        internal void ApplyExistingStations() {
            foreach (CookingStation station in UnityEngine.Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None))
                ApplyStation(station);
        }

        public void Dispose() {
            // Removal compares by reference to the recorded conversion, so conversions added
            // elsewhere stay in place. Destroyed stations are skipped.
            foreach (var entry in conversions)
                if (entry.Key && entry.Key.m_conversion != null)
                    entry.Key.m_conversion = entry.Key.m_conversion.Where(c => c != entry.Value).ToList();
            conversions.Clear();
            foreach (Recipe recipe in recipes) {
                if (db) db.m_recipes.Remove(recipe);
                if (recipe) UnityEngine.Object.Destroy(recipe);
            }
            recipes.Clear(); ProtectedNames.Clear(); grill = false;
        }
    }
}
