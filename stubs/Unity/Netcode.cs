// Stand-in for Unity.Collections (Allocator) and Netcode for GameObjects (Unity.Netcode): NetworkManager.Singleton
// with settable roles and LocalClientId, NetworkObject spawn/despawn into SpawnManager.SpawnedObjects,
// NetworkBehaviour's views of both, and named messages. There is no network: CustomMessagingManager keeps its
// handlers by name and puts what is sent into Outbox (stand-in extra); a test hands a message to a handler with
// Deliver (stand-in extra). FastBufferWriter/Reader really serialise values (unmanaged values as their bytes,
// strings as a length and UTF-16 code units) and, as in Netcode, a writer grows only up to maxSize.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        Temp = 2
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced
    }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; set; }
        public bool IsHost { get; set; }
        public bool IsClient { get; set; }
        public bool IsListening { get; set; }
        public bool IsConnectedClient { get; set; }
        public ulong LocalClientId { get; set; }
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new Dictionary<ulong, NetworkClient>();
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        private void Awake() => Singleton = this;

        private void OnDestroy()
        {
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        internal NetworkSpawnManager()
        {
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        private static ulong _lastId;
        [NonSerialized] private NetworkManager _manager;

        [field: NonSerialized]
        public ulong NetworkObjectId { get; private set; }

        [field: NonSerialized]
        public bool IsSpawned { get; private set; }

        [field: NonSerialized]
        public ulong OwnerClientId { get; set; }

        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public void Spawn(bool destroyWithScene = false)
        {
            // Only a null Singleton is refused, so spawning works even with IsServer and
            // IsListening false. Netcode throws when the manager is not listening or is not the
            // server. Ids come from one static counter that starts at 1, is shared by every
            // manager and is never reset.
            var manager = NetworkManager.Singleton;
            if (manager == null) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects.");
            if (IsSpawned) throw new InvalidOperationException("Object is already spawned.");
            NetworkObjectId = ++_lastId;
            IsSpawned = true;
            _manager = manager;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
            Leave();
            if (destroy) Destroy(gameObject);
        }

        private void OnDestroy() => Leave();

        private void Leave()
        {
            if (IsSpawned) _manager?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public enum __RpcExecStage
        {
            None,
            Server,
            Client
        }

        // Netcode's RPC stage field, read by name.
        [NonSerialized] public __RpcExecStage __rpc_exec_stage;

        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
    }

    /// <summary>
    /// This is only a value holder, with no OnValueChanged event and no write-permission check.
    /// Under Netcode's default server-only write permission, a client may not set Value.
    /// </summary>
    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default) => Value = value;
        public T Value { get; set; }
    }

    // Stand-in extra: a message that was sent (TargetClientId null: to all).
    public sealed class SentMessage
    {
        public SentMessage(string name, ulong? targetClientId, byte[] data, NetworkDelivery delivery)
        {
            Name = name;
            TargetClientId = targetClientId;
            Data = data;
            Delivery = delivery;
        }

        public string Name { get; }
        public ulong? TargetClientId { get; }
        public byte[] Data { get; }
        public NetworkDelivery Delivery { get; }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        // Stand-in extra: everything sent, in order.
        public readonly List<SentMessage> Outbox = new List<SentMessage>();

        internal CustomMessagingManager()
        {
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Outbox.Add(new SentMessage(messageName, clientId, messageStream.ToArray(), networkDelivery));

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => Outbox.Add(new SentMessage(messageName, null, messageStream.ToArray(), networkDelivery));

        // Stand-in extra: hands the message's bytes to the handler registered under its name, as from senderClientId.
        public bool Deliver(SentMessage message, ulong senderClientId)
        {
            if (!_handlers.TryGetValue(message.Name, out var handler)) return false;
            using (var reader = new FastBufferReader(message.Data, Allocator.Temp))
            {
                handler(senderClientId, reader);
            }
            return true;
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer
        {
            internal byte[] Data;
            internal int Length;
            internal int MaxSize;
        }

        private readonly Buffer _buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _buffer = new Buffer { Data = new byte[Math.Max(0, size)], MaxSize = Math.Max(size, maxSize) };
        }

        public bool TryBeginWrite(int bytes)
        {
            if (_buffer.Length + bytes > _buffer.MaxSize) return false;
            if (_buffer.Length + bytes > _buffer.Data.Length) Array.Resize(ref _buffer.Data, Math.Min(_buffer.MaxSize, Math.Max(_buffer.Length + bytes, _buffer.Data.Length * 2)));
            return true;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var copy = value;
            Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
        }

        private void Write(ReadOnlySpan<byte> bytes)
        {
            if (!TryBeginWrite(bytes.Length)) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(_buffer.Data.AsSpan(_buffer.Length));
            _buffer.Length += bytes.Length;
        }

        public byte[] ToArray() => _buffer.Data.AsSpan(0, _buffer.Length).ToArray();

        /// <summary>
        /// This does nothing. Netcode's writer holds native memory that Dispose frees, so code that
        /// skips Dispose shows no leak here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class Cursor
        {
            internal byte[] Data;
            internal int Position;
        }

        private readonly Cursor _cursor;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            _cursor = new Cursor { Data = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray() };
        }

        public bool TryBeginRead(int bytes) => _cursor.Position + bytes <= _cursor.Data.Length;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default;
            Read(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
        }

        private void Read(Span<byte> bytes)
        {
            if (!TryBeginRead(bytes.Length)) throw new OverflowException("Reading past the end of the buffer");
            _cursor.Data.AsSpan(_cursor.Position, bytes.Length).CopyTo(bytes);
            _cursor.Position += bytes.Length;
        }

        public void Dispose()
        {
        }
    }
}
