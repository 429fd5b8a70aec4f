// Stand-in for the game engine (UnityEngine): objects with the engine's null rules, game objects
// and components, coroutines run by the host's frame loop, time, materials, shaders and renderers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public enum FindObjectsSortMode { None }

    public class Object {
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        public Object() { live.Add(this); }

        // A destroyed or missing object tests false and equals null.
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object unity ? this == unity : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Instantiating a component here copies only that component, still pointing at the same
        /// game object and absent from its component list, unlike Unity, which clones the
        /// component's whole game object.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object {
            var copy = (T)original.Copy();
            copy.name = original.name + "(Clone)";
            if (copy is GameObject gameObject) gameObject.Awaken();
            return copy;
        }

        internal virtual Object Copy() {
            var copy = (Object)MemberwiseClone();
            live.Add(copy);
            return copy;
        }

        /// <summary>
        /// Destruction is immediate here, with components removed and OnDestroy sent at once,
        /// whereas Unity defers Object.Destroy until after the current frame's update.
        /// </summary>
        public static void Destroy(Object value) {
            if (!value) return;
            if (value is GameObject gameObject) foreach (Component component in gameObject.Components.ToArray()) Destroy(component);
            if (value is Component part) part.gameObject.Components.Remove(part);
            if (value is MonoBehaviour behaviour) behaviour.Send("OnDestroy");
            value.destroyed = true;
            live.Remove(value);
        }

        /// <summary>
        /// Returns every object created and not yet destroyed, with no check of whether it is
        /// active or in a scene, unlike Unity, which leaves out inactive objects and assets.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => live.OfType<T>().ToArray();
    }

    public static class Resources {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);
    }

    public class GameObject : Object {
        internal List<Component> Components = new List<Component>();
        public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component, new() {
            var component = new T { gameObject = this };
            Components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Searches only this object's own components and ignores includeInactive, whereas Unity
        /// also searches the children under its transform.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Components.OfType<T>().ToArray();

        internal override Object Copy() {
            var copy = (GameObject)base.Copy();
            copy.Components = Components.Select(c => (Component)c.Copy()).ToList();
            foreach (Component component in copy.Components) component.gameObject = copy;
            return copy;
        }

        internal void Awaken() { foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().ToArray()) behaviour.Send("Awake"); }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component {
        public Vector3 position;
    }

    public class Coroutine {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal float WakeAt;
        internal MonoBehaviour Owner;
    }

    public class WaitForSeconds {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class WaitForSecondsRealtime : WaitForSeconds {
        public WaitForSecondsRealtime(float seconds) : base(seconds) { }
    }

    public class MonoBehaviour : Component {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        internal void Send(string message) {
            for (Type type = GetType(); type != null; type = type.BaseType) {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(this, null); return; }
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine) {
            var coroutine = new Coroutine { Owner = this };
            coroutine.Frames.Push(routine);
            running.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => running.Remove(routine);

        /// <summary>The host's frame: every coroutine whose wait is over runs to its next yield.</summary>
        public static void RunFrame() {
            foreach (Coroutine coroutine in running.ToArray())
                if (running.Contains(coroutine) && Time.realtimeSinceStartup >= coroutine.WakeAt) Step(coroutine);
        }

        private static void Step(Coroutine coroutine) {
            while (true) {
                if (!coroutine.Owner || coroutine.Frames.Count == 0) { running.Remove(coroutine); return; }
                IEnumerator top = coroutine.Frames.Peek();
                if (!top.MoveNext()) { coroutine.Frames.Pop(); continue; }
                if (top.Current is IEnumerator nested) { coroutine.Frames.Push(nested); continue; }
                // WaitForSeconds and WaitForSecondsRealtime both wait on the real clock here,
                // whereas Unity's WaitForSeconds counts scaled game time.
                coroutine.WakeAt = top.Current is WaitForSeconds wait ? Time.realtimeSinceStartup + wait.Seconds : 0;
                return;
            }
        }
    }

    public static class Time {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double skipped;
        public static float realtimeSinceStartup => (float)(clock.Elapsed.TotalSeconds + skipped);
        /// <summary>Lets the host move the clock on, as a long wait would.</summary>
        public static void Skip(float seconds) => skipped += seconds;
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public class Sprite : Object { }

    public class Shader : Object {
        public bool isSupported = true;
        public int passCount = 1;
    }

    public class Material : Object {
        public Shader shader;
    }

    public class Renderer : Component {
        public Material[] sharedMaterials = new Material[0];
    }

    public static class SystemInfo {
        /// <summary>The host says whether there is a graphics device; none by default.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering {
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
