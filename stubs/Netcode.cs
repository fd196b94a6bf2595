// Stand-in for Unity Netcode for GameObjects: a host and its clients joined by real TCP connections on a loopback port
// that the caller gives. Named messages reach their handlers on the main thread, during a frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode {
	public enum NetworkDelivery { ReliableSequenced }
	public struct NetworkTime { public double Time; }
	public sealed class NetworkClient { }
	public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

	public class NetworkBehaviour : MonoBehaviour {
		public bool IsOwner { get; set; }
	}

	public sealed class NetworkManager : MonoBehaviour {
		public const ulong ServerClientId = 0;
		public static NetworkManager? Singleton { get; private set; }
		public bool IsListening { get; private set; }
		public bool IsServer { get; private set; }
		public bool IsConnectedClient { get; private set; }
		public ulong LocalClientId { get; private set; }
		public CustomMessagingManager? CustomMessagingManager { get; private set; }
		public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
		public IReadOnlyList<ulong> ConnectedClientsIds => clients.Keys.ToList();
		public NetworkTime ServerTime => new() { Time = UnityEngine.Time.timeAsDouble + offset };

		private readonly Dictionary<ulong, NetworkClient> clients = new();
		private readonly Dictionary<ulong, Stream> links = new();
		private readonly ConcurrentQueue<Action> inbox = new();
		private TcpListener? listener;
		private double offset;
		private ulong nextClientId = 1;

		private void Awake() { if (!Singleton) Singleton = this; }
		private void Update() { while (inbox.TryDequeue(out var action)) action(); }
		private void OnDestroy() { Shutdown(); if (ReferenceEquals(Singleton, this)) Singleton = null; }

		/// <summary>
		/// Here the host takes the port as an argument and returns nothing.
		/// NetworkManager.StartHost in Unity Netcode takes no argument, returns a bool and gets its
		/// port from the transport.
		/// </summary>
		public void StartHost(int port) {
			Begin();
			IsServer = true;
			clients[ServerClientId] = new NetworkClient();
			var server = listener = new TcpListener(IPAddress.Loopback, port);
			server.Start();
			new Thread(() => {
				try { while (true) { var client = server.AcceptTcpClient(); inbox.Enqueue(() => Accept(client)); } }
				catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { }
			}) { IsBackground = true }.Start();
		}

		public void StartClient(int port) {
			Begin();
			var client = new TcpClient { NoDelay = true };
			client.Connect(IPAddress.Loopback, port);
			Listen(links[ServerClientId] = client.GetStream(), ServerClientId);
		}

		public void Shutdown() {
			IsListening = IsServer = IsConnectedClient = false;
			listener?.Stop();
			foreach (var link in links.Values) link.Dispose();
			links.Clear(); clients.Clear();
		}

		private void Begin() {
			IsListening = true;
			LocalClientId = ServerClientId;
			CustomMessagingManager = new CustomMessagingManager(this);
		}

		// A new client gets the next id and the host's time, so that ServerTime agrees on both sides.
		private void Accept(TcpClient client) {
			if (!IsServer) { client.Dispose(); return; }
			ulong id = nextClientId++;
			client.NoDelay = true;
			clients[id] = new NetworkClient();
			Listen(links[id] = client.GetStream(), id);
			Send("", id, BitConverter.GetBytes(id).Concat(BitConverter.GetBytes(ServerTime.Time)).ToArray());
		}

		private void Listen(Stream stream, ulong peer) => new Thread(() => {
			try {
				var reader = new BinaryReader(stream);
				while (true) {
					string name = reader.ReadString();
					byte[] data = reader.ReadBytes(reader.ReadInt32());
					inbox.Enqueue(() => Receive(name, peer, data));
				}
			}
			catch (Exception exception) when (exception is IOException or ObjectDisposedException) { inbox.Enqueue(() => Drop(peer)); }
		}) { IsBackground = true }.Start();

		private void Receive(string name, ulong peer, byte[] data) {
			if (name.Length > 0) { CustomMessagingManager?.Deliver(name, peer, data); return; }
			LocalClientId = BitConverter.ToUInt64(data, 0);
			offset = BitConverter.ToDouble(data, 8) - UnityEngine.Time.timeAsDouble;
			IsConnectedClient = true;
		}

		private void Drop(ulong peer) {
			if (!links.Remove(peer, out var link)) return;
			link.Dispose();
			clients.Remove(peer);
			if (!IsServer) Shutdown();
		}

		internal void Send(string name, ulong clientId, byte[] data) {
			if (!links.TryGetValue(clientId, out var link)) return;
			var frame = new MemoryStream();
			var writer = new BinaryWriter(frame);
			writer.Write(name); writer.Write(data.Length); writer.Write(data);
			try { link.Write(frame.ToArray()); } catch (IOException) { }
		}
	}

	public sealed class CustomMessagingManager {
		private readonly NetworkManager manager;
		private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
		internal CustomMessagingManager(NetworkManager owner) => manager = owner;

		public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
		public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
		/// <summary>
		/// networkDelivery is ignored: every message goes over the one TCP stream, so delivery is
		/// always reliable and in order.
		/// </summary>
		public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
			manager.Send(name, clientId, messageStream.ToArray());

		internal void Deliver(string name, ulong sender, byte[] data) {
			if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
		}
	}

	public struct FastBufferWriter : IDisposable {
		private readonly MemoryStream buffer;
		/// <summary>
		/// allocator and maxSize are ignored, and the MemoryStream grows without limit. In Netcode,
		/// a writer left at the default maxSize cannot grow past size, and WriteValueSafe then
		/// throws.
		/// </summary>
		public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => buffer = new MemoryStream(size);
		public void WriteValueSafe<T>(in T value) where T : unmanaged {
			T copy = value;
			buffer.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
		}
		internal byte[] ToArray() => buffer.ToArray();
		public void Dispose() => buffer.Dispose();
	}

	public struct FastBufferReader {
		private readonly byte[] data;
		private int position;
		internal FastBufferReader(byte[] bytes) { data = bytes; position = 0; }

		public void ReadValueSafe<T>(out T value) where T : unmanaged {
			value = default;
			var target = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
			if (position + target.Length > data.Length) throw new OverflowException("Reading past the end of the buffer");
			data.AsSpan(position, target.Length).CopyTo(target);
			position += target.Length;
		}
	}
}
