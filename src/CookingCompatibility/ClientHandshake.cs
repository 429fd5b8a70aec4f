/*
 * Runs a client-side handshake as a coroutine. On each pass it looks for a server peer, sends the
 * hello once through the supplied delegate, and then waits for an acknowledgement until a fixed
 * deadline. If the deadline passes while the session is still current, it reports the failure
 * through the callback.
 */
using System;
using System.Collections;

namespace CookingCompatibility {
    /// <summary>Waits for the server connection, sends the fingerprint once and awaits its acknowledgement within a timeout.</summary>
    internal static class ClientHandshake {
        internal const string MinimumPeerVersion = "0.1.4";
        internal const float TimeoutSeconds = 60f;

        internal static IEnumerator Run<TPeer>(Func<bool> currentSession,
            Func<TPeer> serverPeer, Action<TPeer> sendHello, Func<bool> acknowledged,
            Func<float> clock, Func<object> wait, Action<string> fail) where TPeer : class {
            // The deadline is set once at the start, so the 60 seconds covers both waiting for a
            // peer and waiting for the acknowledgement.
            float deadline = clock() + TimeoutSeconds;
            bool sent = false;
            while (currentSession()) {
                if (sent && acknowledged()) yield break;
                if (clock() >= deadline) {
                    fail(sent
                        ? "Server did not acknowledge the cooking recipe fingerprint."
                        : "Timed out waiting for the server connection before the cooking recipe handshake.");
                    yield break;
                }
                if (!sent) {
                    TPeer peer = serverPeer();
                    if (peer != null) {
                        // The hello is marked as sent before sendHello is called, so a send that
                        // throws is never retried.
                        sent = true;
                        try {
                            sendHello(peer);
                        } catch (Exception exception) {
                            if (currentSession()) fail(
                                "Could not send the cooking recipe fingerprint: " + exception.Message);
                            yield break;
                        }
                        // Sending may end the session or be acknowledged at once, and this check
                        // avoids one extra wait in that case.
                        if (!currentSession() || acknowledged()) yield break;
                    }
                }
                yield return wait();
            }
        }
    }
}
