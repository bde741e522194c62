// Stand-in for the online service's C# SDK: the types and members that the lobby layer calls, in
// the shapes in which it calls them. Requests do their work on the service state (Service.cs) at
// once; their completions and the notifications run during PlatformInterface.Tick().
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.P2P;

namespace Epic.OnlineServices
{
	public enum Result { Success, NotFound, NoConnection, Canceled, UserBanned, InvalidUser, InvalidParameters, LobbyNoPermission, LobbyTooManyPlayers, LobbyLobbyAlreadyExists, LobbyNotOwner }

	public enum ExternalAccountType { Epic }

	public enum ComparisonOp { Equal }

	public delegate void OnCallback<T>(ref T data);

	public sealed class Utf8String
	{
		private readonly string m_value;

		private Utf8String(string value) => m_value = value;

		public static implicit operator Utf8String(string value) => value == null ? null : new Utf8String(value);
		public static implicit operator string(Utf8String value) => value?.m_value;
		public static bool operator ==(Utf8String a, Utf8String b) => a?.m_value == b?.m_value;
		public static bool operator !=(Utf8String a, Utf8String b) => !(a == b);
		public override bool Equals(object obj) => obj is Utf8String other && other.m_value == m_value;
		public override int GetHashCode() => m_value.GetHashCode();
		public override string ToString() => m_value;
	}

	public sealed class ProductUserId
	{
		private readonly string m_id;

		internal ProductUserId(string id) => m_id = id;

		public bool IsValid() => !string.IsNullOrEmpty(m_id);
		public string GetIdString() => m_id;
		public static bool operator ==(ProductUserId a, ProductUserId b) => a?.m_id == b?.m_id;
		public static bool operator !=(ProductUserId a, ProductUserId b) => !(a == b);
		public override bool Equals(object obj) => obj is ProductUserId other && other.m_id == m_id;
		public override int GetHashCode() => m_id.GetHashCode();
		public override string ToString() => m_id;
	}
}

namespace Epic.OnlineServices.UserInfo
{
	// The namespace only: the lobby layer names it and calls nothing in it.
	public sealed class UserInfoInterface { }
}

namespace Epic.OnlineServices.Platform
{
	public sealed class PlatformInterface
	{
		private readonly ConcurrentQueue<Action> m_completions = new ConcurrentQueue<Action>();
		internal readonly HashSet<ProductUserId> SignedIn = new HashSet<ProductUserId>();
		/// <summary>The lobbies that the local user is in, as that user last saw them.</summary>
		internal readonly Dictionary<string, LobbyRecord> Seen = new Dictionary<string, LobbyRecord>();
		internal ProductUserId LocalUser;
		private readonly LobbyInterface m_lobbies;
		private readonly ConnectInterface m_connect;
		private readonly P2PInterface m_p2p;

		public PlatformInterface()
		{
			m_lobbies = new LobbyInterface(this);
			m_connect = new ConnectInterface(this);
			m_p2p = new P2PInterface(this);
		}

		public LobbyInterface GetLobbyInterface() => m_lobbies;
		public ConnectInterface GetConnectInterface() => m_connect;
		public P2PInterface GetP2PInterface() => m_p2p;

		public void Tick()
		{
			for (int n = m_completions.Count; n > 0 && m_completions.TryDequeue(out var completion); n--)
				completion();
			m_lobbies.Notify();
		}

		internal void Complete<T>(OnCallback<T> callback, T info) => m_completions.Enqueue(() => callback?.Invoke(ref info));

		/// <summary>Runs a request's work on the service state for a user that is signed in here.</summary>
		internal Result Run(ProductUserId user, Func<ServiceState, Result> work)
		{
			if (user == null || !SignedIn.Contains(user))
				return Result.InvalidUser;
			return ServiceState.Use(work);
		}
	}
}

namespace Epic.OnlineServices.Connect
{
	public struct Credentials { public Utf8String Token; }
	public struct LoginOptions { public Credentials Credentials; }
	public struct LoginCallbackInfo { public Result ResultCode; public ProductUserId LocalUserId; }
	public struct CopyIdTokenOptions { public ProductUserId LocalUserId; }
	public struct IdToken { public Utf8String JsonWebToken; }

	/// <summary>Sign-in stand-in: signing in with the platform's user id always succeeds.</summary>
	public sealed class ConnectInterface
	{
		private readonly Platform.PlatformInterface m_platform;

		internal ConnectInterface(Platform.PlatformInterface platform) => m_platform = platform;

		/// <summary>
		/// In this stub any token signs in and clientData is ignored. The product user id is the
		/// first 16 bytes of the token's SHA-256 in lowercase hex, so one online id always gets the
		/// same id. The real SDK checks the credentials and their type with the service, can fail,
		/// and returns clientData in the callback info.
		/// </summary>
		public void Login(ref LoginOptions options, object clientData, OnCallback<LoginCallbackInfo> completion)
		{
			var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes((string)options.Credentials.Token));
			var user = new ProductUserId(Convert.ToHexString(hash, 0, 16).ToLowerInvariant());
			m_platform.SignedIn.Add(user);
			m_platform.LocalUser = user;
			m_platform.Complete(completion, new LoginCallbackInfo { ResultCode = Result.Success, LocalUserId = user });
		}

		public Result CopyIdToken(ref CopyIdTokenOptions options, out IdToken? token)
		{
			token = null;
			if (!m_platform.SignedIn.Contains(options.LocalUserId))
				return Result.InvalidUser;
			// This stub builds an unsigned token carrying only a sub claim; the real SDK returns a
			// token signed by the service.
			var claims = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"sub\":\"" + options.LocalUserId + "\"}"));
			token = new IdToken { JsonWebToken = "none." + claims + "." };
			return Result.Success;
		}
	}
}

namespace Epic.OnlineServices.P2P
{
	public struct SendPacketOptions { public ProductUserId LocalUserId; public ProductUserId RemoteUserId; public byte[] Data; }
	public struct ReceivePacketOptions { public ProductUserId LocalUserId; }

	public sealed class P2PInterface
	{
		private readonly Platform.PlatformInterface m_platform;

		internal P2PInterface(Platform.PlatformInterface platform) => m_platform = platform;

		/// <summary>
		/// In this stub the packet goes straight into the receiver's queue with no socket id,
		/// channel, connection request or size check. The real P2P interface needs a socket id,
		/// needs the remote side to accept the connection, and rejects packets over 1170 bytes.
		/// </summary>
		public Result SendPacket(ref SendPacketOptions options)
		{
			var o = options;
			return m_platform.Run(o.LocalUserId, s =>
			{
				s.Packets.TryAdd(o.RemoteUserId.ToString(), new List<PacketRecord>());
				s.Packets[o.RemoteUserId.ToString()].Add(new PacketRecord { From = o.LocalUserId.ToString(), Data = o.Data });
				return Result.Success;
			});
		}

		/// <summary>Takes the oldest packet waiting for the local user; NotFound when none waits.</summary>
		public Result ReceivePacket(ref ReceivePacketOptions options, out ProductUserId peerId, out byte[] data)
		{
			PacketRecord packet = null;
			var user = options.LocalUserId;
			var result = m_platform.Run(user, s =>
			{
				if (!s.Packets.TryGetValue(user.ToString(), out var waiting) || waiting.Count == 0)
					return Result.NotFound;
				packet = waiting[0];
				waiting.RemoveAt(0);
				return Result.Success;
			});
			peerId = packet == null ? null : new ProductUserId(packet.From);
			data = packet?.Data;
			return result;
		}
	}
}
