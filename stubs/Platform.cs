// Stand-in for the platform's multiplayer-session layer that the game hands in to the lobby layer
// (the interface with its five members, and one implementation that keeps its sessions in the
// online service stand-in's shared state). Not the platform.
using System;
using Epic.OnlineServices;

namespace VRage.GameServices
{
	public interface IEOSPlatform
	{
		string SessionNameAttributeKey { get; }
		bool CreateOrJoinSession(string connectionString, MyLobbyType lobbyType, int maxMembers, ref string sessionName);
		void SetSessionState(MyLobbyType lobbyType, int size);
		void DisconnectSession();
		string RetrieveConnectionStringFromSession(string protocolData);
	}

	public class MyEOSPlatform : IEOSPlatform
	{
		private readonly ulong m_onlineUserId;

		/// <summary>The name of the session this player is in: the protocol data that the platform hands to an invited friend.</summary>
		public string SessionName { get; private set; }

		public string SessionNameAttributeKey => "SESSION_NAME";

		public MyEOSPlatform(ulong onlineUserId) => m_onlineUserId = onlineUserId;

		/// <summary>Joins the session of that name, or creates one when the name is empty.</summary>
		public bool CreateOrJoinSession(string connectionString, MyLobbyType lobbyType, int maxMembers, ref string sessionName)
		{
			bool create = string.IsNullOrEmpty(sessionName);
			var name = create ? Guid.NewGuid().ToString("N") : sessionName;
			bool joined = ServiceState.Use(s =>
			{
				if (!s.Sessions.TryGetValue(name, out var session))
				{
					if (!create)
						return false;
					s.Sessions[name] = session = new SessionRecord { ConnectionString = connectionString, LobbyType = (int)lobbyType, Size = maxMembers };
				}
				session.Members.Add(m_onlineUserId);
				return true;
			});
			if (joined)
				SessionName = sessionName = name;
			return joined;
		}

		public void SetSessionState(MyLobbyType lobbyType, int size) => ServiceState.Use(s =>
		{
			if (SessionName != null && s.Sessions.TryGetValue(SessionName, out var session))
			{
				session.LobbyType = (int)lobbyType;
				session.Size = size;
			}
			return true;
		});

		public void DisconnectSession()
		{
			ServiceState.Use(s =>
			{
				if (SessionName != null && s.Sessions.TryGetValue(SessionName, out var session) && session.Members.Remove(m_onlineUserId) && session.Members.Count == 0)
					s.Sessions.Remove(SessionName);
				return true;
			});
			SessionName = null;
		}

		public string RetrieveConnectionStringFromSession(string protocolData) =>
			ServiceState.Use(s => s.Sessions.TryGetValue(protocolData ?? "", out var session) ? session.ConnectionString : null);
	}
}
