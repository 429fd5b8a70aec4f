using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CookingAdditions.Functions;
using CookingCompatibility;
using HarmonyLib;
using RunicCrafting;
using RunicStorage;
using Solrerix.RunicEnchantingCompatibility;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests {
    public class DryingTests : Host {
        /// <summary>A ready server scene with the drying adapter installed as Awake installs it after a match.</summary>
        private void Ready() {
            World();
            Load();
            // The stub runs Awake inside AddComponent, so the Runic settings are bound and the
            // crafting runtime is marked initialized before the bridge is built.
            manager.AddComponent<RunicCraftingPlugin>();
            manager.AddComponent<RunicStoragePlugin>();
            ServerScene();
            DryingAdapter.Install(typeof(DryingStation).Assembly, new RunicBridge(typeof(RunicCraftingPlugin).Assembly, typeof(RunicStoragePlugin).Assembly));
        }

        private DryingStation Rack(params ItemDrop[] inputs) {
            var rack = Make("rack").AddComponent<DryingStation>();
            rack.m_nview = rack.gameObject.AddComponent<ZNetView>();
            // With the rack at x = 1 and the chest at x = 2, they are 1 unit apart. Moving the
            // chest to x = 100 puts it 99 units away, beyond the crafting stub's 20-unit range
            // cap.
            rack.transform.position = new Vector3(1f, 0f, 0f);
            // Each input converts to itself: only the m_from side matters for which items are
            // pulled.
            foreach (ItemDrop input in inputs) rack.m_conversions.Add(new DryingStation.ItemConversion { m_from = input, m_to = input });
            return rack;
        }

        [Theory, InlineData(true), InlineData(false)]
        public void RainStopsNoLoadingWhileTheSettingIsOn(bool allowed) {
            // The config file is written before Ready so that Load binds this value. When loading
            // in rain is allowed, IsRaining reports false even though s_raining is set.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), "[Drying rack]\nAllow loading during rain and snow = " + (allowed ? "true" : "false") + "\n");
            Ready();
            DryingStation.s_raining = true;
            // s_raining is static, so it is reset even when the assert fails.
            try { Assert.Equal(!allowed, DryingStation.IsRaining()); } finally { DryingStation.s_raining = false; }
        }

        [Fact]
        public void InteractingPullsOneIngredientFromANearbyChestUntilAnErrorStopsThePull() {
            Ready();
            ItemDrop meat = Item("BCA_Undryed_RawMeat");
            meat.m_itemData.m_shared.m_maxStackSize = 20;
            DryingStation rack = Rack(meat);
            var player = Make("Player").AddComponent<Player>();
            Player.m_localPlayer = player;
            var chest = Make("Chest").AddComponent<Container>();
            chest.transform.position = new Vector3(2f, 0f, 0f);
            ItemDrop.ItemData stack = meat.m_itemData.Clone();
            stack.m_stack = 3;
            chest.m_inventory.AddItem(stack);

            ItemDrop stone = Item("Stone");
            // Thirty-two stones leave too little ordinary space, so the pull is refused before any
            // item leaves the chest, which still holds 3.
            for (int i = 0; i < 32; i++) player.GetInventory().AddItem(stone.m_itemData.Clone());
            Assert.False(rack.OnInteract(player));
            Assert.Contains("[Message] Keep enough ordinary inventory space for the drying ingredients.", log.ToString());
            Assert.Equal(3, chest.m_inventory.CountItems("$BCA_Undryed_RawMeat"));

            player.GetInventory().GetAllItems().Clear();
            // With the inventory cleared, one item moves from the chest (3 becomes 2) straight
            // onto the rack. The player keeps nothing, and the next free rack slot is 1.
            Assert.True(rack.OnInteract(player));
            Assert.Equal(2, chest.m_inventory.CountItems("$BCA_Undryed_RawMeat"));
            Assert.Empty(player.GetInventory().GetAllItems());
            Assert.Equal(1, rack.GetFreeSlot());

            chest.transform.position = new Vector3(100f, 0f, 0f);
            Assert.False(rack.OnInteract(player));
            Assert.Contains("[Message] You have nothing to dry.", log.ToString());

            chest.transform.position = new Vector3(2f, 0f, 0f);
            // A rack with 129 conversions exceeds the adapter's bound and throws
            // NotSupportedException. That error turns drying storage off for the rest of the
            // session.
            Assert.False(Rack(Enumerable.Range(0, 129).Select(i => Item("Herb" + i)).ToArray()).OnInteract(player));
            Assert.Contains("[Error:Cooking Compatibility] Drying storage disabled for this session after material error; no automatic retry. System.NotSupportedException: Drying conversion list exceeds review bound.", log.ToString());
            Assert.Contains("[Message] Drying material pull stopped. Check the log before retrying.", log.ToString());
            // After the error no retry happens, even with the chest back in range, so the chest
            // still holds 2.
            Assert.False(rack.OnInteract(player));
            Assert.Equal(2, chest.m_inventory.CountItems("$BCA_Undryed_RawMeat"));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void WithADeviceTheCopperMaterialKeepsItsStandardShaderAfterReplacement(bool device) {
            Load();
            var copper = new Material { name = "bca_copper", shader = new Shader { name = "Standard" } };
            var iron = new Material { name = "bca_iron", shader = copper.shader };
            // A live shader named Custom/Piece, kept among the objects the stub's lookups return,
            // and destroyed in finally so it does not remain for later tests.
            Shader piece = new Shader { name = "Custom/Piece" };
            GameObject grill = Make("BCA_Griller");
            grill.AddComponent<Renderer>().sharedMaterials = new[] { copper, iron };
            // GOToSwap is the replacer's private static queue of objects whose materials it will
            // process, so it is filled by reflection and cleared in finally.
            var queue = (List<GameObject>)typeof(ShaderReplacer).GetField("GOToSwap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            queue.Add(grill);
            // With no device (Null) the copper material is replaced like iron. With Vulkan the
            // guard keeps copper on Standard.
            SystemInfo.graphicsDeviceType = device ? GraphicsDeviceType.Vulkan : GraphicsDeviceType.Null;
            try {
                CopperShaderGuard.Install(typeof(ShaderReplacer).Assembly, new Harmony(Plugin.Id + ".CopperShader"), message => { });
                typeof(ShaderReplacer).GetMethod("ReplaceShaderPatch", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Assert.Equal(device ? "Standard" : "Custom/Piece", copper.shader.name);
                Assert.Equal("Custom/Piece", iron.shader.name);
            } finally {
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
                queue.Clear();
                UnityEngine.Object.Destroy(piece);
            }
        }
    }
}
