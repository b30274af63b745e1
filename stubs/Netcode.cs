/*
 * Stand-in for Unity Netcode for GameObjects, not the library itself: a NetworkManager that runs
 * as host or client, delivering named messages between processes over a TCP socket on this
 * machine (Address and Port are settings), FastBufferWriter/FastBufferReader with checked reads
 * and writes, and network objects whose ids come from the order they are spawned in. Objects are
 * not replicated: host and client spawn the same objects in the same order, as a scene does.
 * Received messages are handled on the main thread in NetworkManager.Update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>Shared by copies of a writer or reader, as the native buffer is in Netcode.</summary>
    internal sealed class BufferHandle
    {
        public byte[] Data = Array.Empty<byte>();
        public int Length;
        public int Position;
        public int MaxCapacity;
    }

    public readonly struct FastBufferWriter : IDisposable
    {
        private readonly BufferHandle handle;

        /// <summary>The buffer starts at size bytes and may grow to maxCapacity; a smaller maxCapacity means no growth.</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxCapacity = -1)
        {
            handle = new BufferHandle { Data = new byte[size], MaxCapacity = Math.Max(size, maxCapacity) };
        }

        public int Length => handle.Length;
        public int Capacity => handle.Data.Length;
        public byte[] ToArray() => handle.Data.AsSpan(0, handle.Length).ToArray();

        private Span<byte> Reserve(int bytes)
        {
            int needed = handle.Length + bytes;
            if (needed > handle.MaxCapacity)
                throw new OverflowException($"Writing {bytes} bytes would exceed the buffer's maximum of {handle.MaxCapacity}.");
            if (needed > handle.Data.Length)
                Array.Resize(ref handle.Data, Math.Min(handle.MaxCapacity, Math.Max(needed, handle.Data.Length * 2)));
            Span<byte> span = handle.Data.AsSpan(handle.Length, bytes);
            handle.Length = needed;
            return span;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            MemoryMarshal.Write(Reserve(Marshal.SizeOf<T>()), in copy);
        }

        /// <summary>Writes the length, then the characters as UTF-16.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            // The oneByteChars flag is ignored here: every character takes two UTF-16 bytes.
            // Netcode writes one byte per character when the flag is true, so a payload's size
            // here can differ from Netcode's.
            WriteValueSafe(s.Length);
            Encoding.Unicode.GetBytes(s).CopyTo(Reserve(s.Length * 2));
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int count = size < 0 ? value.Length - offset : size;
            value.AsSpan(offset, count).CopyTo(Reserve(count));
        }

        /// <summary>
        /// Dispose does nothing here, and the writer stays usable afterwards. In Netcode, Dispose
        /// frees the native buffer, and the writer must not be used after that.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public readonly struct FastBufferReader : IDisposable
    {
        private readonly BufferHandle handle;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            int count = length < 0 ? buffer.Length - offset : length;
            handle = new BufferHandle { Data = buffer.AsSpan(offset, count).ToArray(), Length = count };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset)
        {
        }

        public int Length => handle.Length;
        public int Position => handle.Position;

        public bool TryBeginRead(int bytes) => bytes >= 0 && handle.Position + bytes <= handle.Length;

        private ReadOnlySpan<byte> Take(int bytes)
        {
            if (!TryBeginRead(bytes))
                throw new OverflowException($"Reading {bytes} bytes at {handle.Position} would pass the end of a {handle.Length}-byte buffer.");
            ReadOnlySpan<byte> span = handle.Data.AsSpan(handle.Position, bytes);
            handle.Position += bytes;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Marshal.SizeOf<T>()));

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            // The UTF-16 form is read whatever oneByteChars says. This matches this stub's writer
            // rather than Netcode's one-byte mode.
            ReadValueSafe(out int length);
            if (length < 0)
                throw new OverflowException("Negative string length.");
            s = Encoding.Unicode.GetString(Take(checked(length * 2)));
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => Take(size).CopyTo(value.AsSpan(offset, size));

        public void Dispose()
        {
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Spawn runs on host and client alike and may be called again. A repeat call takes a fresh
        /// id and leaves the old entry in SpawnedObjects. Netcode throws when a client calls Spawn
        /// and when the object is already spawned.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager manager = NetworkManager.Singleton ?? throw new InvalidOperationException("No NetworkManager to spawn with.");
            NetworkObjectId = ++manager.SpawnManager.lastObjectId;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            IsSpawned = true;
        }

        private void OnDestroy()
        {
            if (IsSpawned && NetworkManager.Singleton != null)
                NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0UL;
    }

    public class NetworkSpawnManager
    {
        internal ulong lastObjectId;
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery mode is ignored: every message goes over the same TCP stream, so Unreliable
        /// messages also arrive, and in order. Netcode does not promise that for unreliable
        /// delivery.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.Send(clientId, messageName, messageStream.ToArray());

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            foreach (ulong clientId in clientIds)
                manager.Send(clientId, messageName, payload);
        }

        /// <summary>A message whose name has no handler is dropped, as in Netcode.</summary>
        internal void Deliver(ulong sender, string name, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate? handler))
                handler(sender, new FastBufferReader(payload, Allocator.Temp));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager? Singleton { get; private set; }

        /// <summary>Transport settings: the host listens and the client connects here.</summary>
        public string Address { get; set; } = "127.0.0.1";
        public ushort Port { get; set; } = 7777;

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager? CustomMessagingManager { get; private set; }

        public event Action<ulong>? OnClientConnectedCallback;
        public event Action<ulong>? OnClientDisconnectCallback;

        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private readonly Dictionary<ulong, Stream> peers = new Dictionary<ulong, Stream>();
        private TcpListener? listener;
        private TcpClient? serverConnection;
        private volatile bool running;
        private const byte FRAME_WELCOME = 1;
        private const byte FRAME_NAMED = 2;

        private void Awake()
        {
            Singleton = this;
        }

        /// <summary>
        /// Returns true once listener.Start succeeds, and otherwise throws, for example when the
        /// port is taken. Netcode reports a failed start by returning false.
        /// </summary>
        public bool StartHost()
        {
            listener = new TcpListener(IPAddress.Parse(Address), Port);
            listener.Start();
            running = true;
            IsServer = IsHost = IsClient = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>Connects in the background, retrying for up to 15 seconds; IsConnectedClient turns true once the host answers.</summary>
        public bool StartClient()
        {
            running = true;
            IsClient = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(ConnectLoop) { IsBackground = true }.Start();
            return true;
        }

        public void Shutdown()
        {
            running = false;
            listener?.Stop();
            serverConnection?.Close();
            lock (peers)
            {
                foreach (Stream s in peers.Values)
                    s.Close();
                peers.Clear();
            }
            IsServer = IsHost = IsClient = IsConnectedClient = false;
            CustomMessagingManager = null;
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this)
                Singleton = null;
        }

        private void Update()
        {
            while (inbox.TryDequeue(out Action? action))
                action();
        }

        private void AcceptLoop()
        {
            ulong nextClientId = 1;
            while (running)
            {
                TcpClient client;
                try
                {
                    client = listener!.AcceptTcpClient();
                }
                catch (Exception) when (!running)
                {
                    return;
                }

                ulong id = nextClientId++;
                Stream stream = client.GetStream();
                lock (peers)
                    peers[id] = stream;
                WriteFrame(stream, FRAME_WELCOME, id.ToString(), Array.Empty<byte>());
                inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(id));
                new Thread(() => ReadLoop(stream, id)) { IsBackground = true }.Start();
            }
        }

        private void ConnectLoop()
        {
            DateTime giveUp = DateTime.UtcNow.AddSeconds(15);
            while (running)
            {
                try
                {
                    serverConnection = new TcpClient(Address, Port);
                    break;
                }
                catch (SocketException) when (DateTime.UtcNow < giveUp)
                {
                    Thread.Sleep(200);
                }
                catch (SocketException e)
                {
                    Console.Error.WriteLine("[Netcode] Could not connect to host: " + e.Message);
                    return;
                }
            }

            if (serverConnection == null)
                return;
            Stream stream = serverConnection.GetStream();
            lock (peers)
                peers[ServerClientId] = stream;
            ReadLoop(stream, ServerClientId);
        }

        private void ReadLoop(Stream stream, ulong senderId)
        {
            var reader = new BinaryReader(stream);
            try
            {
                while (running)
                {
                    byte kind = reader.ReadByte();
                    string name = reader.ReadString();
                    byte[] payload = reader.ReadBytes(reader.ReadInt32());
                    if (kind == FRAME_WELCOME)
                    {
                        ulong assigned = ulong.Parse(name);
                        inbox.Enqueue(() =>
                        {
                            LocalClientId = assigned;
                            IsConnectedClient = true;
                            OnClientConnectedCallback?.Invoke(assigned);
                        });
                    }
                    else
                    {
                        inbox.Enqueue(() => CustomMessagingManager?.Deliver(senderId, name, payload));
                    }
                }
            }
            catch (Exception)
            {
                lock (peers)
                    peers.Remove(senderId);
                // Only the host raises OnClientDisconnectCallback here. A client whose host goes
                // away, or which gives up in ConnectLoop, gets no callback. Netcode raises it on
                // the client with the client's own id.
                if (running && IsServer)
                    inbox.Enqueue(() => OnClientDisconnectCallback?.Invoke(senderId));
            }
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            if (clientId == LocalClientId && (IsServer || IsConnectedClient))
            {
                inbox.Enqueue(() => CustomMessagingManager?.Deliver(LocalClientId, name, payload));
                return;
            }

            Stream? stream;
            lock (peers)
                peers.TryGetValue(clientId, out stream);
            if (stream == null)
                throw new InvalidOperationException($"Client {clientId} is not connected.");
            WriteFrame(stream, FRAME_NAMED, name, payload);
        }

        private static void WriteFrame(Stream stream, byte kind, string name, byte[] payload)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            writer.Write(kind);
            writer.Write(name);
            writer.Write(payload.Length);
            writer.Write(payload);
            lock (stream)
                stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
        }
    }
}
