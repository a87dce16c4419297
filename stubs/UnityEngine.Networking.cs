// Stand-in for Unity's old high-level networking API (UnityEngine.Networking): messages are
// written to bytes and read back on the other side; where the bytes travel is up to the host
// program, which gives each connection the function that carries them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine.Networking {
    public class NetworkWriter {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(byte value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(short value) => writer.Write(value);
        public void Write(ushort value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        /// <summary>UTF-8 with a two-byte length, so one string holds at most 65,535 bytes.</summary>
        public void Write(string value) {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter string too long: " + bytes.Length);
            writer.Write((ushort)bytes.Length); writer.Write(bytes);
        }
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public short ReadInt16() => reader.ReadInt16();
        public ushort ReadUInt16() => reader.ReadUInt16();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public string ReadString() => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
    }

    public abstract class MessageBase {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public class NetworkMessage {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var message = new TMsg(); message.Deserialize(reader); return message; }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public struct NetworkInstanceId {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
    }

    /// <summary>One end of a link; Send writes the message id and body and hands the bytes to the carrier.</summary>
    public class NetworkConnection {
        readonly Action<byte[]> carrier;
        /// <summary>Stand-in only: the carrier takes each sent message's bytes to the other end.</summary>
        public NetworkConnection(Action<byte[]> carrier) { this.carrier = carrier; }
        public bool isConnected { get; set; } = true;
        public virtual bool Send(short msgType, MessageBase msg) {
            if (!isConnected) return false;
            var writer = new NetworkWriter(); writer.Write(msgType); msg.Serialize(writer);
            carrier(writer.ToArray()); return true;
        }
        internal static void Dispatch(Dictionary<short, NetworkMessageDelegate> handlers, NetworkConnection from, byte[] data) {
            var reader = new NetworkReader(data); short id = reader.ReadInt16();
            if (handlers.TryGetValue(id, out var handler)) handler(new NetworkMessage { msgType = id, conn = from, reader = reader });
        }
    }

    public static class NetworkServer {
        static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        public static bool active { get; set; }
        /// <summary>The server's ends of its client links.</summary>
        public static List<NetworkConnection> connections { get; } = new List<NetworkConnection>();
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public static bool SendToAll(short msgType, MessageBase msg) { bool sent = false; foreach (var c in connections.ToArray()) sent |= c.Send(msgType, msg); return sent; }
        /// <summary>Stand-in only: bytes that arrived from a client, on the server's end of its link.</summary>
        public static void Receive(NetworkConnection from, byte[] data) { if (active) NetworkConnection.Dispatch(handlers, from, data); }
    }

    public class NetworkClient {
        static readonly List<NetworkClient> clients = new List<NetworkClient>();
        readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        public static List<NetworkClient> allClients => clients.ToList();
        public NetworkConnection connection { get; }
        public bool isConnected => connection.isConnected;
        /// <summary>Stand-in only: a client whose link to the server carries bytes with the given function.</summary>
        public NetworkClient(Action<byte[]> toServer) { connection = new NetworkConnection(toServer); clients.Add(this); }
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg) => connection.Send(msgType, msg);
        /// <summary>Stand-in only: bytes that arrived from the server.</summary>
        public void Receive(byte[] data) => NetworkConnection.Dispatch(handlers, connection, data);
    }

    public sealed class NetworkIdentity : Behaviour {
        /// <summary>Stand-in only: settable, as the network layer assigns it when the object spawns.</summary>
        public NetworkInstanceId netId { get; set; }
        public bool hasAuthority { get; set; }
        public NetworkConnection connectionToClient { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour {
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>()?.netId ?? default;
        public NetworkConnection connectionToClient => GetComponent<NetworkIdentity>()?.connectionToClient;
    }
}
