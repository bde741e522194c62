using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.P2P;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Epic.OnlineServices.VRage
{
	/// <summary>
	/// Chat packets between the members of the lobby EOSLobbyId over the online service's
	/// peer-to-peer interface: a member sends to the lobby's owner, the owner to every other member.
	/// </summary>
	internal class EOSPeer2Peer
	{
		private readonly EosNetworking m_network;
		private readonly Queue<KeyValuePair<ulong, byte[]>> m_received = new Queue<KeyValuePair<ulong, byte[]>>();
		private ProductUserId m_hostProductId;
		private ulong m_hostOnlineId;

		public string EOSLobbyId { get; set; }

		/// <summary>Raised on the network thread each time packets were taken in.</summary>
		public event Action OnBeforeStateChangeEnd;

		public EOSPeer2Peer(EosNetworking network)
		{
			m_network = network;
		}

		public void SetHost(ProductUserId productUserId, ulong onlineId)
		{
			m_hostProductId = productUserId;
			m_hostOnlineId = onlineId;
		}

		public void ClearHost() => SetHost(null, 0);

		/// <summary>Drops the chat taken in and not read yet, so that none of it reaches a later lobby.</summary>
		public void SetDisconnecting() => m_received.Clear();

		public void SendChatMessage(IntPtr dataPointer, int byteCount)
		{
			m_network.AssertNetworkThread();

			var data = new byte[byteCount];
			Marshal.Copy(dataPointer, data, 0, byteCount);
			var localUser = m_network.Users.ProductUserId;
			var targets = new List<ProductUserId>();
			if (m_hostProductId != null)
				targets.Add(m_hostProductId);
			else
			{
				var lobbies = m_network.Platform.GetLobbyInterface();
				var copyOptions = new CopyLobbyDetailsHandleOptions { LobbyId = EOSLobbyId, LocalUserId = localUser };
				if (lobbies.CopyLobbyDetailsHandle(ref copyOptions, out var lobby) != Result.Success)
					return;
				var countOptions = new LobbyDetailsGetMemberCountOptions();
				for (uint i = 0; i < lobby.GetMemberCount(ref countOptions); i++)
				{
					var memberOptions = new LobbyDetailsGetMemberByIndexOptions { MemberIndex = i };
					var member = lobby.GetMemberByIndex(ref memberOptions);
					if (member != localUser)
						targets.Add(member);
				}
				lobby.Release();
			}

			var p2p = m_network.Platform.GetP2PInterface();
			foreach (var target in targets)
			{
				var sendOptions = new SendPacketOptions { LocalUserId = localUser, RemoteUserId = target, Data = data };
				var result = p2p.SendPacket(ref sendOptions);
				if (result != Result.Success)
					m_network.Log($"SendChatMessage to {target} failed: {result}", true);
			}
		}

		/// <summary>Takes in the packets waiting for the local user; those that come outside a lobby are dropped.</summary>
		internal void ReceivePackets()
		{
			var p2p = m_network.Platform.GetP2PInterface();
			var options = new ReceivePacketOptions { LocalUserId = m_network.Users.ProductUserId };
			bool received = false;
			while (p2p.ReceivePacket(ref options, out var peer, out var data) == Result.Success)
			{
				if (EOSLobbyId == null)
					continue;
				m_received.Enqueue(new KeyValuePair<ulong, byte[]>(GetOnlineId(peer), data));
				received = true;
			}
			if (received)
				OnBeforeStateChangeEnd?.Invoke();
		}

		private ulong GetOnlineId(ProductUserId peer)
		{
			if (peer == m_hostProductId)
				return m_hostOnlineId;
			var attribute = EosLobby.GetMemberAttribute(m_network.Platform.GetLobbyInterface(), EOSLobbyId, m_network.Users.ProductUserId, peer, "MEMBER_SERVICE_ID");
			ulong.TryParse(attribute?.AsUtf8, out ulong onlineId);
			return onlineId;
		}

		public bool TryReadChatMessage(out ulong onlineId, out byte[] bytes)
		{
			bool read = m_received.TryDequeue(out var packet);
			onlineId = packet.Key;
			bytes = packet.Value;
			return read;
		}
	}
}
