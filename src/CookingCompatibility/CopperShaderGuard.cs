/*
 * Hooks the CookingAdditions shader replacement method with a Harmony prefix and postfix so that
 * copper materials keep a working Standard shader. The prefix scans the queued prefabs for
 * materials named bca_copper, remembers a usable shader for each in a static map, and passes the
 * list on as Harmony state. The postfix restores the remembered shader, or failing that, the
 * single usable loaded Standard shader. Install must run before the swap happens, and Clear resets
 * all static state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CookingCompatibility
{
    /// <summary>Restores only copper pieces changed by CookingAdditions during its delayed full replacement.</summary>
    internal static class CopperShaderGuard
    {
        private static readonly Dictionary<Material, Shader> remembered = new Dictionary<Material, Shader>();
        private static FieldInfo queuedPrefabs;
        private static Action<string> log;
        private static bool warned;

        internal static void Install(Assembly cooking, Harmony harmony, Action<string> report)
        {
            // When there is no graphics device, such as on a headless server, no patch is
            // installed.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            Type replacer = cooking.GetType("CookingAdditions.Functions.ShaderReplacer", true);
            MethodInfo trigger = replacer.GetMethod("ReplaceShaderPatch", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo queue = replacer.GetField("GOToSwap", BindingFlags.NonPublic | BindingFlags.Static);
            // The reflected method and field must have exactly the expected shape. Any mismatch
            // throws before anything is patched.
            if (trigger == null || trigger.ReturnType != typeof(void) || trigger.GetParameters().Length != 0
                || queue == null || queue.FieldType != typeof(List<GameObject>))
                throw new NotSupportedException("CookingAdditions copper shader binding changed.");
            queuedPrefabs = queue;
            log = report;
            harmony.Patch(trigger, prefix: new HarmonyMethod(typeof(CopperShaderGuard), nameof(BeforeSwap)),
                postfix: new HarmonyMethod(typeof(CopperShaderGuard), nameof(AfterSwap)));
            report("Cooking copper shader guard prepared for grill and pot materials.");
        }

        /// <summary>
        /// A shader counts as usable only if it is named Standard, is supported by the current
        /// hardware and has at least one pass.
        /// </summary>
        private static bool Usable(Shader shader) => shader && shader.name == "Standard"
            && shader.isSupported && shader.passCount > 0;

        private static bool Target(Material material) => material && material.name == "bca_copper";

        /// <summary>
        /// __state is created empty first, so the postfix still receives a list when the capture
        /// throws partway through.
        /// </summary>
        private static void BeforeSwap(out List<Material> __state)
        {
            __state = new List<Material>();
            try
            {
                var stale = new List<Material>();
                // Entries whose material was destroyed or whose shader is no longer usable are
                // pruned first. They are removed after the loop so the dictionary is not changed
                // while it is being enumerated.
                foreach (KeyValuePair<Material, Shader> pair in remembered)
                    if (!pair.Key || !Usable(pair.Value)) stale.Add(pair.Key);
                foreach (Material material in stale) remembered.Remove(material);
                var seen = new HashSet<Material>();
                if (!(queuedPrefabs.GetValue(null) is List<GameObject> prefabs)) return;
                foreach (GameObject prefab in prefabs)
                {
                    if (!prefab) continue;
                    foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!renderer) continue;
                        foreach (Material material in renderer.sharedMaterials)
                        {
                            // seen skips a material shared by several renderers. A shader
                            // remembered earlier is kept and is not overwritten by a later
                            // capture.
                            if (!Target(material) || !seen.Add(material)) continue;
                            __state.Add(material);
                            if (!remembered.ContainsKey(material) && Usable(material.shader))
                                remembered[material] = material.shader;
                        }
                    }
                }
            }
            catch (Exception exception) { Warn("Copper shader capture skipped: " + exception.Message); }
        }

        private static void AfterSwap(List<Material> __state)
        {
            try
            {
                if (__state == null) return;
                foreach (Material material in __state)
                {
                    if (!Target(material)) continue;
                    // The cases run in order: restore the remembered shader, else keep and
                    // remember a current shader that is still usable, else search the loaded
                    // shaders.
                    if (remembered.TryGetValue(material, out Shader saved) && Usable(saved))
                    {
                        if (material.shader != saved) material.shader = saved;
                        continue;
                    }
                    if (Usable(material.shader)) { remembered[material] = material.shader; continue; }
                    Shader fallback = null;
                    bool ambiguous = false;
                    foreach (Shader shader in Resources.FindObjectsOfTypeAll<Shader>())
                    {
                        if (!Usable(shader)) continue;
                        // The fallback is used only if every usable loaded shader is the same
                        // object. Two distinct usable Standard shaders count as ambiguous.
                        if (fallback && fallback != shader) { ambiguous = true; break; }
                        fallback = shader;
                    }
                    if (!ambiguous && fallback)
                    {
                        material.shader = fallback;
                        remembered[material] = fallback;
                    }
                    else Warn("No unambiguous supported Standard shader for the cooking copper material; leaving it unchanged.");
                }
            }
            catch (Exception exception) { Warn("Copper shader restore skipped: " + exception.Message); }
        }

        private static void Warn(string message)
        {
            // Only the first warning is logged until Clear resets the flag.
            if (warned) return;
            warned = true;
            log?.Invoke(message);
        }

        internal static void Clear()
        {
            remembered.Clear(); queuedPrefabs = null; log = null; warned = false;
        }
    }
}
