/*
 * Drives the cooking recipe handshake from both ends over loopback sockets: a bare ZRpc client
 * talks to the plugin's server, a bare ZRpc server talks to its client, and the client coroutine
 * also runs alone with fake delegates. Each socket test waits for the server's config sync to
 * learn the fingerprint. It then sends or answers a hello and checks the ack or error messages,
 * the log, and whether the player may spawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CookingCompatibility;
using UnityEngine;
using Xunit;

namespace Tests {
    public class HandshakeTests : Host {
        [Theory, InlineData("matching"), InlineData("other"), InlineData("none")]
        public void ServerAcksAMatchingHelloAndRejectsAnotherOrNone(string hello) {
            World();
            Load();
            int port = FreePort();
            var network = Make("_NetworkMain").AddComponent<ZNet>();
            network.Listen("127.0.0.1", port);
            var scene = Make("_ZNetScene").AddComponent<ZNetScene>();
            var raw = new ZRpc(new TcpClient("127.0.0.1", port));
            var seen = new List<string>();
            string published = null;
            // The sync payload is tab-separated and the fingerprint is its last field. An empty
            // last field also lands here, which the matching case later waits for.
            raw.Register<string>(Sync, (_, payload) => published = payload.Split('\t').Last());
            raw.Register<string>(Ack, (_, value) => seen.Add("ack " + value));
            raw.Register<string>(Error, (_, reason) => seen.Add("error " + reason));
            raw.Register<int>("Error", (_, code) => seen.Add("game error " + code));
            // Each Update pumps the socket and returns false once it closes, so this loop ends
            // only after the server has published a well-formed fingerprint.
            Until(() => raw.Update() && Rules.ValidDigest(published));
            Assert.Contains("Resolved 0 alternative recipes; fingerprint " + published, log.ToString());

            // With no hello sent, game time jumps 181 seconds so the server stops waiting and
            // sends its timeout reason.
            if (hello == "none") Time.Skip(181f);
            else raw.Invoke(Hello, hello == "matching" ? published : new string('A', 64));
            if (hello == "matching") {
                Until(() => raw.Update() && seen.Count > 0);
                Assert.Equal(new[] { "ack " + published }, seen);
                Assert.Contains("Accepted matching cooking recipes from peer 1", log.ToString());
                // Destroying the scene makes the server publish a sync whose last field is empty,
                // which the next loop waits for.
                UnityEngine.Object.Destroy(scene.gameObject);
                Until(() => raw.Update() && published == "");
            } else {
                // A rejected peer is disconnected, so Update eventually returns false and ends the
                // wait.
                Until(() => !raw.Update());
                string reason = hello == "other" ? "Cooking recipe mismatch. Install the same supported food mods and native recipe settings as the server." : "Cooking recipe handshake timed out. Check Cooking Compatibility and its dependencies, then restart.";
                // The plugin's own reason must arrive before the game's Error call with code 3.
                Assert.Equal(new[] { "error " + reason, "game error 3" }, seen);
                Assert.Empty(network.GetPeers());
            }
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ClientSpawnsOnlyAfterTheServersAckAndFailsOnItsError(bool acked) {
            World();
            Load();
            int port = FreePort();
            // A bare listener acts as the server, so the test controls every call that the
            // plugin's client receives.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var network = Make("_NetworkMain").AddComponent<ZNet>();
            var scene = Make("_ZNetScene").AddComponent<ZNetScene>();
            var game = Make("_Game").AddComponent<Game>();
            network.Connect("127.0.0.1", port);
            var raw = new ZRpc(listener.AcceptTcpClient());
            // Only one connection is needed, so the listener stops once the client is accepted.
            listener.Stop();
            string hello = null;
            raw.Register<string>(Hello, (_, value) => hello = value);
            // Computes the fingerprint that a server with the default modules would publish, so it
            // can be sent to the client.
            var server = new ContentSession(ObjectDB.instance, scene);
            server.Prepare(new HashSet<string>(), new HashSet<string>(Rules.Modules.Where(Rules.DefaultEnabled)), true);
            // Uses the server's sync format; the client takes the last tab field and echoes it
            // back as its hello.
            raw.Invoke(Sync, "V\tResolved cooking recipe fingerprint\t" + server.Fingerprint);

            Until(() => raw.Update() && hello != null);
            Assert.Equal(server.Fingerprint, hello);
            // Until the server answers, the plugin holds respawn, so no local player exists yet.
            game.UpdateRespawn(0);
            Assert.False(Player.m_localPlayer);

            raw.Invoke(acked ? Ack : Error, acked ? hello : "The server refuses these recipes.");
            if (acked) {
                Until(() => log.ToString().Contains("Cooking recipe handshake accepted by server."));
                game.UpdateRespawn(0);
                Assert.True(Player.m_localPlayer);
            } else {
                Until(() => !raw.Update());
                Assert.Contains("[Error:Cooking Compatibility] The server refuses these recipes.", log.ToString());
                // A server error leaves the game in its version-error status, still without a
                // player.
                Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.GetConnectionStatus());
                game.UpdateRespawn(0);
                Assert.False(Player.m_localPlayer);
            }
        }

        [Fact]
        public void ClientHandshakeFailsWithoutPeerWithoutAckAndWhenTheSendThrows() {
            // Runs the client coroutine to completion with a fake clock. Each wait step adds one
            // second, so any timeout inside it is reached without real delay, and the captured
            // failure reason is returned.
            string Run(Func<string> peer, Action<string> send) {
                float now = 0f;
                string failure = null;
                var run = ClientHandshake.Run(() => true, peer, send, () => false, () => now, () => { now += 1f; return null; }, reason => failure = reason);
                while (run.MoveNext()) { }
                return failure;
            }
            // Three cases: no peer ever appears, the peer never acks, and sending the hello
            // throws, in which case the exception message is appended to the reason.
            Assert.Equal("Timed out waiting for the server connection before the cooking recipe handshake.", Run(() => null, _ => { }));
            Assert.Equal("Server did not acknowledge the cooking recipe fingerprint.", Run(() => "server", _ => { }));
            Assert.Equal("Could not send the cooking recipe fingerprint: refused", Run(() => "server", _ => throw new InvalidOperationException("refused")));
        }
    }
}
