/*
 * Checks the cooking compatibility plugin's content against a fake game world built by the Host
 * helpers: an alternative pork-curing recipe cloned from a native one, the rules that validate
 * costs and explain why a recipe is unavailable, hare conversions added to griller stations, and
 * the recycler refusing protected food. The tests share the static ObjectDB.instance and
 * ZNetScene.instance and the captured log, so each test builds its own world first. The usual
 * order is World and items, then Load and Support, then ServerScene to start a session. Destroying
 * the ZNetScene's game object ends that session, and several tests check that the session's
 * changes are undone then.
 */
using System.Collections.Generic;
using System.Linq;
using CookingCompatibility;
using Recycle_N_Reclaim.GamePatches;
using Recycle_N_Reclaim.GamePatches.Recycling;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Tests {
    public class ContentTests : Host {
        /// <summary>
        /// These are set by PorkWorld and read afterwards, so PorkWorld must run before any test
        /// that uses them.
        /// </summary>
        private ItemDrop output, raw, salt;
        private CraftingStation table;

        /// <summary>The cooking mod's native pork curing: RawMeat and BCA_Salt at the prep table.</summary>
        private Recipe PorkWorld() {
            World();
            output = Item("BCA_Undryed_RawMeat");
            raw = Item("RawMeat");
            salt = Item("BCA_Salt");
            Item("rk_pork");
            Item("BCA_Salted_BoarMeat");
            table = Make("piece_preptable").AddComponent<CraftingStation>();
            // The native recipe has the shape the pork rule expects: output BCA_Undryed_RawMeat,
            // station piece_preptable, and exactly RawMeat plus BCA_Salt. The theory below breaks
            // one of these facts at a time.
            var native = new Recipe { name = "Recipe_BCA_Undryed_RawMeat", m_item = output, m_craftingStation = table, m_resources = new[] { new Piece.Requirement { m_resItem = raw }, new Piece.Requirement { m_resItem = salt } } };
            ObjectDB.instance.m_recipes.Add(native);
            return native;
        }

        [Fact]
        public void PorkCuringAddsAProtectedCloneWithTheSwappedIngredientUntilSceneEnd() {
            PorkWorld();
            var plugin = Load();
            Support(plugin, Rules.Cooking, Rules.Bone);
            // The returned value is kept so the end of the test can show that a scene started
            // after the session ends is a different one.
            string active = ServerScene(table.gameObject);
            Recipe clone = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_Solrerix_Cooking_pork");
            // The clone keeps the native order and swaps only the first ingredient: RawMeat
            // becomes rk_pork, and BCA_Salt stays second.
            Assert.Equal(new[] { "rk_pork", "BCA_Salt" }, clone.m_resources.Select(r => r.m_resItem.name));
            Assert.Contains("pork: active", log.ToString());
            Assert.Contains("Resolved 1 alternative recipes", log.ToString());
            // While the clone is active, the native output item counts as protected, and the
            // recycler test relies on this.
            Assert.True(Plugin.Protected(output.m_itemData));

            // The plugin keeps its per-recipe switches in a private instance field named settings,
            // keyed by the setting's display name, so the test reaches it by reflection.
            var settings = (Dictionary<string, ConfigEntry<bool>>)typeof(Plugin).GetField("settings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(plugin);
            settings["Pork curing"].Value = false;
            // Turning a recipe off mid-session only logs this warning: the clone stays in the
            // recipe list until the session ends.
            Assert.Contains("[Warning:Cooking Compatibility] Recipe setting changed: restart the server/game to apply. Active recipes remain fixed for this session.", log.ToString());
            Assert.Contains(clone, ObjectDB.instance.m_recipes);

            // Destroying the scene's game object ends the session. After that the clone is gone
            // from ObjectDB, tests false under the engine's destroyed-object rule, and the output
            // is no longer protected.
            UnityEngine.Object.Destroy(ZNetScene.instance.gameObject);
            Assert.DoesNotContain(clone, ObjectDB.instance.m_recipes);
            Assert.False(clone);
            Assert.False(Plugin.Protected(output.m_itemData));
            // The next scene reads the setting, now false, so pork reports disabled and no clone
            // is made.
            Assert.NotEqual(active, ServerScene(table.gameObject));
            Assert.Contains("pork: disabled", log.ToString());
            Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.name == "Recipe_Solrerix_Cooking_pork");
        }

        /// <summary>
        /// Each case changes one fact of the native recipe and expects the matching reason. The
        /// session is built and prepared directly on the current ObjectDB and scene, and
        /// RecipeCount must stay 0.
        /// </summary>
        [Theory, InlineData("another ingredient", "pork: native ingredients changed or invalid"), InlineData("two native recipes", "pork: native recipe absent or ambiguous"), InlineData("another station", "pork: native station changed or invalid costs")]
        public void AChangedNativeRecipeIsSkippedWithItsReason(string change, string reason) {
            Recipe native = PorkWorld();
            var scene = Make("_ZNetScene").AddComponent<ZNetScene>();
            // The table is registered as a scene prefab, so each case differs from a valid setup
            // only in the change under test.
            scene.m_prefabs.Add(table.gameObject);
            if (change == "another ingredient") native.m_resources = native.m_resources.Append(new Piece.Requirement { m_resItem = Item("Wood") }).ToArray();
            // The instantiated copy has the same output, station and resources, so two native
            // candidates exist.
            if (change == "two native recipes") ObjectDB.instance.m_recipes.Add(UnityEngine.Object.Instantiate(native));
            if (change == "another station") native.m_craftingStation = Make("piece_workbench").AddComponent<CraftingStation>();
            var session = new ContentSession(ObjectDB.instance, scene);
            session.Prepare(new HashSet<string> { Rules.Cooking, Rules.Bone }, new HashSet<string> { "Pork curing" }, true);
            Assert.Contains(reason, session.Report);
            Assert.Equal(0, session.RecipeCount);
        }

        /// <summary>
        /// With the last argument false, costs need 1 to 32 distinct non-empty names, one amount
        /// per name in the range 1 to 10000, and the replaced ingredient present once. For example,
        /// 10000 Wood passes, while 10001, 0 or 33 names fail.
        /// </summary>
        [Fact]
        public void ValidCostsTakeOneToThirtyTwoDistinctBoundedItemsWithTheReplacedIngredientOnce() {
            Assert.True(Rules.ValidCosts(new[] { "RawMeat", "BCA_Salt" }, new[] { 1, 2 }, "RawMeat", true));
            Assert.True(Rules.ValidCosts(new[] { "BCA_Tomato", "Wood", "Resin" }, new[] { 1, 10000, 3 }, "BCA_Tomato", false));
            // With the last argument true, only the RawMeat plus BCA_Salt pair passes among these
            // cases: a third item, or Wood in place of salt, fails.
            Assert.False(Rules.ValidCosts(new[] { "RawMeat", "BCA_Salt", "Wood" }, new[] { 1, 1, 1 }, "RawMeat", true));
            Assert.False(Rules.ValidCosts(new[] { "RawMeat", "Wood" }, new[] { 1, 1 }, "RawMeat", true));
            Assert.False(Rules.ValidCosts(new[] { "Wood", "Resin" }, new[] { 1, 1 }, "BCA_Tomato", false));
            Assert.False(Rules.ValidCosts(new[] { "BCA_Tomato", "BCA_Tomato" }, new[] { 1, 1 }, "BCA_Tomato", false));
            Assert.False(Rules.ValidCosts(new[] { "BCA_Tomato", "" }, new[] { 1, 1 }, "BCA_Tomato", false));
            Assert.False(Rules.ValidCosts(new[] { "BCA_Tomato" }, new[] { 0 }, "BCA_Tomato", false));
            Assert.False(Rules.ValidCosts(new[] { "BCA_Tomato" }, new[] { 10001 }, "BCA_Tomato", false));
            Assert.False(Rules.ValidCosts(new[] { "BCA_Tomato" }, new[] { 1, 1 }, "BCA_Tomato", false));
            // Thirty-three distinct names, the first being the replaced ingredient, each costing
            // 1, exceed the 32-item bound.
            Assert.False(Rules.ValidCosts(Enumerable.Range(0, 33).Select(i => i == 0 ? "BCA_Tomato" : "Item" + i).ToArray(), new int[33].Select(_ => 1).ToArray(), "BCA_Tomato", false));
        }

        /// <summary>
        /// The reasons are checked in order. A setting that is off reports disabled before anything
        /// else. With the setting on, a missing module (here Cooking is absent) gives the
        /// dependency reason. With both modules present, a false recycler flag withholds the
        /// recipe. Null means the recipe is available.
        /// </summary>
        [Fact]
        public void UnavailableReportsTheDisabledModuleThenTheDependencyThenTheRecycler() {
            RecipeRule pork = Rules.Recipes.Single(r => r.Id == "pork");
            var both = new HashSet<string> { Rules.Cooking, Rules.Bone };
            Assert.Equal("disabled", Rules.Unavailable(pork, new HashSet<string>(), new HashSet<string>(), false));
            Assert.Equal("missing or unsupported optional dependency", Rules.Unavailable(pork, new HashSet<string> { Rules.Bone }, new HashSet<string> { "Pork curing" }, false));
            Assert.Equal("unsupported recycler: alternative recipes withheld", Rules.Unavailable(pork, both, new HashSet<string> { "Pork curing" }, false));
            Assert.Null(Rules.Unavailable(pork, both, new HashSet<string> { "Pork curing" }, true));
        }

        /// <summary>
        /// The native cooking station supplies the hare conversion and its 25-second time. The
        /// griller copy made before Load and the copy spawned after the scene starts must both end
        /// up with that conversion exactly once.
        /// </summary>
        [Fact]
        public void GrillersExistingAndSpawnedLaterCookHareFor25SecondsUntilSceneEnd() {
            World();
            ItemDrop hare = Item("BOH_RawHare_Meat"), cooked = Item("BOH_CookedHare_Meat");
            var native = Make("piece_cookingstation").AddComponent<CookingStation>();
            native.m_conversion.Add(new CookingStation.ItemConversion { m_from = hare, m_to = cooked, m_cookTime = 25f });
            var griller = Make("BCA_Griller").AddComponent<CookingStation>();
            var sausage = new CookingStation.ItemConversion { m_from = Item("Sausages"), m_to = Item("CookedSausages") };
            griller.m_conversion.Add(sausage);
            // This instance exists before the plugin loads, so it can only gain the conversion
            // from the scene start, not from a later spawn.
            CookingStation existing = UnityEngine.Object.Instantiate(griller.gameObject).GetComponent<CookingStation>();
            Support(Load(), Rules.Cooking, Rules.Hares);
            ServerScene(native.gameObject, griller.gameObject);
            Assert.Contains("Hare grilling: active, 25 seconds", log.ToString());
            CookingStation spawned = UnityEngine.Object.Instantiate(griller.gameObject).GetComponent<CookingStation>();
            // The spawned copy carries the "(Clone)" suffix yet still gets the hare conversion
            // checked below.
            Assert.Equal("BCA_Griller(Clone)", spawned.name);
            foreach (CookingStation station in new[] { griller, existing, spawned })
                Assert.Single(station.m_conversion, c => c.m_from == hare && c.m_to == cooked && c.m_cookTime == 25f);

            // Ending the scene restores the prefab and the earlier instance to their sausage-only
            // list. The spawned copy is not checked after this.
            UnityEngine.Object.Destroy(ZNetScene.instance.gameObject);
            foreach (CookingStation station in new[] { griller, existing })
                Assert.Equal(new[] { sausage }, station.m_conversion);
        }

        /// <summary>
        /// The inventory holds two pieces of protected food and two clubs. Food must be neither
        /// analysed for reclaiming nor refunded, while clubs still return their Wood.
        /// </summary>
        [Fact]
        public void TheRecyclerNeitherReclaimsNorRefundsProtectedFoodButStillRecyclesOtherItems() {
            PorkWorld();
            ItemDrop club = Item("Club");
            ObjectDB.instance.m_recipes.Add(new Recipe { name = "Recipe_Club", m_item = club, m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2 } } });
            Support(Load(), Rules.Cooking, Rules.Bone);
            // The recycler adapter is installed against the recycler's assembly before the session
            // starts.
            RecyclerAdapter.Install(typeof(Reclaimer).Assembly);
            ServerScene(table.gameObject);
            var inventory = new Inventory("Inventory", null, 8, 4);
            foreach (ItemDrop item in new[] { output, output, club, club }) inventory.AddItem(item.m_itemData.Clone());
            ItemDrop.ItemData[] food = inventory.GetAllItems().Where(i => i.m_shared.m_name == "$BCA_Undryed_RawMeat").ToArray();
            ItemDrop.ItemData[] clubs = inventory.GetAllItems().Where(i => i.m_shared.m_name == "$Club").ToArray();

            var refused = new RecyclingAnalysisContext { Item = food[0] };
            // Analysis fails for protected food, and the same single notice appears in both the
            // recycling and the display impediment lists.
            Assert.False(Reclaimer.TryAnalyzeOneItem(refused, inventory, null, false));
            string notice = "Cooking Compatibility: alternative-recipe food cannot be reclaimed. Delete it from inventory without a refund if unwanted.";
            Assert.Equal(new[] { notice }, refused.RecyclingImpediments);
            Assert.Equal(new[] { notice }, refused.DisplayImpediments);
            Reclaimer.DoInventoryChanges(refused, inventory, null, false);
            Assert.Equal(2, inventory.CountItems("$BCA_Undryed_RawMeat"));
            // Recycling the other food item through the inventory path removes it (2 becomes 1)
            // but refunds nothing: no RawMeat or BCA_Salt appears.
            Utils.InventoryRecycleItem(food[1], 1, inventory, null, null);
            Assert.Equal(1, inventory.CountItems("$BCA_Undryed_RawMeat"));
            Assert.Equal(0, inventory.CountItems("$RawMeat") + inventory.CountItems("$BCA_Salt"));

            var allowed = new RecyclingAnalysisContext { Item = clubs[0] };
            Assert.True(Reclaimer.TryAnalyzeOneItem(allowed, inventory, null, false));
            Reclaimer.DoInventoryChanges(allowed, inventory, null, false);
            Utils.InventoryRecycleItem(clubs[1], 1, inventory, null, null);
            Assert.Equal(0, inventory.CountItems("$Club"));
            // Recipe_Club costs 2 Wood, so recycling both clubs gives 2 + 2 = 4 Wood, and no club
            // is left.
            Assert.Equal(4, inventory.CountItems("$Wood"));
        }
    }
}
