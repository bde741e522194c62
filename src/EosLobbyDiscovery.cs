/*
 * Discovers, creates and joins Epic Online Services lobbies for the game's networking layer,
 * passing work between the caller's thread, the network thread and the main thread through
 * m_network. Joining and creating both pass through WaitForLobbyConnection, which guards the
 * shared LobbyConnectionState under StateLock. The SDK callbacks OnLobbyJoined and OnLobbyCreated
 * then set that state to Connected or Disconnected and report back on the main thread. Searching
 * reuses one lazily created search handle: RequestLobbyList starts a find, OnLobbyFind rebuilds
 * m_foundLobbies, and AddPublicLobbies and AddFriendLobbies later read that list under its lock.
 * Invite strings are resolved in OnInvite and surfaced through OnJoinLobbyRequested.
 */
using VRage;
using System;
using System.Collections.Generic;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using VRage.GameServices;
using System.Collections.Concurrent;
using VRage.Utils;
using Result = Epic.OnlineServices.Result;

namespace Epic.OnlineServices.VRage
{
	internal class EosLobbyDiscovery : IMyLobbyDiscovery
	{
		/// <summary>
		/// Shared networking object that supplies the platform, the local user id, StateLock, the
		/// connection state and the thread dispatch used by every method here.
		/// </summary>
		private readonly EosNetworking m_network;

		/// <summary>
		/// Results of the last successful search, written on the network thread and read from other
		/// threads, so every access locks the list itself.
		/// </summary>
		private readonly List<EosLobby> m_foundLobbies = new List<EosLobby>();

		/// <summary>
		/// Created on the network thread by InitSearchHandle on first use, then reused for every
		/// search and filter, so parameters set on it stay in place for later searches.
		/// </summary>
		private LobbySearch m_searchHandle;

		/// <summary>
		/// Read and written only inside network-thread work items; true from issuing a find until
		/// OnLobbyFind handles its result, and a new RequestLobbyList is dropped while it is set.
		/// </summary>
		private bool m_searching;

		public bool Supported
		{
			get
			{
				return true;
			}
		}

		public bool FriendSupport
		{
			get
			{
				return false;
			}
		}

		public bool ContinueToLobbySupported
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Raised on the main thread by OnInvite once the invited lobby has been found.
		/// </summary>
		public event MyLobbyJoinRequested OnJoinLobbyRequested;


		public EosLobbyDiscovery(EosNetworking network)
		{
			this.m_network = network;
		}

		private void Log(string message, bool error = false)
		{
			this.m_network.Log(message, error);
		}

		/// <summary>
		/// Start a connection attempt if in a state which allows this. 
		/// </summary>
		private void WaitForLobbyConnection(Action onConnecting, Action onFailure)
		{
			lock (m_network.StateLock)
			{
				// 1. Deny if already connecting, connected, or another connection is waiting to start. 
				if (m_network.LobbyConnectionState == EosNetworking.ConnectionState.Connecting ||
					m_network.LobbyConnectionState == EosNetworking.ConnectionState.Connected ||
					m_network.NewConnectionWaiting)
				{
					// Runs while StateLock is still held and on the calling thread, not the
					// network thread.
					onFailure();
					return;
				}

				// 2. If disconnecting, attach intended connection as callback then fail. Connection should restart. 
				if (m_network.LobbyConnectionState == EosNetworking.ConnectionState.Disconnecting)
				{
					// While this flag is set, any further call is rejected by step 1 until the
					// disconnect handler below clears it.
					m_network.NewConnectionWaiting = true;
					m_network.InvokeOnNetworkThread(() =>
					{
						// Lock threads to make sure we don't double connect if onDisconnected is layered. 
						m_network.OnDisconnected += () =>
						{
							lock (m_network.StateLock)
							{
								m_network.NewConnectionWaiting = false;
								m_network.LobbyConnectionState = EosNetworking.ConnectionState.Connecting;
							}

							onConnecting();
						};
					});
					return;
				}
				// 3. We should be disconnected. Attempt to connect. 
				m_network.LobbyConnectionState = EosNetworking.ConnectionState.Connecting;
				m_network.InvokeOnNetworkThread(() =>
				{
					onConnecting();
				});
			}
		}

		public void JoinLobby(ulong lobbyId, MyJoinResponseDelegate responseDelegate)
		{
			m_network.AssertNonNetworkThread();
			Log("MyEOSLobbyDiscovery JoinLobby - lobbyID = " + lobbyId.ToString());

			// Registers this networking object as the IMyNetworking service before any lobby work
			// starts.
			MyServiceManager.Instance.AddService<IMyNetworking>(m_network);

			// JoinLobbyInternal needs the details handle stored on a known EosLobby, so an unknown
			// id fails at once with the same code a refused connection uses.
			if (EosLobby.Get(lobbyId) != null)
			{
				var onConnecting = new Action(() => JoinLobbyInternal(lobbyId, responseDelegate));
				var onFailure = new Action(() => responseDelegate?.Invoke(false, null, MyLobbyStatusCode.GameAlreadyStarted));
				WaitForLobbyConnection(onConnecting, onFailure);
			}
			else
			{
				MyLog.Default.WriteLineAndConsole("Lobby is null lobbyId=" + lobbyId);
				responseDelegate?.Invoke(false, null, MyLobbyStatusCode.GameAlreadyStarted);
			}
		}

		private void JoinLobbyInternal(ulong lobbyId, MyJoinResponseDelegate responseDelegate)
		{
			var mylobby = EosLobby.Get(lobbyId);
			var lobbies = m_network.Platform.GetLobbyInterface();
			var options = new JoinLobbyOptions
			{
				LocalUserId = m_network.Users.ProductUserId,
				LobbyDetailsHandle = mylobby.LobbyHandle
			};

			// The response delegate travels as SDK client data so OnLobbyJoined can recover it;
			// the inner lambda hands the result code and info to onFinish.
			m_network.RequestWithAuthCheck<JoinLobbyCallbackInfo>(
				onFinish => lobbies.JoinLobby(ref options, responseDelegate, (ref JoinLobbyCallbackInfo i) => onFinish(i.ResultCode, i)),
				OnLobbyJoined);
		}

		private void OnLobbyJoined(JoinLobbyCallbackInfo data)
		{
			m_network.AssertNetworkThread();

			var joinResponse = data.ClientData as MyJoinResponseDelegate;

			// LobbyLobbyAlreadyExists is treated like Success and continues to the join.
			if (data.ResultCode != Result.Success && data.ResultCode != Result.LobbyLobbyAlreadyExists)
			{
				Log($"OnLobbyJoined Failed! Result Code: {data.ResultCode}");
				lock (m_network.StateLock)
				{
					// Resetting to Disconnected lets a later join or create pass
					// WaitForLobbyConnection.
					m_network.LobbyConnectionState = EosNetworking.ConnectionState.Disconnected;
				}
				m_network.InvokeOnMainThread(() =>
				{
					joinResponse(false, null, ToLobbyStatusCode(data.ResultCode));
				});
				return;
			}

			Log("OnLobbyJoined succedded! Finding MyEOSLobby");
			var lobby = EosLobby.GetByEosId(data.LobbyId);
			Log("OnLobbyJoined  Found Lobby? " + (lobby != null).ToString());
			var joined = lobby.Join(m_network.Users.ProductUserId);
			lock (m_network.StateLock)
			{
				// The result of EosLobby.Join decides both the connection state and the status
				// reported: true gives Connected and OK, false gives Disconnected and
				// ClientIsRejected.
				m_network.LobbyConnectionState = joined ? EosNetworking.ConnectionState.Connected : EosNetworking.ConnectionState.Disconnected;
			}
			m_network.InvokeOnMainThread(() =>
			{
				joinResponse(
					joined,
					lobby,
					joined ? MyLobbyStatusCode.OK : MyLobbyStatusCode.ClientIsRejected);
			});
		}

		/// <summary>
		/// Maps an SDK result to a game status code; any result not listed, including Success, is
		/// logged as an error and reported as ClientIsRejected.
		/// </summary>
		private MyLobbyStatusCode ToLobbyStatusCode(Result reason)
		{
			switch (reason)
			{
				case Result.LobbyNoPermission:
					return MyLobbyStatusCode.AccessDenied;
				case Result.LobbyTooManyPlayers:
					return MyLobbyStatusCode.LobbyIsFull;
				case Result.UserBanned:
					return MyLobbyStatusCode.UserIsBanned;
				case Result.Canceled:
					return MyLobbyStatusCode.GameAlreadyStarted;
				case Result.NotFound:
					return MyLobbyStatusCode.LobbyDoesNotExist;
				case Result.NoConnection:
					return MyLobbyStatusCode.NotConnected;
				default:
					Log($"ToLobbyStatusCode {reason}", true);
					return MyLobbyStatusCode.ClientIsRejected;
			}
		}

		public IMyLobby CreateLobby(ulong lobbyId)
		{
			m_network.AssertNonNetworkThread();
			MyServiceManager.Instance.AddService<IMyNetworking>(m_network);
			// Always ends in NotSupportedException after registering the service.
			Log("CreateLobby(ulong lobbyId) NOT IMPLEMENTED!!!");
			throw new NotSupportedException();
		}

		/// <summary>
		/// Boxed into the SDK request's client data and unboxed by a direct cast in OnLobbyCreated.
		/// </summary>
		private struct MyCreateLobbyClientData
		{
			// Used to communicate resulting lobby back to game code
			public MyLobbyCreated CreatedResponse;

			// Used to determine presence and authority
			public MyLobbyType LobbyType;
		}

		public void CreateLobby(MyLobbyType type, uint maxPlayers, MyLobbyCreated createdResponse)
		{
			m_network.AssertNonNetworkThread();

			MyServiceManager.Instance.AddService<IMyNetworking>(m_network);

			Log($"MyEOSLobbyDiscovery CreateLobby({type},{maxPlayers}, MyLobbyCreated)");

			var onConnecting = new Action(() => CreateLobbyInternal(type, maxPlayers, createdResponse));
			var onFailure = new Action(() => createdResponse?.Invoke(null, false, MyLobbyStatusCode.GameAlreadyStarted));

			// Uses the same connection guard as JoinLobby, so a create is refused while a join or
			// another create is connecting or connected.
			WaitForLobbyConnection(onConnecting, onFailure);
		}

		private void CreateLobbyInternal(MyLobbyType type, uint maxPlayers, MyLobbyCreated createdResponse)
		{
			Log($"MyEOSLobbyDiscovery CreateLobbyInternal({type},{maxPlayers}, MyLobbyCreated)");
			var lobbies = m_network.Platform.GetLobbyInterface();
			// Permission level comes from the lobby type, and the request is made in the "Lobby"
			// bucket with presence and invites off and host migration left on.
			var options = new CreateLobbyOptions
			{
				LocalUserId = m_network.Users.ProductUserId,
				MaxLobbyMembers = maxPlayers,
				PermissionLevel = EosLobby.GetLobbyPermissionLevel(type),
				BucketId = "Lobby",
				PresenceEnabled = false,
				AllowInvites = false,
				DisableHostMigration = false,
			};

			var clientData = new MyCreateLobbyClientData
			{
				CreatedResponse = createdResponse,
				LobbyType = type,
			};

			m_network.RequestWithAuthCheck<CreateLobbyCallbackInfo>(
				onFinish => lobbies.CreateLobby(ref options, clientData, (ref CreateLobbyCallbackInfo i) => onFinish(i.ResultCode, i)),
				OnLobbyCreated);
		}

		private void OnLobbyCreated(CreateLobbyCallbackInfo data)
		{
			m_network.AssertNetworkThread();

			// A direct cast, so ClientData must be the struct passed in CreateLobbyInternal.
			var clientData = (MyCreateLobbyClientData)data.ClientData;
			var createResponse = clientData.CreatedResponse;

			// An empty or null lobby id counts as failure even when the result is Success.
			if (data.ResultCode != Result.Success || string.IsNullOrEmpty(data.LobbyId))
			{
				lock (m_network.StateLock)
				{
					m_network.LobbyConnectionState = EosNetworking.ConnectionState.Disconnected;
				}
				MyLog.Default.WriteLineAndConsole($"OnLobbyCreated failed LobbyId={data.LobbyId} ResultCode={data.ResultCode}");
				m_network.InvokeOnMainThread(() =>
				{
					createResponse.Invoke(null, false, ToLobbyStatusCode(data.ResultCode));
				});
				return;
			}
			var copyHandleOptions = new CopyLobbyDetailsHandleOptions()
			{
				LocalUserId = m_network.Users.ProductUserId,
				LobbyId = data.LobbyId
			};
			// The new lobby keeps its own copied details handle; the copied info supplies the
			// details passed to Create.
			m_network.Platform.GetLobbyInterface().CopyLobbyDetailsHandle(ref copyHandleOptions, out var outLobbyDetailsHandle);

			var copyInfoOptions = new LobbyDetailsCopyInfoOptions { };
			outLobbyDetailsHandle.CopyInfo(ref copyInfoOptions, out var outDetailsInfo);

			var lobby = new EosLobby(m_network);
			lobby.LobbyHandle = outLobbyDetailsHandle;
			// The local user id and the type carried in the client data are passed to Create.
			lobby.Create(data.LobbyId, m_network.Users.ProductUserId, true, clientData.LobbyType, outDetailsInfo.Value);

			m_network.InvokeOnMainThread(() =>
			{
				createResponse?.Invoke(lobby, true, MyLobbyStatusCode.OK);
			});
		}

		private void OnLobbyFind(LobbySearchFindCallbackInfo info)
		{
			var resultCode = info.ResultCode;
			// The completion callback was passed as client data to Find in RequestLobbyList.
			var completed = info.ClientData as Action<bool>;

			// Results will be accessed back on this thread later on, so we call back on this thread
			m_network.InvokeOnNetworkThread(() =>
			{
				if (resultCode != Result.Success)
				{
					Log($"OnLobbyFind Error: {resultCode}");
					m_searching = false;
					m_network.InvokeOnMainThread(() => completed(false));
					return;
				}

				// Locked because AddPublicLobbies and AddFriendLobbies read the list from another
				// thread.
				lock (m_foundLobbies)
				{
					// The old results are cleared only on success, so a failed search leaves the
					// previous list readable.
					m_foundLobbies.Clear();
					var getNumOptions = new LobbySearchGetSearchResultCountOptions();

					var results = m_searchHandle.GetSearchResultCount(ref getNumOptions);
					for (int i = 0; i < results; i++)
					{
						var copyOptions = new LobbySearchCopySearchResultByIndexOptions
						{
							LobbyIndex = (uint)i
						};
						var copyResult = m_searchHandle.CopySearchResultByIndex(ref copyOptions, out var handle);

						if (copyResult != Result.Success)
						{
							Log($"AddPublicLobbies CopySearchResultByIndex failed! Error Code: {copyResult}");
							// On a failed copy the handle, if any, is released and the lobby is
							// skipped.
							handle?.Release();
						}
						else
						{
							var lobbyInfoOptions = new LobbyDetailsCopyInfoOptions { };
							handle.CopyInfo(ref lobbyInfoOptions, out var outDetailsInfo);

							// Results without a valid owner are dropped and their handle released,
							// so they never reach m_foundLobbies.
							if (outDetailsInfo.Value.LobbyOwnerUserId == null || !outDetailsInfo.Value.LobbyOwnerUserId.IsValid())
							{
								Log("AddPublicLobbies Skipping invalid lobby");
								handle.Release();
								continue;
							}

							var eosLobby = new EosLobby(m_network);
							eosLobby.LobbyHandle = handle;
							MyLobbyType lobbyType = EosLobby.GetLobbyTypeForLobby(handle);
							eosLobby.Create(outDetailsInfo.Value.LobbyId, m_network.Users.ProductUserId, false, lobbyType, outDetailsInfo.Value);
							// The info already copied is passed along so SetLobbyTags does not
							// copy it again.
							SetLobbyTags(handle, outDetailsInfo, eosLobby);

							m_foundLobbies.Add(eosLobby);
						}
					}
				}
				Log("OnLobbyFind Succeded");
				m_searching = false;
				m_network.InvokeOnMainThread(() => completed(true));
			});
		}

		/// <summary>
		/// Should be called before queueing search results
		/// </summary>
		private bool InitSearchHandle()
		{
			// Must run on the network thread because RequestLobbyList and AddLobbyFilter use the
			// handle only there.
			m_network.AssertNetworkThread();
			var options = new CreateLobbySearchOptions
			{
				MaxResults = 200
			};
			var createSearch = m_network.Platform.GetLobbyInterface().CreateLobbySearch(ref options, out m_searchHandle);

			if (createSearch != Result.Success)
			{
				Log($"RequestLobbyList Failed Error: {createSearch}");
				return false;
			}
			return true;
		}

		public void RequestLobbyList(Action<bool> completed)
		{
			m_network.AssertNonNetworkThread();

			Log("RequestLobbyList");

			// Search handle must be initialized in the network thread to ensure
			// it is accessed by only this thread
			m_network.InvokeOnNetworkThread(() =>
			{
				// Short-circuits: the handle is created only when still null, and a creation
				// failure reports false to the caller.
				if (m_searchHandle == null && !InitSearchHandle())
				{
					// Fail if we couldn't setup the search handle
					m_network.InvokeOnMainThread(() => completed(false));
					return;
				}

				if (m_searching) // This technically should not occour since we're not moving back to main thread until the lobby is found
				{
					return;
				}
				m_searching = true;

				// Set on every request; because the handle is reused, it overwrites any earlier
				// value for this key while other filters stay in place.
				m_searchHandle.SetParameter("mincurrentmembers", ComparisonOp.Equal, 1L);

				var findOptions = new LobbySearchFindOptions
				{
					LocalUserId = m_network.Users.ProductUserId
				};

				// The caller's completion callback is the find's client data, which OnLobbyFind
				// reads back.
				m_network.RequestWithAuthCheck<LobbySearchFindCallbackInfo>(
					onFinish => m_searchHandle.Find(ref findOptions, completed, (ref LobbySearchFindCallbackInfo i) => onFinish(i.ResultCode, i)),
					OnLobbyFind);
			});
		}

		public void AddPublicLobbies(List<IMyLobby> lobbyList)
		{
			m_network.AssertNonNetworkThread();
			lock (m_foundLobbies)
			{
				m_network.Log($"AddPublicLobbies m_foundLobbies.Count={m_foundLobbies.Count}");
				foreach (var mylobby in m_foundLobbies)
				{
					// Only PUBLIC lobbies are added here; FRIENDS_ONLY ones go through
					// AddFriendLobbies, and any other type is never exposed.
					if (mylobby.LobbyType == MyLobbyType.PUBLIC)
						lobbyList.Add(mylobby);
				}
			}
		}

		public void AddFriendLobbies(List<IMyLobby> lobbyList)
		{
			m_network.AssertNonNetworkThread();
			lock (m_foundLobbies)
			{
				foreach (var mylobby in m_foundLobbies)
				{
					if (mylobby.LobbyType == MyLobbyType.FRIENDS_ONLY)
						lobbyList.Add(mylobby);
				}
			}
		}

		/// <summary>
		/// Used to set search options. 
		/// </summary>
		public void AddLobbyFilter(string key, string value)
		{
			m_network.AssertNonNetworkThread();
			Log("AddLobbyFilter  key = " + key + ", string = " + value);
			// The filter is applied on the network thread to the shared handle, so it affects this
			// and later searches; if the handle cannot be created the filter is silently dropped.
			m_network.InvokeOnNetworkThread(() =>
			{
				// Ensure search handle is created before adding filter
				if (m_searchHandle == null && !InitSearchHandle())
				{
					return;
				}
				m_searchHandle.SetParameter(key, ComparisonOp.Equal, value);
			});
		}

		public void Dispose()
		{
			// Do Nothing
		}

		private void SetLobbyTags(LobbyDetails handle, LobbyDetailsInfo? details, EosLobby lobby)
		{
			m_network.AssertNetworkThread();

			// When no info is passed in, it is copied from the handle.
			if (!details.HasValue)
			{
				var copyInfoOptions = new LobbyDetailsCopyInfoOptions();
				handle.CopyInfo(ref copyInfoOptions, out details);
			}

			lobby.MemberLimit = (int)details.Value.MaxMembers;

			var attributeCountOptions = new LobbyDetailsGetAttributeCountOptions();
			uint attributeCount = handle.GetAttributeCount(ref attributeCountOptions);

			// Attributes are collected on the network thread into a local list sized to the count.
			var attributes = new List<KeyValuePair<string, string>>((int)attributeCount);

			for (uint i = 0; i < attributeCount; ++i)
			{
				var copyIndexOptions = new LobbyDetailsCopyAttributeByIndexOptions()
				{
					AttrIndex = i,
				};

				var result = handle.CopyAttributeByIndex(ref copyIndexOptions, out var attribute);
				// Attributes that fail to copy are skipped without a log.
				if (result == Result.Success)
				{
					attributes.Add(new KeyValuePair<string, string>(attribute.Value.Data.Value.Key, attribute.Value.Data.Value.Value.AsUtf8));
				}
			}

			// InitData runs on the main thread using the collected list, not the SDK handle.
			m_network.InvokeOnMainThread(() =>
			{
				foreach (var kvp in attributes)
				{
					lobby.InitData(kvp.Key, kvp.Value);
				}
			});
		}

		public bool OnInvite(string protocolData)
		{
			m_network.AssertNonNetworkThread();

			// With no subscribers the invite is left unhandled and false is returned.
			if (OnJoinLobbyRequested is null)
			{
				return false;
			}
			// retrieve the session id from the session data
			string invite = m_network.EOSPlatform.RetrieveConnectionStringFromSession(protocolData);

			if (string.IsNullOrEmpty(invite))
			{
				return false;
			}

			if (!invite.StartsWith("lobby-eos://"))
			{
				return false;
			}
			Log("MyEOSLobbyDiscovery.OnInvite => " + invite);

			invite = invite.Substring("lobby-eos://".Length);

			m_network.InvokeOnNetworkThread(() =>
			{
				m_network.SearchForLobby(invite, (detailsHandle, details) =>
				{
					// When the lobby is not found, only a log line is written and the event is not
					// raised.
					if (detailsHandle is null || details.LobbyId is null)
					{
						MyLog.Default.WriteLineAndConsole("MyEOSLobbyDiscovery.OnInvite - Lobby " + invite + " not found! LobbyId=" + details.LobbyId);
						return;
					}

					// Success, create the lobby from the handle
					var lobby = new EosLobby(m_network);
					lobby.LobbyHandle = detailsHandle;
					MyLobbyType lobbyType = EosLobby.GetLobbyTypeForLobby(detailsHandle);

					lobby.Create(details.LobbyId, m_network.Users.ProductUserId, false, lobbyType, details);
					// Attributes are read with the found details so the lobby carries its tags and
					// member limit.
					SetLobbyTags(detailsHandle, details, lobby);

					// Subscribers receive the lobby and the local online user id on the main
					// thread.
					m_network.InvokeOnMainThread(() => OnJoinLobbyRequested(lobby, m_network.Service.OnlineUserId, null));
				});
			});

			// Always return true because the protocol has been confirmed at the beginning
			return true;
		}

		public void CloneOnJoinLobbyRequestedEvent(EosLobbyDiscovery newDiscovery)
		{
			// Copies the current subscribers to the other instance, which then raises invites to
			// the same handlers.
			newDiscovery.OnJoinLobbyRequested = OnJoinLobbyRequested;
		}
	}
}
