// Stand-in for the game's network (ZNet, ZNetPeer, ZRpc): a server and a client process carry RPCs
// with string and int arguments over TCP; handlers run on the receiving side's frame loop.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class ZRpc {
    private readonly TcpClient socket;
    private readonly BinaryWriter writer;
    private readonly ConcurrentQueue<(string Method, object[] Arguments)> inbox = new ConcurrentQueue<(string, object[])>();
    private readonly Dictionary<string, Action<object[]>> handlers = new Dictionary<string, Action<object[]>>();
    private volatile bool closed;

    public ZRpc(TcpClient socket) {
        this.socket = socket;
        writer = new BinaryWriter(socket.GetStream());
        new Thread(Receive) { IsBackground = true }.Start();
    }

    private void Receive() {
        try {
            var reader = new BinaryReader(socket.GetStream());
            while (true) {
                string method = reader.ReadString();
                var arguments = new object[reader.ReadInt32()];
                for (int i = 0; i < arguments.Length; i++) arguments[i] = reader.ReadBoolean() ? reader.ReadString() : reader.ReadInt32();
                inbox.Enqueue((method, arguments));
            }
        } catch (Exception) { }
        closed = true;
    }

    public void Register<T>(string name, Action<ZRpc, T> handler) => handlers[name] = arguments => handler(this, (T)arguments[0]);

    public void Invoke(string method, params object[] parameters) {
        try {
            writer.Write(method);
            writer.Write(parameters.Length);
            foreach (object parameter in parameters) {
                writer.Write(parameter is string);
                if (parameter is string text) writer.Write(text); else writer.Write((int)parameter);
            }
            writer.Flush();
        } catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException) { }
    }

    /// <summary>Runs the handlers of what has arrived; false once the connection is closed.</summary>
    public bool Update() {
        bool open = !closed;
        while (inbox.TryDequeue(out var message))
            if (handlers.TryGetValue(message.Method, out var handler)) handler(message.Arguments);
        return open;
    }

    public void Close() {
        try { socket.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
        socket.Close();
    }
}

public class ZNetPeer {
    public ZRpc m_rpc;
    public long m_uid;
    public bool IsReady() => m_rpc != null;
}

public class ZNet : MonoBehaviour {
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }
    public static ZNet instance;
    private static ConnectionStatus status;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    private TcpListener listener;
    private bool server;
    private long lastUid;

    private void Awake() {
        instance = this;
        status = ConnectionStatus.None;
        StartCoroutine(Pump());
    }

    private void OnDestroy() {
        listener?.Stop();
        foreach (ZNetPeer peer in peers) peer.m_rpc.Close();
        if (instance == this) instance = null;
    }

    public void Listen(string address, int port) {
        server = true;
        listener = new TcpListener(IPAddress.Parse(address), port);
        listener.Start();
    }

    public void Connect(string address, int port) {
        status = ConnectionStatus.Connecting;
        var socket = new TcpClient();
        try { socket.Connect(address, port); } catch (SocketException) { status = ConnectionStatus.ErrorConnectFailed; return; }
        status = ConnectionStatus.Connected;
        Add(socket);
    }

    private void Add(TcpClient socket) {
        var peer = new ZNetPeer { m_rpc = new ZRpc(socket), m_uid = ++lastUid };
        peers.Add(peer);
        // The game's own error, sent by a server before it disconnects a client.
        if (!server) peer.m_rpc.Register<int>("Error", (_, code) => status = (ConnectionStatus)code);
        Console.WriteLine("[Host] peer connected: " + peer.m_uid);
        OnNewConnection(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { }

    private IEnumerator Pump() {
        while (true) {
            while (listener != null && listener.Pending()) Add(listener.AcceptTcpClient());
            foreach (ZNetPeer peer in peers.ToArray())
                if (peers.Contains(peer) && !peer.m_rpc.Update()) Disconnect(peer);
            yield return null;
        }
    }

    public bool IsServer() => server;
    public ZNetPeer GetServerPeer() => server ? null : peers.FirstOrDefault();
    public List<ZNetPeer> GetPeers() => peers;

    public void Disconnect(ZNetPeer peer) {
        if (!peers.Remove(peer)) return;
        peer.m_rpc.Close();
        if (!server && status == ConnectionStatus.Connected) status = ConnectionStatus.ErrorDisconnected;
        Console.WriteLine("[Host] peer disconnected: " + peer.m_uid);
    }

    public static ConnectionStatus GetConnectionStatus() => instance && instance.server ? ConnectionStatus.Connected : status;
    public static void SetExternalError(ConnectionStatus error) => status = error;
}
