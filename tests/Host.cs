using System;
using System.IO;
using BepInEx;
using CookingCompatibility;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    /// <summary>Does the loader's and the game's part for one test: a config folder, a captured log, frames.</summary>
    public abstract class Host : IDisposable {
        protected readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        protected readonly GameObject manager = new GameObject("BepInEx_Manager");

        protected Host() {
            Paths.ConfigPath = Directory.CreateTempSubdirectory("config").FullName;
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            Console.SetOut(log);
        }

        protected Plugin Load() => manager.AddComponent<Plugin>();

        protected static void Frames(int count) {
            for (int i = 0; i < count; i++) { MonoBehaviour.RunFrame(); System.Threading.Thread.Sleep(2); }
        }

        public virtual void Dispose() {
            UnityEngine.Object.Destroy(manager);
            Console.SetOut(console);
        }
    }
}
