// Stand-in for Unity Netcode for GameObjects (NetworkManager, CustomMessagingManager, FastBufferWriter/Reader,
// NetworkObject) and Unity.Collections' Allocator. A real transport over TCP on 127.0.0.1: the host is client 0 and
// each joining process gets the next id; a client sends only to the host; messages are handled on the main thread,
// in NetworkManager.Update. Spawn on the host makes each client instantiate the prefab of the same GlobalObjectIdHash.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public class FastBufferWriter : IDisposable
    {
        internal readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        /// <summary>
        /// Size and allocator are ignored and the stream grows as needed, while in Netcode a writer
        /// of size 0 with no larger maxSize has no room, so WriteValueSafe throws
        /// OverflowException.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) => writer = new BinaryWriter(stream);
        public void WriteValueSafe(ulong value) => writer.Write(value);
        public void WriteValueSafe(int value) => writer.Write(value);
        /// <summary>
        /// The string goes out in BinaryWriter's own format and oneByteChars is ignored, whereas
        /// Netcode writes a length and then two bytes per character, or one byte with oneByteChars.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false) => writer.Write(s);
        public void Dispose() => writer.Dispose();
    }

    public class FastBufferReader
    {
        readonly BinaryReader reader;

        internal FastBufferReader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));
        public void ReadValueSafe(out ulong value) => value = reader.ReadUInt64();
        public void ReadValueSafe(out int value) => value = reader.ReadInt32();
        public void ReadValueSafe(out string s, bool oneByteChars = false) => s = reader.ReadString();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream) =>
            NetworkManager.Singleton.Send(clientId, messageName, messageStream.stream.ToArray());
    }

    public class NetworkObject : MonoBehaviour
    {
        internal uint GlobalObjectIdHash;
        public bool AutoObjectParentSync = true;

        /// <summary>
        /// Only the prefab hash and world position are sent, the copy gets identity rotation and no
        /// network id, and destroyWithScene is ignored.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write(GlobalObjectIdHash);
            foreach (float f in new[] { transform.position.x, transform.position.y, transform.position.z }) w.Write(f);
            foreach (ulong id in NetworkManager.Singleton.ConnectedClientsIds.Where(id => id != 0)) NetworkManager.Singleton.Send(id, "#spawn", data.ToArray());
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();

        readonly List<GameObject> prefabs = new List<GameObject>();
        readonly Dictionary<ulong, BinaryWriter> peers = new Dictionary<ulong, BinaryWriter>();
        readonly ConcurrentQueue<(string name, ulong sender, byte[] data)> inbox = new ConcurrentQueue<(string, ulong, byte[])>();

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get { lock (peers) return peers.Keys.Prepend(0UL).ToList(); }
        }

        void Awake() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab) => prefabs.Add(prefab);

        /// L'hote ecoute ; chaque client envoie son nom, recoit son id, et son arrivee devient le message "#join".
        public void StartHost(int port)
        {
            IsServer = true;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"[net] hote sur 127.0.0.1:{port}");
            Background(() =>
            {
                for (ulong id = 1; ; id++)
                {
                    var stream = listener.AcceptTcpClient().GetStream();
                    var reader = new BinaryReader(stream);
                    var join = new FastBufferWriter(0, Allocator.Temp);
                    join.WriteValueSafe(reader.ReadString());
                    var writer = new BinaryWriter(stream);
                    writer.Write(id);
                    lock (peers) peers[id] = writer;
                    inbox.Enqueue(("#join", id, join.stream.ToArray()));
                    ulong sender = id;
                    Background(() => Listen(reader, sender));
                }
            });
        }

        public void StartClient(int port, string playerName)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            var writer = new BinaryWriter(client.GetStream());
            writer.Write(playerName);
            var reader = new BinaryReader(client.GetStream());
            LocalClientId = reader.ReadUInt64();
            peers[0] = writer;
            Console.WriteLine($"[net] connecte a 127.0.0.1:{port}, client {LocalClientId}");
            Background(() => Listen(reader, 0));
        }

        static void Background(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        void Listen(BinaryReader reader, ulong sender)
        {
            try
            {
                while (true) inbox.Enqueue((reader.ReadString(), sender, reader.ReadBytes(reader.ReadInt32())));
            }
            catch (IOException) { }
        }

        internal void Send(ulong to, string name, byte[] data)
        {
            if (to == LocalClientId)
            {
                inbox.Enqueue((name, to, data));
                return;
            }
            if (!IsServer && to != 0)
            {
                Console.WriteLine($"[net] un client n'envoie qu'a l'hote ({name} -> {to})");
                return;
            }
            BinaryWriter w;
            lock (peers)
                if (!peers.TryGetValue(to, out w)) return;
            w.Write(name);
            w.Write(data.Length);
            w.Write(data);
            w.Flush();
        }

        void Update()
        {
            while (inbox.TryDequeue(out var m))
                if (m.name == "#spawn") Spawned(new BinaryReader(new MemoryStream(m.data)));
                else if (CustomMessagingManager.handlers.TryGetValue(m.name, out var handler)) handler(m.sender, new FastBufferReader(m.data));
        }

        void Spawned(BinaryReader r)
        {
            uint hash = r.ReadUInt32();
            var position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var prefab = prefabs.FirstOrDefault(p => p.GetComponent<NetworkObject>()?.GlobalObjectIdHash == hash);
            if (prefab == null)
            {
                Console.WriteLine($"[Error] aucun prefab enregistre pour GlobalObjectIdHash {hash}");
                return;
            }
            var go = Instantiate(prefab, position, Quaternion.identity, null);
            Console.WriteLine($"[net] {go.name} apparait en {position}");
        }
    }
}
