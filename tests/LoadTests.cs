/*
 * Loads the plugin beside another plugin that carries an optional mod's id, then checks the
 * written settings file and the startup log. It also checks that respawn is held while the plugin
 * lives, and that a reload keeps edited settings.
 */
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Tests {
    /// <summary>
    /// An empty plugin registered under this id is enough for the plugin to treat that mod as
    /// present and warn about it.
    /// </summary>
    [BepInPlugin("blacks7ar.OdinsHares", "Hares stand-in", "1.0.0")]
    public class HaresStandIn : BaseUnityPlugin { }

    public class LoadTests : Host {
        [Fact]
        public void LoadBindsSettingsWarnsOnUnpinnedModsAndHoldsRespawnUntilDestroyed() {
            manager.AddComponent<HaresStandIn>();
            var plugin = Load();
            string file = Path.Combine(Paths.ConfigPath, "solrerix.CookingCompatibility.cfg");
            string text = File.ReadAllText(file);
            foreach (string line in new[] { "[General]", "Lock server settings = true", "Hare grilling = true", "Pork curing = true", "Hare curing = false", "Ocean fish curing = true", "Tomato meals = true", "Use nearby and backpack materials = true", "Allow loading during rain and snow = true" })
                Assert.Contains(line, text);
            Assert.Contains("[Warning:Cooking Compatibility] Unsupported optional binary: blacks7ar.OdinsHares. Its integrations will be skipped.", log.ToString());
            Assert.Contains("Cooking Compatibility 0.1.13 loaded. Waiting for scene and server settings.", log.ToString());

            var game = Make("_Game").AddComponent<Game>();
            // Clearing the player means only UpdateRespawn can create one.
            Player.m_localPlayer = null;
            game.UpdateRespawn(0);
            Assert.False(Player.m_localPlayer);

            // Destroying the plugin releases its hold, so the next respawn call creates the
            // player.
            Object.Destroy(plugin);
            game.UpdateRespawn(0);
            Assert.True(Player.m_localPlayer);

            // A reload must keep the value edited in the file rather than rewrite the default.
            File.WriteAllText(file, text.Replace("Hare curing = false", "Hare curing = true"));
            Object.Destroy(Load());
            Assert.Contains("Hare curing = true", File.ReadAllText(file));
        }
    }
}
