// Stand-in for the game engine's service layer (VRage): the interfaces, delegates, enums and
// helpers that the lobby layer calls, with only the members that it calls. Not the engine.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VRage.GameServices;

namespace VRage
{
	public static class MyDebug
	{
		public static void WriteLine(string message) => System.Diagnostics.Debug.WriteLine(message);
	}

	public struct Color
	{
		public uint PackedValue;
	}
}

namespace VRage.Utils
{
	public class MyLog
	{
		public static readonly MyLog Default = new MyLog();

		/// <summary>
		/// This stub only prints the line to the console with a LOG prefix; the engine's MyLog also
		/// writes it to its log file.
		/// </summary>
		public void WriteLineAndConsole(string message) => Console.WriteLine("LOG " + message);
	}
}

namespace VRage.Collections
{
	public class MyConcurrentHashSet<T> : IEnumerable<T>
	{
		private readonly ConcurrentDictionary<T, byte> m_items = new ConcurrentDictionary<T, byte>();

		public void Add(T item) => m_items[item] = 0;
		public bool Remove(T item) => m_items.TryRemove(item, out _);
		public void Clear() => m_items.Clear();
		public IEnumerator<T> GetEnumerator() => m_items.Keys.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace VRage.GameServices
{
	public enum MyLobbyType { PUBLIC, FRIENDS_ONLY, Invisible }

	public enum MyLobbyStatusCode { OK, Success, GameAlreadyStarted, LobbyIsFull, AccessDenied, UserIsBanned, LobbyDoesNotExist, NotConnected, ClientIsRejected }

	public enum MyChatMemberStateChangeEnum { Joined, Left, Disconnected, Kicked }

	public enum ConnectionStrategy { }

	public struct ChatMessageCustomData
	{
		public string AuthorName;
		public ulong? SenderId;
		public Color? TextColor;
	}

	public delegate void KickedDelegate();
	public delegate void MyLobbyDataUpdated(bool success, IMyLobby lobby, ulong memberOrLobby);
	public delegate void MyLobbyChatUpdated(IMyLobby lobby, ulong changedUser, ulong makingChangeUser, MyChatMemberStateChangeEnum stateChange, MyLobbyStatusCode reason);
	public delegate void MessageReceivedDelegate(ulong sender, string text, byte channel, long targetId, ChatMessageCustomData? customData, List<ulong> blockedUsers);
	public delegate void MyJoinResponseDelegate(bool success, IMyLobby lobby, MyLobbyStatusCode response);
	public delegate void MyLobbyCreated(IMyLobby lobby, bool success, MyLobbyStatusCode reason);
	public delegate void MyLobbyJoinRequested(IMyLobby lobby, ulong invitedBy, string connectionData);

	public interface IMyLobby
	{
		ulong LobbyId { get; }
		ulong OwnerId { get; }
		IEnumerable<ulong> MemberList { get; }
		int MemberCount { get; }
		int MemberLimit { get; set; }
		MyLobbyType LobbyType { get; set; }
		event MyLobbyDataUpdated OnDataReceived;
		event MyLobbyChatUpdated OnChatUpdated;
		event MessageReceivedDelegate OnChatReceived;
		string GetMemberName(ulong onlineUserId);
		void Leave();
		bool RequestData();
		string GetData(string key);
		bool SetData(string key, string value, bool important);
		bool DeleteData(string key);
		bool SendChatMessage(string text, byte channel, long targetId = 0, ChatMessageCustomData? customData = null, List<ulong> blockedUsers = null);
		bool SendChatMessage(string text, byte channel, long targetId, string customAuthor, ulong? customSenderId, List<ulong> blockedUsers);
	}

	public interface IMyLobbyDiscovery
	{
		event MyLobbyJoinRequested OnJoinLobbyRequested;
		void CreateLobby(MyLobbyType type, uint maxPlayers, MyLobbyCreated createdResponse);
		void AddLobbyFilter(string key, string value);
		void RequestLobbyList(Action<bool> completed);
		void AddPublicLobbies(List<IMyLobby> lobbyList);
		void AddFriendLobbies(List<IMyLobby> lobbyList);
		void JoinLobby(ulong lobbyId, MyJoinResponseDelegate responseDelegate);
		bool OnInvite(string protocolData);
	}

	/// <summary>The game's networking service: its lobby discovery, and the update that the game's main loop runs.</summary>
	public interface IMyNetworking
	{
		IMyLobbyDiscovery LobbyDiscovery { get; }
		void Update();
	}

	/// <summary>The game service that the game hands in: who the local player is.</summary>
	public interface IMyGameService
	{
		ulong OnlineUserId { get; }
		string OnlineName { get; }
	}

	public class MyGameService : IMyGameService
	{
		public ulong OnlineUserId { get; set; }
		public string OnlineName { get; set; }
	}

	public class MyServiceManager
	{
		public static readonly MyServiceManager Instance = new MyServiceManager();

		private readonly ConcurrentDictionary<Type, object> m_services = new ConcurrentDictionary<Type, object>();

		public void AddService<T>(T service) => m_services[typeof(T)] = service;
	}
}

namespace VRage.Library.Collections
{
	/// <summary>Byte-aligned stream over native memory that grows as needed.</summary>
	public class BitStream : IDisposable
	{
		private IntPtr m_data;
		private int m_capacity;

		public IntPtr DataPointer => m_data;
		public int BytePosition { get; private set; }
		public int ByteLength { get; private set; }

		public BitStream(int capacity)
		{
			m_capacity = Math.Max(capacity, 16);
			m_data = Marshal.AllocHGlobal(m_capacity);
		}

		public void ResetWrite() => BytePosition = ByteLength = 0;

		public void ResetRead(byte[] buffer, int offset, int bitLength)
		{
			ResetWrite();
			Ensure(bitLength / 8);
			Marshal.Copy(buffer, offset, m_data, bitLength / 8);
			ByteLength = bitLength / 8;
		}

		private void Ensure(int bytes)
		{
			if (BytePosition + bytes <= m_capacity)
				return;
			m_capacity = Math.Max(m_capacity * 2, BytePosition + bytes);
			m_data = Marshal.ReAllocHGlobal(m_data, m_capacity);
		}

		private void Write(byte[] bytes)
		{
			Ensure(bytes.Length);
			Marshal.Copy(bytes, 0, m_data + BytePosition, bytes.Length);
			BytePosition += bytes.Length;
			ByteLength = Math.Max(ByteLength, BytePosition);
		}

		private byte[] Read(int count)
		{
			if (count < 0 || BytePosition + count > ByteLength)
				throw new System.IO.EndOfStreamException();
			var bytes = new byte[count];
			Marshal.Copy(m_data + BytePosition, bytes, 0, count);
			BytePosition += count;
			return bytes;
		}

		public void WriteUInt64(ulong value) => Write(BitConverter.GetBytes(value));
		public void WriteInt64(long value) => Write(BitConverter.GetBytes(value));
		public void WriteUInt32(uint value) => Write(BitConverter.GetBytes(value));
		public void WriteInt32(int value) => Write(BitConverter.GetBytes(value));
		public void WriteByte(byte value) => Write(new[] { value });
		/// <summary>
		/// Writes a whole byte here, whereas the engine's BitStream packs a bool into a single bit,
		/// so sizes written by this stub differ from the engine's.
		/// </summary>
		public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);

		public void WriteString(string value)
		{
			var bytes = System.Text.Encoding.UTF8.GetBytes(value);
			WriteInt32(bytes.Length);
			Write(bytes);
		}

		public ulong ReadUInt64() => BitConverter.ToUInt64(Read(8));
		public long ReadInt64() => BitConverter.ToInt64(Read(8));
		public int ReadInt32() => BitConverter.ToInt32(Read(4));
		public byte ReadByte() => Read(1)[0];
		public bool ReadBool() => ReadByte() != 0;
		public string ReadString() => System.Text.Encoding.UTF8.GetString(Read(ReadInt32()));

		public void Dispose()
		{
			Marshal.FreeHGlobal(m_data);
			m_data = IntPtr.Zero;
		}
	}
}
