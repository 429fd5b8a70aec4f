/*
 * Sets up what the mod loader and the game provide for one test: a fresh temporary config folder,
 * Console output captured in a StringWriter that tests search, GameObjects tracked for teardown,
 * and a frame pump that waits on conditions. Console.Out and the game singletons are process-wide,
 * so parallel test runs are turned off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using CookingCompatibility;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    /// <summary>Does the loader's and the game's part for one test: a config folder, a captured log, a world, frames.</summary>
    public abstract class Host : IDisposable {
        /// <summary>
        /// RPC names that the tests register and invoke on raw ZRpc connections. The sync name is
        /// joined with a space, whereas the others use a dot.
        /// </summary>
        protected const string Hello = Plugin.Id + ".Hello", Ack = Plugin.Id + ".Ack", Error = Plugin.Id + ".Error", Sync = Plugin.Id + " ConfigSync";
        protected readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private readonly List<GameObject> created = new List<GameObject>();
        protected readonly GameObject manager;

        protected Host() {
            // Each test gets its own temporary config folder, so config files written by earlier
            // tests are never read.
            Paths.ConfigPath = Directory.CreateTempSubdirectory("config").FullName;
            // Clearing the registry drops plugins registered by earlier tests before this test
            // adds any.
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            Console.SetOut(log);
            // Created in the constructor, before anything else, so Dispose destroys it last.
            manager = Make("BepInEx_Manager");
        }

        protected GameObject Make(string name) {
            var made = new GameObject(name);
            created.Add(made);
            return made;
        }

        protected Plugin Load() => manager.AddComponent<Plugin>();

        /// <summary>The world's ObjectDB, holding Wood, which scene setup waits for.</summary>
        protected void World() {
            Make("_GameMain").AddComponent<ObjectDB>();
            Item("Wood");
        }

        protected ItemDrop Item(string name) {
            var item = Make(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = "$" + name;
            item.m_itemData.m_dropPrefab = item.gameObject;
            ObjectDB.instance.m_items.Add(item.gameObject);
            return item;
        }

        protected static void Support(Plugin plugin, params string[] ids) {
            // Reads the plugin's private supported-id set by reflection and adds ids in place. Ids
            // already present are ignored by the set.
            var supported = (HashSet<string>)typeof(Plugin).GetField("supported", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);
            supported.UnionWith(ids);
        }

        /// <summary>Starts a server scene holding these prefabs and waits until setup is done; returns the fingerprint.</summary>
        protected string ServerScene(params GameObject[] prefabs) {
            // Reuses a running network instance if there is one; otherwise it starts a listening
            // server on a free port.
            if (!ZNet.instance) Make("_NetworkMain").AddComponent<ZNet>().Listen("127.0.0.1", FreePort());
            // Only log text written after this point is searched, so an older fingerprint line
            // cannot match.
            int start = log.ToString().Length;
            Make("_ZNetScene").AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
            Until(() => log.ToString().Substring(start).Contains("; fingerprint "));
            string text = log.ToString();
            // Skips 14 characters, the length of "; fingerprint ", and takes the next 64 as the
            // fingerprint. A line ending "...; fingerprint " followed by 64 characters yields
            // exactly those 64.
            return text.Substring(text.IndexOf("; fingerprint ", start) + 14, 64);
        }

        protected static int FreePort() {
            // Port 0 makes the OS choose a free port. The listener is stopped so the caller can
            // bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        protected static void Until(Func<bool> done) {
            // Runs frames until the condition holds and fails the test after 20 seconds. The 2 ms
            // sleep gives socket traffic time to arrive between frames.
            var clock = Stopwatch.StartNew();
            while (!done()) {
                Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
                MonoBehaviour.RunFrame();
                System.Threading.Thread.Sleep(2);
            }
        }

        public virtual void Dispose() {
            // Destroys objects in reverse creation order, then any spawned player, and finally
            // restores the real console.
            for (int i = created.Count - 1; i >= 0; i--) UnityEngine.Object.Destroy(created[i]);
            if (Player.m_localPlayer) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            Console.SetOut(console);
        }
    }
}
