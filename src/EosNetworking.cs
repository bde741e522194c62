using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.Platform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VRage.GameServices;
using VRage.Utils;

namespace Epic.OnlineServices.VRage
{
	/// <summary>
	/// The networking service over the online service, created by the game with its game service and
	/// platform session layer. Signs the player in and runs every call to the online service on one
	/// network thread; results reach the game's main thread through InvokeOnMainThread, whose work
	/// runs when the game's main loop calls Update.
	/// </summary>
	public class EosNetworking : IMyNetworking
	{
		public enum ConnectionState
		{
			Disconnected,
			Connecting,
			Connected,
			Disconnecting
		}

		private readonly Thread m_networkThread;
		private readonly List<KeyValuePair<DateTime, Action>> m_networkActions = new List<KeyValuePair<DateTime, Action>>();
		private readonly ConcurrentQueue<Action> m_mainThreadActions = new ConcurrentQueue<Action>();

		internal readonly object StateLock = new object();
		internal ConnectionState LobbyConnectionState;
		internal bool NewConnectionWaiting;
		internal Action OnDisconnected;

		internal PlatformInterface Platform { get; } = new PlatformInterface();
		internal IMyGameService Service { get; }
		internal IEOSPlatform EOSPlatform { get; }
		internal Users Users { get; } = new Users();
		internal EOSPeer2Peer EOSPeer2Peer { get; }
		public IMyLobbyDiscovery LobbyDiscovery { get; }

		public EosNetworking(IMyGameService service, IEOSPlatform eosPlatform)
		{
			Service = service;
			EOSPlatform = eosPlatform;
			EOSPeer2Peer = new EOSPeer2Peer(this);
			LobbyDiscovery = new EosLobbyDiscovery(this);
			m_networkThread = new Thread(RunNetworkThread) { IsBackground = true, Name = "EOS network" };
			m_networkThread.Start();
		}

		private void RunNetworkThread()
		{
			SignIn(null);
			while (true)
			{
				Guard(Platform.Tick);
				// Queued work waits for the first sign-in.
				if (Users.ProductUserId != null)
				{
					List<Action> due;
					lock (m_networkActions)
					{
						var now = DateTime.UtcNow;
						due = m_networkActions.Where(a => a.Key <= now).Select(a => a.Value).ToList();
						m_networkActions.RemoveAll(a => a.Key <= now);
					}
					foreach (var action in due)
						Guard(action);
					Guard(EOSPeer2Peer.ReceivePackets);
				}
				Thread.Sleep(10);
			}
		}

		private void Guard(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Log("Network thread: " + e, true);
			}
		}

		private void SignIn(Action then)
		{
			var connect = Platform.GetConnectInterface();
			var options = new LoginOptions { Credentials = new Credentials { Token = Service.OnlineUserId.ToString() } };
			connect.Login(ref options, null, (ref LoginCallbackInfo info) =>
			{
				if (info.ResultCode == Result.Success)
				{
					var tokenOptions = new CopyIdTokenOptions { LocalUserId = info.LocalUserId };
					connect.CopyIdToken(ref tokenOptions, out var token);
					Users.ProductUserId = info.LocalUserId;
					Users.JwtToken = token?.JsonWebToken;
				}
				else
					Log($"Sign-in failed: {info.ResultCode}", true);
				then?.Invoke();
			});
		}

		/// <summary>
		/// Makes a request; a result that says the sign-in is no longer valid signs in again and repeats
		/// the request once. Any other result, and the repeat's, goes to the handler.
		/// </summary>
		internal void RequestWithAuthCheck<T>(Action<Action<Result, T>> request, Action<T> handler)
		{
			request((result, info) =>
			{
				if (result == Result.InvalidUser)
					SignIn(() => request((_, again) => handler(again)));
				else
					handler(info);
			});
		}

		/// <summary>
		/// Finds the lobby whose OWNER_EOS_ID attribute is ownerId; calls back on the network thread
		/// with its details handle and info, or with null and default.
		/// </summary>
		internal void SearchForLobby(string ownerId, Action<LobbyDetails, LobbyDetailsInfo> callback)
		{
			AssertNetworkThread();
			var searchOptions = new CreateLobbySearchOptions { MaxResults = 1 };
			if (Platform.GetLobbyInterface().CreateLobbySearch(ref searchOptions, out var search) != Result.Success)
			{
				callback(null, default);
				return;
			}
			search.SetParameter("OWNER_EOS_ID", ComparisonOp.Equal, ownerId);
			var findOptions = new LobbySearchFindOptions { LocalUserId = Users.ProductUserId };
			RequestWithAuthCheck<LobbySearchFindCallbackInfo>(
				onFinish => search.Find(ref findOptions, null, (ref LobbySearchFindCallbackInfo i) => onFinish(i.ResultCode, i)),
				info =>
				{
					var copyOptions = new LobbySearchCopySearchResultByIndexOptions { LobbyIndex = 0 };
					var infoOptions = new LobbyDetailsCopyInfoOptions();
					if (info.ResultCode == Result.Success && search.CopySearchResultByIndex(ref copyOptions, out var handle) == Result.Success
						&& handle.CopyInfo(ref infoOptions, out var details) == Result.Success)
						callback(handle, details.Value);
					else
						callback(null, default);
				});
		}

		internal void InvokeOnNetworkThread(Action action, TimeSpan delay = default)
		{
			lock (m_networkActions)
				m_networkActions.Add(new KeyValuePair<DateTime, Action>(DateTime.UtcNow + delay, action));
		}

		internal void InvokeOnMainThread(Action action) => m_mainThreadActions.Enqueue(action);

		/// <summary>Runs the work handed to the main thread; called by the game's main loop.</summary>
		public void Update()
		{
			while (m_mainThreadActions.TryDequeue(out var action))
				action();
		}

		internal void AssertNetworkThread()
		{
			if (Thread.CurrentThread != m_networkThread)
				throw new InvalidOperationException("Called off the network thread");
		}

		internal void AssertNonNetworkThread()
		{
			if (Thread.CurrentThread == m_networkThread)
				throw new InvalidOperationException("Called on the network thread");
		}

		internal void Log(string message, bool error = false) => MyLog.Default.WriteLineAndConsole((error ? "ERROR " : "") + message);
	}
}
