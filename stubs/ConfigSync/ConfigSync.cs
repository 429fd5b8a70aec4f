// Stand-in for the config sync library (ConditionalConfigSync): on each new connection a server
// sends its synced entries and custom values to the client, and again to every client when a value
// is assigned with notification; a client takes them and is no longer the source of truth.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace ConditionalConfigSync {
    public class ConfigSync {
        private static readonly Dictionary<string, ConfigSync> instances = new Dictionary<string, ConfigSync>();
        private readonly string name;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        internal readonly List<CustomSyncedValueBase> values = new List<CustomSyncedValueBase>();
        public string DisplayName, CurrentVersion, MinimumRequiredVersion;
        public bool ModRequired;
        public bool IsSourceOfTruth { get; private set; } = true;
        public bool InitialSyncDone { get; private set; }

        static ConfigSync() {
            new Harmony("ConditionalConfigSync").Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(PeerConnected)));
        }

        public ConfigSync(string name) { this.name = name; instances[name] = this; }

        public void AddConfigEntry<T>(ConfigEntry<T> entry) => entries.Add(entry);
        public void AddLockingConfigEntry<T>(ConfigEntry<T> entry) => entries.Add(entry);

        private string Rpc => name + " ConfigSync";

        private string Payload() => string.Join("\n", entries.Select(e => "E\t" + e.Section + "\t" + e.Key + "\t" + e.BoxedValue)
            .Concat(values.Select(v => "V\t" + v.Identifier + "\t" + v.Text)));

        private static void PeerConnected(ZNet __instance, ZNetPeer peer) {
            foreach (ConfigSync sync in instances.Values) {
                if (__instance.IsServer()) peer.m_rpc.Invoke(sync.Rpc, sync.Payload());
                else peer.m_rpc.Register<string>(sync.Rpc, (_, payload) => sync.Receive(payload));
            }
        }

        internal void Broadcast() {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) peer.m_rpc.Invoke(Rpc, Payload());
        }

        private void Receive(string payload) {
            IsSourceOfTruth = false;
            foreach (string[] row in payload.Split('\n').Select(line => line.Split('\t'))) {
                ConfigEntryBase entry = row[0] == "E" ? entries.FirstOrDefault(e => e.Section == row[1] && e.Key == row[2]) : null;
                if (entry != null) entry.BoxedValue = row[3];
                else if (row[0] == "V") values.FirstOrDefault(v => v.Identifier == row[1])?.SetText(row[2]);
            }
            InitialSyncDone = true;
        }
    }

    public abstract class CustomSyncedValueBase {
        internal readonly string Identifier;
        protected CustomSyncedValueBase(string identifier) { Identifier = identifier; }
        internal abstract string Text { get; }
        internal abstract void SetText(string text);
    }

    public class CustomSyncedValue<T> : CustomSyncedValueBase {
        private readonly ConfigSync sync;
        public T Value { get; private set; }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(identifier) {
            sync = configSync;
            Value = value;
            configSync.values.Add(this);
        }

        internal override string Text => Convert.ToString(Value);
        internal override void SetText(string text) => Value = (T)Convert.ChangeType(text, typeof(T));

        public void AssignLocalValueAndNotify(T value) {
            Value = value;
            sync.Broadcast();
        }

        public void AssignLocalValueIfChanged(T value) {
            if (!Equals(Value, value)) AssignLocalValueAndNotify(value);
        }
    }
}
