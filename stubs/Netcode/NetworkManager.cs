// Stand-in (a small working replacement) for Unity Netcode for GameObjects: host or client over TCP on loopback.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        private const byte Welcome = 1, SpawnMsg = 2, DespawnMsg = 3, Named = 4;
        private static readonly byte[] Accepted = new byte[0];

        private sealed class Conn
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public ulong Id;
            public int Session;

            public void Send(byte[] frame)
            {
                var b = new byte[frame.Length + 4];
                BinaryPrimitives.WriteInt32LittleEndian(b, frame.Length);
                frame.CopyTo(b, 4);
                try { Stream.Write(b); } catch (Exception) { Tcp.Close(); }
            }
        }

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        /// <summary>
        /// Address and port sit on the manager here; Netcode reads them from its transport, such as
        /// UnityTransport's connection data.
        /// </summary>
        public string ConnectAddress = IPAddress.Loopback.ToString();
        public int ConnectPort;

        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public IReadOnlyList<ulong> ConnectedClientsIds => _ids;
        public ulong LocalClientId { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private readonly List<ulong> _ids = new List<ulong>();
        private readonly Dictionary<ulong, Conn> _clients = new Dictionary<ulong, Conn>();
        private readonly ConcurrentQueue<(Conn c, byte[] data)> _queue = new ConcurrentQueue<(Conn, byte[])>();
        private TcpListener _listener;
        private Conn _host;
        private int _session;
        private ulong _nextObject, _nextClient;

        private void Awake() => Singleton = this;

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null || prefab.GetComponent<NetworkObject>() == null)
                throw new ArgumentException("Netcode: a network prefab needs a NetworkObject at its root");
            if (!NetworkConfig.Prefabs.Prefabs.Any(p => p.Prefab == prefab))
                NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }

        public bool StartHost()
        {
            if (IsListening) return false;
            // Binds to loopback whatever ConnectAddress says, so only clients on this machine can
            // join; a port of 0 takes a free port, which is written back to ConnectPort once
            // listening.
            var listener = new TcpListener(IPAddress.Loopback, ConnectPort);
            try { listener.Start(); }
            catch (SocketException e) { Console.Error.WriteLine($"Netcode: cannot listen on port {ConnectPort}: {e.Message}"); return false; }
            _listener = listener;
            ConnectPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            Begin(true);
            int session = _session;
            new Thread(() =>
            {
                try { while (true) Open(listener.AcceptTcpClient(), session, true); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            Console.Out.WriteLine($"Netcode: host listening on port {ConnectPort}");
            OnClientConnectedCallback?.Invoke(0);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            var tcp = new TcpClient();
            try { tcp.Connect(ConnectAddress, ConnectPort); }
            catch (Exception e) { Console.Error.WriteLine($"Netcode: cannot connect to {ConnectAddress}:{ConnectPort}: {e.Message}"); tcp.Dispose(); return false; }
            Begin(false);
            _host = Open(tcp, _session, false);
            return true;
        }

        private void Begin(bool host)
        {
            _session++;
            IsListening = true;
            IsServer = host;
            LocalClientId = 0;
            _ids.Clear();
            if (host) _ids.Add(0);
            CustomMessagingManager = new CustomMessagingManager(this);
            _nextObject = _nextClient = 1;
        }

        /// <summary>
        /// Shutdown completes at once here and drops queued messages; Netcode's Shutdown only
        /// starts it, takes a discardMessageQueue flag and finishes in a later update.
        /// </summary>
        public void Shutdown()
        {
            if (!IsListening) return;
            _session++;
            IsListening = IsServer = false;
            _listener?.Stop();
            foreach (Conn c in _clients.Values.Append(_host)) c?.Tcp.Close();
            (_listener, _host, LocalClientId, CustomMessagingManager) = (null, null, 0, null);
            _clients.Clear();
            _queue.Clear();
            _ids.Clear();
            List<NetworkObject> spawned = SpawnManager.SpawnedObjects.Values.ToList();
            SpawnManager.SpawnedObjects.Clear();
            foreach (NetworkObject o in spawned)
            {
                o.IsSpawned = false;
                if (o != null) foreach (NetworkBehaviour b in o.Behaviours) Call(b.OnNetworkDespawn);
            }
        }

        private Conn Open(TcpClient tcp, int session, bool accepted)
        {
            tcp.NoDelay = true;
            var c = new Conn { Tcp = tcp, Stream = tcp.GetStream(), Session = session };
            if (accepted) _queue.Enqueue((c, Accepted));
            new Thread(() =>
            {
                try
                {
                    var head = new byte[4];
                    while (true)
                    {
                        c.Stream.ReadExactly(head);
                        var frame = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
                        c.Stream.ReadExactly(frame);
                        _queue.Enqueue((c, frame));
                    }
                }
                catch (Exception) { }
                _queue.Enqueue((c, null));
            }) { IsBackground = true }.Start();
            return c;
        }

        private void Update()
        {
            while (_queue.TryDequeue(out var e))
            {
                try { Handle(e.c, e.data); }
                catch (Exception ex) { Console.Error.WriteLine($"Netcode: {ex}"); }
            }
        }

        private void Handle(Conn c, byte[] data)
        {
            if (c != null && c.Session != _session || !IsListening)
            {
                if (c != null && data == Accepted) c.Tcp.Close();
                return;
            }
            if (data == null) { Closed(c); return; }
            if (data == Accepted) { Accept(c); return; }
            var r = new FastBufferReader(data);
            r.ReadValueSafe(out byte kind);
            if (kind == Named)
            {
                r.ReadValueSafe(out string name);
                CustomMessagingManager.Receive(c != null && IsServer ? c.Id : 0, name, r.ReadBytes());
                return;
            }
            if (IsServer) return;
            if (kind == Welcome)
            {
                r.ReadValueSafe(out ulong id);
                LocalClientId = id;
                _ids.Clear();
                _ids.Add(id);
                OnClientConnectedCallback?.Invoke(id);
            }
            else if (kind == SpawnMsg) ClientSpawn(r);
            else if (kind == DespawnMsg)
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out bool destroy);
                if (SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject o)) Despawn(o, destroy, true);
            }
        }

        /// <summary>
        /// Every connecting client is accepted; there is no connection approval step like the one
        /// Netcode offers through ConnectionApprovalCallback.
        /// </summary>
        private void Accept(Conn c)
        {
            if (!IsServer) { c.Tcp.Close(); return; }
            c.Id = _nextClient++;
            _clients[c.Id] = c;
            _ids.Add(c.Id);
            c.Send(Frame(Welcome, w => w.WriteValueSafe(c.Id)));
            foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values.OrderBy(o => o.NetworkObjectId).ToList())
                c.Send(SpawnFrame(o));
            OnClientConnectedCallback?.Invoke(c.Id);
        }

        private void Closed(Conn c)
        {
            if (IsServer)
            {
                if (!_clients.Remove(c.Id)) return;
                _ids.Remove(c.Id);
                OnClientDisconnectCallback?.Invoke(c.Id);
                return;
            }
            ulong id = LocalClientId;
            Console.Out.WriteLine("Netcode: disconnected from host");
            Shutdown();
            OnClientDisconnectCallback?.Invoke(id);
        }

        internal void SendNamed(string name, ulong to, byte[] body)
        {
            if (!IsListening) return;
            byte[] f = Frame(Named, w => { w.WriteValueSafe(name); w.WriteBytes(body); });
            if (IsServer)
            {
                if (to == 0) _queue.Enqueue((null, f));
                else if (_clients.TryGetValue(to, out Conn c)) c.Send(f);
            }
            else if (to == 0) _host.Send(f);
        }

        internal void Spawn(NetworkObject o)
        {
            if (o.IsSpawned) return;
            o.NetworkObjectId = _nextObject++;
            o.OwnerClientId = 0;
            o.IsSpawned = true;
            SpawnManager.SpawnedObjects[o.NetworkObjectId] = o;
            foreach (NetworkBehaviour b in o.Behaviours) Call(b.OnNetworkSpawn);
            byte[] f = SpawnFrame(o);
            foreach (Conn c in _clients.Values) c.Send(f);
        }

        internal void Despawn(NetworkObject o, bool destroy, bool local)
        {
            if (!o.IsSpawned) return;
            ulong id = o.NetworkObjectId;
            SpawnManager.SpawnedObjects.Remove(id);
            o.IsSpawned = false;
            foreach (NetworkBehaviour b in o.Behaviours) Call(b.OnNetworkDespawn);
            if (IsServer)
            {
                byte[] f = Frame(DespawnMsg, w => { w.WriteValueSafe(id); w.WriteValueSafe(destroy || local); });
                foreach (Conn c in _clients.Values) c.Send(f);
            }
            if (destroy) Destroy(o.gameObject);
        }

        private void ClientSpawn(FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ulong owner);
            r.ReadValueSafe(out uint hash);
            r.ReadValueSafe(out Vector3 pos);
            r.ReadValueSafe(out Quaternion rot);
            r.ReadValueSafe(out int count);
            if (SpawnManager.SpawnedObjects.ContainsKey(id)) return;
            GameObject prefab = NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab)
                .FirstOrDefault(p => p != null && p.GetComponent<NetworkObject>() is NetworkObject n && n != null && n.Hash == hash);
            if (prefab == null) { Console.Error.WriteLine($"Netcode: no prefab with hash {hash}"); return; }
            NetworkObject o = Instantiate(prefab, pos, rot).GetComponent<NetworkObject>();
            o.NetworkObjectId = id;
            o.OwnerClientId = owner;
            o.IsSpawned = true;
            SpawnManager.SpawnedObjects[id] = o;
            NetworkBehaviour[] bs = o.Behaviours;
            for (int i = 0; i < count; i++)
            {
                byte[] payload = r.ReadBytes();
                if (i >= bs.Length) continue;
                var s = new BufferSerializer<IReaderWriter>(new FastBufferReader(payload), null);
                try { bs[i].Synchronize(ref s); }
                catch (Exception e) { Console.Error.WriteLine($"Netcode: {bs[i].GetType().Name}.OnSynchronize: {e}"); }
            }
            foreach (NetworkBehaviour b in bs) Call(b.OnNetworkSpawn);
        }

        /// <summary>
        /// Spawn data holds only id, owner, prefab hash, position, rotation and each behaviour's
        /// OnSynchronize bytes; Netcode also sends network variables, scale and parenting.
        /// </summary>
        private static byte[] SpawnFrame(NetworkObject o) => Frame(SpawnMsg, w =>
        {
            w.WriteValueSafe(o.NetworkObjectId);
            w.WriteValueSafe(o.OwnerClientId);
            w.WriteValueSafe(o.Hash);
            w.WriteValueSafe(o.transform.position);
            w.WriteValueSafe(o.transform.rotation);
            NetworkBehaviour[] bs = o.Behaviours;
            w.WriteValueSafe(bs.Length);
            foreach (NetworkBehaviour b in bs)
            {
                var bw = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
                var s = new BufferSerializer<IReaderWriter>(null, bw);
                try { b.Synchronize(ref s); }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"Netcode: {b.GetType().Name}.OnSynchronize: {e}");
                    bw = new FastBufferWriter(0, Allocator.Temp);
                }
                w.WriteBytes(bw.ToArray());
            }
        });

        private static byte[] Frame(byte kind, Action<FastBufferWriter> write)
        {
            var w = new FastBufferWriter(64, Allocator.Temp, int.MaxValue);
            w.WriteValueSafe(kind);
            write(w);
            return w.ToArray();
        }

        private static void Call(Action a)
        {
            try { a(); }
            catch (Exception e) { Console.Error.WriteLine($"Netcode: {a.Method.DeclaringType?.Name}.{a.Method.Name}: {e}"); }
        }
    }
}
