/*
 * Represents one Epic Online Services lobby behind the game's IMyLobby interface. It keeps a local
 * view of the lobby's members, owner, type, member limit and key/value tags, and mirrors changes
 * to the service. Create registers the object in two static lookup tables and, for a host, records
 * the local user before calling PostLobbyJoin; a joining client calls Join, which reads the member
 * list and owner and then calls PostLobbyJoin. PostLobbyJoin publishes the local member's
 * attributes, joins or creates a platform session, marks the lobby as JoinedLobby and subscribes
 * to member, lobby and chat notifications, which Leave removes again. Service calls and member
 * bookkeeping run on the network thread, tag accessors on a non-network thread, and game-facing
 * events are raised on the main thread. Chat messages are packed into a bit stream and sent over
 * the peer-to-peer layer, and the lobby owner forwards each received message to the others.
 */
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.UserInfo;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using VRage;
using VRage.Collections;
using VRage.GameServices;
using VRage.Library.Collections;
using VRage.Utils;
using Attribute = Epic.OnlineServices.Lobby.Attribute;

namespace Epic.OnlineServices.VRage
{
	/// <summary>
	/// Instances are found by a local numeric id or by the service's string lobby id; JoinedLobby
	/// is a single static property, so at most one instance is the joined lobby at a time.
	/// </summary>
	internal class EosLobby : IMyLobby
	{
		/// tag for the lobby type, should not be changed
		public const string LOBBY_TYPE_ID = "LobbyType";

		/// <summary>
		/// Decremented before use in Create, so ids are handed out downward: the first lobby gets
		/// 9223372036854775806 and the next 9223372036854775805. Interlocked keeps ids from
		/// concurrent creations distinct.
		/// </summary>
		private static long m_lobbyCounter = long.MaxValue;

		/// <summary>
		/// Static registries filled in Create, one keyed by the local numeric id and one by the
		/// service lobby id.
		/// </summary>
		private static readonly ConcurrentDictionary<ulong, EosLobby> m_lobbiesByIds = new ConcurrentDictionary<ulong, EosLobby>();
		private static readonly ConcurrentDictionary<string, EosLobby> m_lobbiesByEosIds = new ConcurrentDictionary<string, EosLobby>();

		/// <summary>
		/// Display names keyed by platform user id. They come from the MEMBER_SERVICE_NAME
		/// attribute or, for the local user, from the service's online name.
		/// </summary>
		private readonly ConcurrentDictionary<ulong, string> m_memberNames = new ConcurrentDictionary<ulong, string>();
		/// <summary>
		/// Platform ids of members whose attributes have been read; exposed directly as MemberList.
		/// </summary>
		private readonly MyConcurrentHashSet<ulong> m_memberPlatformIds = new MyConcurrentHashSet<ulong>();
		/// <summary>
		/// Every known member keyed by product id, including placeholders added on a Joined status
		/// before their attributes arrive. Its count is MemberCount for the joined lobby.
		/// </summary>
		private readonly ConcurrentDictionary<ProductUserId, Member> m_members = new ConcurrentDictionary<ProductUserId, Member>();
		/// <summary>
		/// Product-to-platform half of a two-way id mapping, kept in step with the next field by
		/// AddUserMapping and RemoveUserMapping. Only members with a parsed platform id appear
		/// here.
		/// </summary>
		private readonly ConcurrentDictionary<ProductUserId, ulong> m_productIdToPlatformId = new ConcurrentDictionary<ProductUserId, ulong>();
		private readonly ConcurrentDictionary<ulong, ProductUserId> m_platformIdToProductId = new ConcurrentDictionary<ulong, ProductUserId>();
		/// <summary>
		/// Local copy of the lobby tags with case-insensitive keys, so "Name" and "name" share one
		/// entry. It is a plain dictionary guarded only by the non-network-thread asserts in its
		/// accessors.
		/// </summary>
		private readonly Dictionary<string, string> m_tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Set is false for a member known only from a status notification. It becomes true once
		/// MEMBER_SERVICE_ID and MEMBER_SERVICE_KIND have been read. Kind is the member's account
		/// service, which UpdatePlatformState compares with the local one.
		/// </summary>
		private readonly struct Member
		{
			public readonly bool Set;
			public readonly ExternalAccountType Kind;
			public Member(bool set, ExternalAccountType kind)
			{
				Set = set;
				Kind = kind;
			}
		}

		/// <summary>
		/// Service lobby id; IsValid turns true once Create has assigned it.
		/// </summary>
		private string m_eosLobbyId;

		private LobbyInterface m_lobbies;
		/// <summary>
		/// Pending batch of changes, created lazily by EnsureModification and detached by
		/// UpdateAttribs. Edits made between those two calls go out together in one UpdateLobby
		/// request.
		/// </summary>
		private LobbyModification m_lobbyModification;
		private ProductUserId m_userId;
		/// <summary>
		/// Owner's product id, paired with OwnerId, which holds the owner's platform id.
		/// </summary>
		private ProductUserId m_ownerProductId;

		private EosNetworking m_network;

		/// <summary>
		/// Details handle read by MemberCount only when this is not the joined lobby.
		/// </summary>
		public LobbyDetails LobbyHandle;

		// Notification callback IDs so we can unregister when leaving
		private ulong m_notifyMemberStatusReceived;
		private ulong m_notifyMemberUpdateReceived;
		private ulong m_notifyLobbyUpdateReceived;

		private int m_memberLimit;
		public ulong LobbyId { get; private set; }
		public bool IsValid => m_eosLobbyId != null;

		private MyLobbyType m_lobbyType;

		public ulong OwnerId { get; private set; }
		public ConnectionStrategy ConnectionStrategy { get; }
		public IEnumerable<ulong> MemberList => m_memberPlatformIds;
		public event KickedDelegate OnKicked;
		public event MyLobbyDataUpdated OnDataReceived;
		public event MyLobbyChatUpdated OnChatUpdated;
		public event MessageReceivedDelegate OnChatReceived;

		/// <summary>
		/// Lobby for which PostLobbyJoin last ran, cleared by Leave. Notification handlers and chat
		/// reading do nothing while it is null.
		/// </summary>
		public static EosLobby JoinedLobby { get; private set; }

		public int MemberCount
		{
			get
			{
				// The joined lobby uses the local member table, which also counts members still
				// waiting for their attributes. Other lobbies ask the details handle, and with
				// neither source the count is 0.
				if (JoinedLobby == this)
					return m_members.Count;

				if (LobbyHandle != null)
				{
					LobbyDetailsGetMemberCountOptions opt = new LobbyDetailsGetMemberCountOptions();
					return (int)LobbyHandle.GetMemberCount(ref opt);
				}

				return 0;
			}
		}

		public int MemberLimit
		{
			get => m_memberLimit;
			set {
				// Assigning the current value does nothing, so no service update is sent.
				if (m_memberLimit == value)
					return;

				m_memberLimit = value;

				// The field changes at once, but the service is told only when this is the joined
				// lobby. The work is queued to the network thread, where all lobby modifications
				// are made.
				if(JoinedLobby == this)
				{
					m_network.InvokeOnNetworkThread(() => {
						// UpdatePlatformState reads m_memberLimit, which already holds the new
						// value, so the platform session size follows the new limit.
						UpdatePlatformState();

						EnsureModification();
						LobbyModificationSetMaxMembersOptions setMaxMembersOptions = new LobbyModificationSetMaxMembersOptions
						{
							MaxMembers = (uint)m_memberLimit
						};
						m_lobbyModification.SetMaxMembers(ref setMaxMembersOptions);

						// Sends the batch and frees the modification slot for the next change.
						UpdateAttribs();
					});
				}
			}
		}

		public MyLobbyType LobbyType {
			get => m_lobbyType;
			set {
				if (m_lobbyType == value)
					return;

				m_lobbyType = value;
				// Besides the permission level, the type is written as the public LobbyType
				// attribute, which GetLobbyTypeForLobby reads back on every client.
				if (JoinedLobby == this)
				{
					m_network.InvokeOnNetworkThread(() => {
						UpdatePlatformState();

						EnsureModification();	
						LobbyModificationSetPermissionLevelOptions setPermissionOptions = new LobbyModificationSetPermissionLevelOptions
						{
							PermissionLevel = GetLobbyPermissionLevel(value)
						};
						m_lobbyModification.SetPermissionLevel(ref setPermissionOptions);

						LobbyModificationAddAttributeOptions attribOptions = new LobbyModificationAddAttributeOptions
						{
							Attribute = new AttributeData
							{
								Key = LOBBY_TYPE_ID,
								Value = (long)m_lobbyType
							},
							Visibility = LobbyAttributeVisibility.Public
						};
						m_lobbyModification.AddAttribute(ref attribOptions);

						UpdateAttribs();
					});
				}
			}
		}

		/// <summary>
		/// True when this client owns the lobby. The chat methods use it to decide on local echo
		/// and forwarding.
		/// </summary>
		private bool IsLobbyMine => OwnerId == m_network.Service.OnlineUserId;

		public EosLobby(EosNetworking net)
		{
			m_lobbies = net.Platform.GetLobbyInterface();
			m_network = net;
		}

		/// <summary>
		/// Must run on the network thread. It registers the object under a fresh local id and under
		/// the service id, and takes the type and member limit from the details info. For a host,
		/// the local user becomes the only member and the owner, and PostLobbyJoin(true) publishes
		/// the lobby attributes. A non-host only registers and needs a later Join.
		/// </summary>
		public void Create(string lobbyId, ProductUserId localUserId, bool host, MyLobbyType lobbyType, LobbyDetailsInfo handle)
		{
			m_network.AssertNetworkThread();

			LobbyId = (ulong)Interlocked.Decrement(ref m_lobbyCounter);
			m_eosLobbyId = lobbyId;
			m_lobbiesByIds[LobbyId] = this;
			m_lobbiesByEosIds[lobbyId] = this;

			m_lobbyType = lobbyType;
			m_memberLimit = (int)handle.MaxMembers;

			m_userId = localUserId;

			if (host)
			{
				// Tells the peer-to-peer layer which lobby it serves.
				m_network.EOSPeer2Peer.EOSLobbyId = m_eosLobbyId;

				AddUserMapping(localUserId, m_network.Service.OnlineUserId);

				// Set is true because the local user's platform id, kind and name are already
				// known.
				m_members[localUserId] = new Member(true, m_network.Service.GetServiceKind());
				m_memberPlatformIds.Add(m_network.Service.OnlineUserId);
				m_memberNames[m_network.Service.OnlineUserId] = m_network.Service.OnlineName;

				m_ownerProductId = localUserId;
				OwnerId = m_network.Service.OnlineUserId;

				PostLobbyJoin(true);
			}
		}

		/// <summary>
		/// Returns false when the details handle can't be copied or when the owner's
		/// MEMBER_SERVICE_ID is missing; in the second case PostLobbyJoin is not reached. On
		/// success it fills the member tables, hands the host to the peer-to-peer layer and runs
		/// PostLobbyJoin(false).
		/// </summary>
		public bool Join(ProductUserId localUserId)
		{
			m_network.AssertNetworkThread();

			m_userId = localUserId;

			var copyOptions = new CopyLobbyDetailsHandleOptions
			{
				LobbyId = m_eosLobbyId,
				LocalUserId = m_userId
			};
			var lobbyResult = m_lobbies.CopyLobbyDetailsHandle(ref copyOptions, out LobbyDetails lobby);
			if (lobbyResult != Result.Success || lobby == null)
			{
				MyLog.Default.WriteLineAndConsole($"ERROR Join CopyLobbyDetailsHandle failed options.LobbyId={copyOptions.LobbyId} result={lobbyResult}");
				return false;
			}

			try
			{
				m_network.EOSPeer2Peer.EOSLobbyId = m_eosLobbyId;
				// Names start fresh here, while the other member tables are only added to with
				// TryAdd, so their existing entries keep their values.
				m_memberNames.Clear();

				var memberCountOptions = new LobbyDetailsGetMemberCountOptions();
				var memberCount = lobby.GetMemberCount(ref memberCountOptions);
				for (uint i = 0; i < memberCount; i++)
				{
					var getMemberOptions = new LobbyDetailsGetMemberByIndexOptions
					{
						MemberIndex = i
					};

					ProductUserId id = lobby.GetMemberByIndex(ref getMemberOptions);

					// A remote member is recorded only when its MEMBER_SERVICE_ID parses as a
					// ulong and its MEMBER_SERVICE_KIND exists; otherwise it is skipped here.
					if (id != localUserId)
					{
						var platformIdAttr = GetMemberAttribute(lobby, id, "MEMBER_SERVICE_ID");
						if (platformIdAttr != null && ulong.TryParse(platformIdAttr.Value.AsUtf8, out ulong platformId))
						{
							if (GetMemberAttribute(lobby, id, "MEMBER_SERVICE_KIND") is AttributeDataValue serviceKindAttr)
							{
								AddUserMapping(id, platformId);

								// Stored with Set false even though the attributes were read, so a
								// later member update for it is still processed by
								// OnMemberUpdateReceived.
								m_members.TryAdd(id, new Member(false, (ExternalAccountType)serviceKindAttr.AsInt64));
								m_memberPlatformIds.Add(platformId);
								// The name is read through a freshly copied handle, and a missing
								// name becomes an empty string.
								string name = GetMemberAttribute(m_lobbies, m_eosLobbyId, m_userId, id, "MEMBER_SERVICE_NAME")?.AsUtf8 ?? string.Empty;
								m_memberNames[platformId] = name;
							}
						}
					}
					else
					{
						AddUserMapping(id, m_network.Service.OnlineUserId);

						m_members.TryAdd(id, new Member(true, m_network.Service.GetServiceKind()));
						m_memberPlatformIds.Add(m_network.Service.OnlineUserId);
						m_memberNames[m_network.Service.OnlineUserId] = m_network.Service.OnlineName;
					}
				}

				// The owner is looked up only when it is not already known, as after Create
				// without host.
				bool shouldGetOwner = m_ownerProductId == null || OwnerId == 0;
				if(shouldGetOwner)
				{
					var getOwnerOptions = new LobbyDetailsGetLobbyOwnerOptions();
					m_ownerProductId = lobby.GetLobbyOwner(ref getOwnerOptions);
					var platformOwnerAttr = GetMemberAttribute(m_lobbies, m_eosLobbyId, m_userId, m_ownerProductId, "MEMBER_SERVICE_ID");
					if (platformOwnerAttr == null)
					{
						MyLog.Default.WriteLineAndConsole($"ERROR GetMemberAttribute failed for owner's KEY_MEMBER_SERVICE_ID m_eosLobbyId={m_eosLobbyId} m_userId={m_userId} m_ownerProductId={m_ownerProductId}");
						return false;
					}
					OwnerId = ulong.Parse(platformOwnerAttr.Value.AsUtf8);
				}

				// The peer-to-peer layer gets both of the owner's ids, with the owner acting as
				// host.
				m_network.EOSPeer2Peer.SetHost(m_ownerProductId, OwnerId);
			} 
			finally
			{
				// Released in finally, so the early return on a missing owner attribute still
				// frees the handle.
				lobby.Release();
			}

			PostLobbyJoin(false);

			return true;
		}

		/// <summary>
		/// Runs on the network thread after Create as host or after a successful Join. All
		/// attribute writes go into one modification that UpdateAttribs sends near the end. Only
		/// the host writes the lobby-level owner id and type attributes. Every member publishes its
		/// platform id, token, service kind and name as member attributes, which Join and
		/// OnMemberUpdateReceived read on other clients.
		/// </summary>
		private void PostLobbyJoin(bool host)
		{
			m_network.AssertNetworkThread();

			EnsureModification();

			if (host)
			{
				var lobbyOwnerModification = new LobbyModificationAddAttributeOptions
				{
					Attribute = new AttributeData
					{
						Key = "OWNER_EOS_ID",
						Value = m_ownerProductId.GetIdString()
					},
					Visibility = LobbyAttributeVisibility.Public
				};
				m_lobbyModification.AddAttribute(ref lobbyOwnerModification);

				var lobbyTypeOption = new LobbyModificationAddAttributeOptions
				{
					Attribute = new AttributeData
					{
						Key = LOBBY_TYPE_ID,
						Value = (long)m_lobbyType
					},
					Visibility = LobbyAttributeVisibility.Public
				};
				m_lobbyModification.AddAttribute(ref lobbyTypeOption);
			}

			LobbyModificationAddMemberAttributeOptions attribOptions = new LobbyModificationAddMemberAttributeOptions
			{
				Attribute = new AttributeData
				{
					Key = "MEMBER_SERVICE_ID",
					Value = m_network.Service.OnlineUserId.ToString()
				},
				Visibility = LobbyAttributeVisibility.Public
			};
			m_lobbyModification.AddMemberAttribute(ref attribOptions);

			LobbyModificationAddMemberAttributeOptions jwtToken = new LobbyModificationAddMemberAttributeOptions
			{
				Attribute = new AttributeData
				{
					Key = "MEMBER_JSW_TOKEN",
					Value = m_network.Users.JwtToken
				},
				Visibility = LobbyAttributeVisibility.Public
			};
			m_lobbyModification.AddMemberAttribute(ref jwtToken);

			LobbyModificationAddMemberAttributeOptions serviceKind = new LobbyModificationAddMemberAttributeOptions
			{
				Attribute = new AttributeData
				{
					Key = "MEMBER_SERVICE_KIND",
					Value = (long)m_network.Service.GetServiceKind()
				},
				Visibility = LobbyAttributeVisibility.Public
			};
			m_lobbyModification.AddMemberAttribute(ref serviceKind);

			LobbyModificationAddMemberAttributeOptions serviceName = new LobbyModificationAddMemberAttributeOptions
			{
				Attribute = new AttributeData
				{
					Key = "MEMBER_SERVICE_NAME",
					Value = m_network.Service.OnlineName
				},
				Visibility = LobbyAttributeVisibility.Public
			};
			m_lobbyModification.AddMemberAttribute(ref serviceName);

			var lobbyCopyOptions = new CopyLobbyDetailsHandleOptions
			{
				LocalUserId = m_userId,
				LobbyId = m_eosLobbyId
			};
			// A second details handle is taken to look for a session name already published by a
			// member; the loop stops at the first non-empty one.
			m_lobbies.CopyLobbyDetailsHandle(ref lobbyCopyOptions, out var handle);
			Attribute? sessionName = null;
			LobbyDetailsGetMemberCountOptions lobbyDetailsGetMemberCountOptions = new LobbyDetailsGetMemberCountOptions { };
			for (uint j = 0; j < handle.GetMemberCount(ref lobbyDetailsGetMemberCountOptions); j++)
			{
				LobbyDetailsGetMemberByIndexOptions lobbyDetailsGetMemberByIndexOptions = new LobbyDetailsGetMemberByIndexOptions
				{
					MemberIndex = j
				};
				LobbyDetailsCopyMemberAttributeByKeyOptions lobbyDetailsCopyMemberAttributeByKeyOptions = new LobbyDetailsCopyMemberAttributeByKeyOptions
				{
					TargetUserId = handle.GetMemberByIndex(ref lobbyDetailsGetMemberByIndexOptions),
					AttrKey = m_network.EOSPlatform.SessionNameAttributeKey
				};
				handle.CopyMemberAttributeByKey(ref lobbyDetailsCopyMemberAttributeByKeyOptions, out sessionName);
				if (sessionName.HasValue)
				{
					if (!string.IsNullOrEmpty(sessionName.Value.Data.Value.Value.AsUtf8))
					{
						break;
					}
				}
			}
			var lobbyDetailsCopyInfoOptions = new LobbyDetailsCopyInfoOptions { };
			handle.CopyInfo(ref lobbyDetailsCopyInfoOptions, out var lobbyDetailsInfo);
			// The session id is built from the lobby owner's product id, so every member derives
			// the same id.
			string sessionId = "lobby-eos://" + lobbyDetailsInfo.Value.LobbyOwnerUserId.GetIdString();
			// Takes the found name text, or an empty string when no attribute with text was found.
			string sessionNameValue = sessionName is {Data: {Value: { AsUtf8: {} value }}} ? value : string.Empty;

			// sessionNameValue is passed by ref, so the call can supply the name. When it reports
			// created, that name is published as this member's attribute for later joiners to
			// find.
			bool created = m_network.EOSPlatform.CreateOrJoinSession(sessionId, m_lobbyType, m_memberLimit, ref sessionNameValue);

			if(created)
			{
				LobbyModificationAddMemberAttributeOptions memberKey = new LobbyModificationAddMemberAttributeOptions
				{
					Visibility = LobbyAttributeVisibility.Public,
					Attribute = new AttributeData
					{
						Key = m_network.EOSPlatform.SessionNameAttributeKey,
						Value = new AttributeDataValue
						{
							AsUtf8 = sessionNameValue
						}
					}
				};
				m_lobbyModification.AddMemberAttribute(ref memberKey);
			}

			handle.Release();

			// The batch is sent and the session state set before JoinedLobby is assigned and the
			// notifications are registered.
			UpdateAttribs();
			UpdatePlatformState();

			// The handlers registered below return early while JoinedLobby is null.
			JoinedLobby = this;

			var updateMemberStatusOption = new AddNotifyLobbyMemberStatusReceivedOptions();
			// The returned ids are kept so Leave can remove these registrations.
			m_notifyMemberStatusReceived = m_lobbies.AddNotifyLobbyMemberStatusReceived(ref updateMemberStatusOption, null,
				OnLobbyMemberStatusReceived);

			var updateMemberSettingsOption = new AddNotifyLobbyMemberUpdateReceivedOptions();
			m_notifyMemberUpdateReceived = m_lobbies.AddNotifyLobbyMemberUpdateReceived(ref updateMemberSettingsOption, null,
				OnMemberUpdateReceived);

			var updateLobbyOption = new AddNotifyLobbyUpdateReceivedOptions();
			m_notifyLobbyUpdateReceived = m_lobbies.AddNotifyLobbyUpdateReceived(ref updateLobbyOption, null,
				OnLobbyUpdateReceived);

			// Incoming chat is drained each time the peer-to-peer layer raises
			// OnBeforeStateChangeEnd.
			m_network.EOSPeer2Peer.OnBeforeStateChangeEnd += ReceiveChatMessages;
		}

		/// <summary>
		/// read-only lookup for lobby objects
		/// </summary>
		internal static EosLobby Get(ulong lobbyId)
		{
			EosLobby result;
			// TryGetValue leaves result null for an unknown id, so callers get null rather than an
			// exception.
			m_lobbiesByIds.TryGetValue(lobbyId, out result);
			return result;
		}

		/// <summary>
		/// read-only lookup for lobby objects
		/// </summary>
		internal static EosLobby GetByEosId(string eosLobbyId)
		{
			EosLobby result;
			// Returns null for an unknown service lobby id.
			m_lobbiesByEosIds.TryGetValue(eosLobbyId, out result);
			return result;
		}

		public string GetMemberName(ulong onlineUserId)
		{
			// An unknown id yields an empty string rather than null.
			if (m_memberNames.TryGetValue(onlineUserId, out string name))
				return name;
			return string.Empty;
		}

		/// <summary>
		/// The state becomes Disconnecting at once under the shared state lock. The rest runs on
		/// the network thread and only while some lobby is joined, so a repeated call finds
		/// JoinedLobby null there and does nothing. It removes the three notifications and the chat
		/// handler, leaves the lobby, destroys it when this user owns it, ends the platform session
		/// and clears the member and id tables.
		/// </summary>
		public void Leave()
		{
			lock (m_network.StateLock)
			{
				m_network.LobbyConnectionState = EosNetworking.ConnectionState.Disconnecting;
			}
			m_network.InvokeOnNetworkThread(() => {
				if (JoinedLobby != null)
				{
					JoinedLobby = null;

					m_lobbies.RemoveNotifyLobbyMemberStatusReceived(m_notifyMemberStatusReceived);
					m_lobbies.RemoveNotifyLobbyMemberUpdateReceived(m_notifyMemberUpdateReceived);
					m_lobbies.RemoveNotifyLobbyUpdateReceived(m_notifyLobbyUpdateReceived);
					m_network.EOSPeer2Peer.OnBeforeStateChangeEnd -= ReceiveChatMessages;
					m_network.EOSPeer2Peer.SetDisconnecting();
					var leaveOptions = new LeaveLobbyOptions
					{
						LobbyId = m_eosLobbyId,
						LocalUserId = m_userId
					};
					m_lobbies.LeaveLobby(ref leaveOptions, null, (ref LeaveLobbyCallbackInfo info) => { });

					// Destroying is requested only when the local product id is the owner's.
					if(m_ownerProductId == m_userId)
					{
						var destroyLobbyOptions = new DestroyLobbyOptions
						{
							LobbyId = m_eosLobbyId,
							LocalUserId = m_userId
						};
						m_lobbies.DestroyLobby(ref destroyLobbyOptions, null, OnDestroyCallback);
					}

					m_network.EOSPlatform.DisconnectSession();
				
					m_network.EOSPeer2Peer.EOSLobbyId = null;
					m_network.EOSPeer2Peer.ClearHost();
					m_members.Clear();
					m_memberPlatformIds.Clear();
					m_platformIdToProductId.Clear();
					m_productIdToPlatformId.Clear();

					// The final step is queued with a five-second delay. It marks the connection
					// Disconnected and calls OnDisconnected once, then clears it so later
					// disconnects don't run the same handlers.
					m_network.InvokeOnNetworkThread(() => {
						lock (m_network.StateLock)
						{
							m_network.LobbyConnectionState = EosNetworking.ConnectionState.Disconnected;
						}
						m_network.OnDisconnected?.Invoke();
						m_network.OnDisconnected = null;
					}, TimeSpan.FromSeconds(5));
				}
			});
		}

		/// <summary>
		/// Only logs the result code of the destroy request.
		/// </summary>
		static void OnDestroyCallback(ref DestroyLobbyCallbackInfo info)
		{
			Console.WriteLine($"MyEOSLobby Leave - Destroy Lobby - callback - Result: {info.ResultCode}");
		}

		/// <summary>
		/// Creates a modification handle for this lobby and local user only when none is pending,
		/// so several changes made before UpdateAttribs share one handle.
		/// </summary>
		private void EnsureModification()
		{
			m_network.AssertNetworkThread();

			if (m_lobbyModification == null)
			{
				var modifyOptions = new UpdateLobbyModificationOptions
				{
					LobbyId = m_eosLobbyId,
					LocalUserId = m_userId
				};
				m_lobbies.UpdateLobbyModification(ref modifyOptions, out m_lobbyModification);
			}
		}

		/// <summary>
		/// The pending handle is detached before the asynchronous UpdateLobby call, so the next
		/// EnsureModification starts a new one. The detached handle is released in the callback
		/// after the service has used it, and failures only go to the debug log.
		/// </summary>
		private void UpdateAttribs()
		{
			m_network.AssertNetworkThread();

			var lobbyModification = m_lobbyModification;
			m_lobbyModification = null;
			var options = new UpdateLobbyOptions
			{
				LobbyModificationHandle = lobbyModification
			};
			m_lobbies.UpdateLobby(ref options, null, (ref UpdateLobbyCallbackInfo info) =>
			{
				if (info.ResultCode != Result.Success)
					MyDebug.WriteLine($"UpdateAttribs - Failed: {info.ResultCode}");
				lobbyModification?.Release();
			});
		}

		/// <summary>
		/// Data is kept locally, so there is nothing to request and the call reports success.
		/// </summary>
		public bool RequestData()
		{
			return true;
		}

		public string GetData(string key)
		{
			m_network.AssertNonNetworkThread();

			if (m_tags.TryGetValue(key, out var value))
				return value;
			// A missing key returns null.
			return null;
		}

		/// <summary>
		/// The tag is stored locally first. It is pushed to the lobby as a public attribute, on the
		/// network thread, only when some lobby is joined. The result is always true, also when the
		/// later service update fails.
		/// </summary>
		public bool SetData(string key, string value, bool important)
		{
			m_network.AssertNonNetworkThread();

			m_tags[key] = value;

			if (JoinedLobby == null)
				return true;

			m_network.InvokeOnNetworkThread(() => {
				EnsureModification();

				var options = new LobbyModificationAddAttributeOptions
				{
					Attribute = new AttributeData
					{
						Key = key,
						Value = value
					},
					Visibility = LobbyAttributeVisibility.Public
				};
				m_lobbyModification.AddAttribute(ref options);

				UpdateAttribs();
			});
			return true;
		}

		/// <summary>
		/// Can be called before this object is added to the lobby dictionary
		/// </summary>
		internal void InitData(string key, string value)
		{
			// Only the local tags change; no service call is made.
			m_network.AssertNonNetworkThread();

			m_tags[key] = value;
		}

		/// <summary>
		/// Mirrors SetData: the key leaves the local tags at once, and the lobby attribute is
		/// removed on the network thread only while some lobby is joined.
		/// </summary>
		public bool DeleteData(string key)
		{
			m_network.AssertNonNetworkThread();

			m_tags.Remove(key);

			if (JoinedLobby == null)
				return true;

			m_network.InvokeOnNetworkThread(() => {
				EnsureModification();

				var options = new LobbyModificationRemoveAttributeOptions
				{
					Key = key
				};
				m_lobbyModification.RemoveAttribute(ref options);

				UpdateAttribs();
			});
			return true;
		}

		/// <summary>
		/// A Joined status adds a placeholder with Set false and Epic kind, so the member counts in
		/// MemberCount but not in MemberList until OnMemberUpdateReceived reads its attributes. Any
		/// other status is acted on only for members with a known platform id. Listeners are told
		/// on the main thread, then the member is removed from every table except the names and the
		/// session state is recomputed.
		/// </summary>
		private void OnLobbyMemberStatusReceived(ref LobbyMemberStatusReceivedCallbackInfo info)
		{
			m_network.AssertNetworkThread();

			// we come here from other lobbies, not just the current(joined) one
			if (JoinedLobby == null)
				return;

			if (info.CurrentStatus == LobbyMemberStatus.Promoted)
				// owner updates can't be sent as member updates, the should be sent as lobby updates instead
				return;


			ProductUserId id = info.TargetUserId;
			if (info.CurrentStatus == LobbyMemberStatus.Joined)
			{	
				m_members.TryAdd(id, new Member(false, ExternalAccountType.Epic));
				return;
			}

			if (m_productIdToPlatformId.TryGetValue(id, out ulong platformId))
			{
				// The platform id and mapped status are captured before the mapping is removed, so
				// the queued event still carries them.
				var status = ToChatMemberStateChange(info.CurrentStatus);
				m_network.InvokeOnMainThread(() => {
					OnChatUpdated?.Invoke(this, platformId, 0, status, MyLobbyStatusCode.Success);
				});

				RemoveUserMapping(id);
				m_memberPlatformIds.Remove(platformId);
				m_members.TryRemove(id, out Member _);
				UpdatePlatformState();
			}
		}

		/// <summary>
		/// Copies a details handle as user and scans the members by index until one equals id. It
		/// returns false when the handle can't be copied, and the handle is released on both other
		/// paths.
		/// </summary>
		public static bool IsLobbyMember(LobbyInterface lobbyInt, string lobbyId, ProductUserId user, ProductUserId id)
		{
			var copyOptions = new CopyLobbyDetailsHandleOptions
			{
				LobbyId = lobbyId,
				LocalUserId = user
			};
			var result = lobbyInt.CopyLobbyDetailsHandle(ref copyOptions, out LobbyDetails lobby);
			if (result != Result.Success)
				return false;

			var memberCountOptions = new LobbyDetailsGetMemberCountOptions();
			var memberCount = lobby.GetMemberCount(ref memberCountOptions);
			for (uint i = 0; i < memberCount; i++)
			{
				var memberOptions = new LobbyDetailsGetMemberByIndexOptions
				{
					MemberIndex = i
				};
				ProductUserId member = lobby.GetMemberByIndex(ref memberOptions);
				if (id == member)
				{
					lobby.Release();
					return true;
				}
			}

			lobby.Release();
			return false;
		}

		/// <summary>
		/// Copies its own details handle and releases it before returning. Null means no handle, a
		/// failed copy or an attribute without data.
		/// </summary>
		public static AttributeDataValue? GetMemberAttribute(LobbyInterface lobbyInt, string lobbyId, ProductUserId user,
			ProductUserId memberId, string key)
		{
			var copyOptions = new CopyLobbyDetailsHandleOptions
			{
				LocalUserId = user,
				LobbyId = lobbyId
			};
			lobbyInt.CopyLobbyDetailsHandle(ref copyOptions, out LobbyDetails lobby);
			if (lobby == null)
				return null;
			var copyAttribOptions = new LobbyDetailsCopyMemberAttributeByKeyOptions
			{
				AttrKey = key,
				TargetUserId = memberId
			};
			var result = lobby.CopyMemberAttributeByKey(ref copyAttribOptions, out Attribute? attrib);
			lobby.Release();

			if (result != Result.Success)
				return null;

			return attrib?.Data?.Value;
		}

		/// <summary>
		/// Uses the caller's handle and leaves releasing it to the caller, as Join does in its
		/// finally block.
		/// </summary>
		public static AttributeDataValue? GetMemberAttribute(LobbyDetails lobbyDetails,
			ProductUserId memberId, string key)
		{
			var copyAttribOptions = new LobbyDetailsCopyMemberAttributeByKeyOptions
			{
				AttrKey = key,
				TargetUserId = memberId
			};
			var result = lobbyDetails.CopyMemberAttributeByKey(ref copyAttribOptions, out Attribute? attrib);

			if (result != Result.Success)
				return null;

			return attrib?.Data?.Value;
		}

		/// <summary>
		/// A missing LobbyType attribute or value counts as Invisible; otherwise the stored long is
		/// cast back to MyLobbyType.
		/// </summary>
		public static MyLobbyType GetLobbyTypeForLobby(LobbyDetails handle)
		{
			var options = new LobbyDetailsCopyAttributeByKeyOptions
			{
				AttrKey = LOBBY_TYPE_ID
			};
			var result = handle.CopyAttributeByKey(ref options, out var attrib);

			if (result != Result.Success)
				return MyLobbyType.Invisible;

			var value = attrib?.Data?.Value.AsInt64;
			return (MyLobbyType)(value ?? (long)MyLobbyType.Invisible);
		}

		/// <summary>
		/// Left maps to Left, Disconnected and Closed map to Disconnected, and Kicked maps to
		/// Kicked. Any other status falls through to Joined.
		/// </summary>
		static MyChatMemberStateChangeEnum ToChatMemberStateChange(LobbyMemberStatus stat)
		{
			switch(stat)
			{
				case LobbyMemberStatus.Left:
					return MyChatMemberStateChangeEnum.Left;
				case LobbyMemberStatus.Disconnected:
				case LobbyMemberStatus.Closed:
					return MyChatMemberStateChangeEnum.Disconnected;
				case LobbyMemberStatus.Kicked:
					return MyChatMemberStateChangeEnum.Kicked;
			}

			return MyChatMemberStateChangeEnum.Joined;
		}

		/// <summary>
		/// Completes placeholder members. If either attribute is missing or the id doesn't parse,
		/// it returns with Set still false, so a later update for the same member tries again. On
		/// success the member is mapped, marked Set and named, reported as Joined on the main
		/// thread and counted into the session state.
		/// </summary>
		private void OnMemberUpdateReceived(ref LobbyMemberUpdateReceivedCallbackInfo info)
		{
			m_network.AssertNetworkThread();

			if (JoinedLobby == null)
				return;

			if (m_userId == info.TargetUserId)
				// this update is for us, we already know this
				return;

			if (!m_members.TryGetValue(info.TargetUserId, out Member memberValue) || memberValue.Set)
				// we don't recgonize this member, or we already set this member's info
				return;

			var platformIdAttrVal = GetMemberAttribute(m_lobbies, m_eosLobbyId, m_userId, info.TargetUserId, "MEMBER_SERVICE_ID");
			if (platformIdAttrVal == null)
				return;

			var serviceAttrVal = GetMemberAttribute(m_lobbies, m_eosLobbyId, m_userId, info.TargetUserId, "MEMBER_SERVICE_KIND");
			if (serviceAttrVal == null)
				return;

			if (ulong.TryParse(platformIdAttrVal.Value.AsUtf8, out ulong newPlatformId))
			{
				AddUserMapping(info.TargetUserId, newPlatformId);
				m_members[info.TargetUserId] = new Member(true, (ExternalAccountType)serviceAttrVal.Value.AsInt64);
				m_memberPlatformIds.Add(newPlatformId);
				string name = GetMemberAttribute(m_lobbies, m_eosLobbyId, m_userId, info.TargetUserId, "MEMBER_SERVICE_NAME")?.AsUtf8 ?? string.Empty;
				m_memberNames[newPlatformId] = name;
				m_network.InvokeOnMainThread(() => {
					OnChatUpdated?.Invoke(this, newPlatformId, 0, MyChatMemberStateChangeEnum.Joined, MyLobbyStatusCode.Success);
				});
				UpdatePlatformState();
			}
		}

		/// <summary>
		/// Ignores updates for other lobby ids and cases where no details handle can be copied.
		/// Type and limit are written to the fields directly rather than through the setters, so no
		/// modification is sent back. Listeners get OnDataReceived on the main thread.
		/// </summary>
		private void OnLobbyUpdateReceived(ref LobbyUpdateReceivedCallbackInfo info)
		{
			m_network.AssertNetworkThread();

			var copyOptions = new CopyLobbyDetailsHandleOptions
			{
				LocalUserId = m_network.Users.ProductUserId,
				LobbyId = m_eosLobbyId
			};
			if (info.LobbyId != (Utf8String)m_eosLobbyId || m_lobbies.CopyLobbyDetailsHandle(ref copyOptions, out var lobby) != Result.Success)
				return;

			var copyInfoOptions = new LobbyDetailsCopyInfoOptions();
			if (lobby.CopyInfo(ref copyInfoOptions, out var details) == Result.Success)
			{
				m_lobbyType = GetLobbyTypeForLobby(lobby);
				m_memberLimit = (int)details.Value.MaxMembers;

				m_network.InvokeOnMainThread(() => {
					OnDataReceived?.Invoke(true, this, 0);
				});
			}
			lobby.Release();
		}

		/// <summary>
		/// Every lobby type maps to the same publicly advertised permission level.
		/// </summary>
		public static LobbyPermissionLevel GetLobbyPermissionLevel(MyLobbyType type)
		{
			return LobbyPermissionLevel.Publicadvertised;
		}

		/// <summary>
		/// Writes both directions so either id finds the other.
		/// </summary>
		private void AddUserMapping(ProductUserId productId, ulong platformOnlineId)
		{
			m_platformIdToProductId[platformOnlineId] = productId;
			m_productIdToPlatformId[productId] = platformOnlineId;
		}

		/// <summary>
		/// Returns false when the product id had no mapping; otherwise both directions are removed.
		/// </summary>
		private bool RemoveUserMapping(ProductUserId productId)
		{
			if(m_productIdToPlatformId.TryRemove(productId, out var platformId))
			{
				m_platformIdToProductId.TryRemove(platformId, out var _);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Only members with Set true count. Each of them with a service kind other than the local
		/// one lowers the reported size by one. Among the rest, the lowest platform id is found,
		/// and only the client holding that id pushes type and size to the platform session.
		/// Example: with limit 16, members with ids 5 and 9 of the local kind and one of another
		/// kind, size is 15 and only the client with id 5 calls SetSessionState.
		/// </summary>
		private void UpdatePlatformState()
		{
			m_network.AssertNetworkThread();

			ulong lowestPlatformId = ulong.MaxValue;
			int size = m_memberLimit;
			var localKind = m_network.Service.GetServiceKind();

			foreach (var member in m_members)
			{
				if (!member.Value.Set)
					continue;

				if (member.Value.Kind != localKind)
				{
					size--;
					continue;
				}

				if (m_productIdToPlatformId.TryGetValue(member.Key, out var platformId) && platformId < lowestPlatformId)
				{
					lowestPlatformId = platformId;
				}
			}

			if(lowestPlatformId == m_network.Service.OnlineUserId)
			{
				m_network.EOSPlatform.SetSessionState(m_lobbyType, size);
			}
		}

		/// <summary>
		/// When this client owns the lobby, the message is first raised locally on the main thread.
		/// The packed message is then sent on the network thread. Layout: sender platform id, text,
		/// target id, channel, a flag plus the author name when present, the blocked-user count and
		/// ids, then the sender id and the packed text color when present.
		/// </summary>
		public bool SendChatMessage(string text, byte channel, long targetId = 0, ChatMessageCustomData? customData = null, List<ulong> blockedUsers = null)
		{
			if (IsLobbyMine)
			{
				m_network.InvokeOnMainThread(() => {
					OnChatReceived?.Invoke(m_network.Service.OnlineUserId, text, channel, targetId, customData, blockedUsers);
				});
			}

			m_network.InvokeOnNetworkThread(() => {

				int blockedCount = blockedUsers?.Count ?? 0;
				int customDataSize = (customData?.SenderId.HasValue == true ? sizeof(ulong) : 0) +
									 (customData?.TextColor.HasValue == true ? sizeof(uint) : 0);
				if (customData?.AuthorName != null)
				{
					customDataSize += customData.Value.AuthorName.Length * 2;
				}
				// The buffer size is an estimate of 2 bytes per character plus the fixed fields:
				// text "hi" with no blocked users and no custom data gives 8 + 4 + 8 + 1 + 8 = 29
				// bytes.
				int bufferSize = 8 + text.Length * 2 +
								 8 + 1 + // target, channel
								 8 * (blockedCount + 1) + // blocked users
								 customDataSize;

				using (var stream = new BitStream(bufferSize))
				{
					stream.ResetWrite();

					stream.WriteUInt64(m_network.Service.OnlineUserId);
					stream.WriteString(text);
					stream.WriteInt64(targetId);
					stream.WriteByte(channel);

					// Default custom data has a null author and no sender id or color, so only the
					// false flag and the blocked count are written for it.
					var data = customData ?? default;
					stream.WriteBool(data.AuthorName != null);
					if (data.AuthorName != null)
					{
						stream.WriteString(data.AuthorName);
					}

					stream.WriteInt32(blockedUsers?.Count ?? 0);
					if (blockedUsers != null)
					{
						foreach (var user in blockedUsers)
						{
							stream.WriteUInt64(user);
						}
					}

					if (data.SenderId.HasValue)
					{
						stream.WriteUInt64(data.SenderId.Value);
					}
					if (data.TextColor.HasValue)
					{
						stream.WriteUInt32(data.TextColor.Value.PackedValue);
					}

					// Only the bytes written so far, up to BytePosition, are sent.
					m_network.EOSPeer2Peer.SendChatMessage(stream.DataPointer, stream.BytePosition);
				}
			});
			return true;
		}

		/// <summary>
		/// Same wire layout without the text color. The owner's local echo carries the custom
		/// author and sender id.
		/// </summary>
		public bool SendChatMessage(string text, byte channel, long targetId, string customAuthor, ulong? customSenderId, List<ulong> blockedUsers)
		{
			if (IsLobbyMine)
			{
				m_network.InvokeOnMainThread(() => {
					OnChatReceived?.Invoke(m_network.Service.OnlineUserId, text, channel, targetId, new ChatMessageCustomData()
					{
						AuthorName = customAuthor,
						SenderId = customSenderId
					}, blockedUsers);
				});
			}

			m_network.InvokeOnNetworkThread(() => {

				int blockedCount = blockedUsers?.Count ?? 0;
				// Example: text "hi", author "Bob", one blocked user and a sender id give 8 + 4 +
				// 8 + 1 + 1 + 16 + 6 + 8 = 52 bytes.
				int bufferSize = 8 + text.Length * 2 +
								 8 + 1 + 1 + // target, channel, custom author flag
								 8 * (blockedCount + 1);// blocked users
				if (customAuthor != null)
				{
					bufferSize += 2 * customAuthor.Length;
				}
				if (customSenderId.HasValue)
				{
					bufferSize += sizeof(ulong);
				}

				using (var stream = new BitStream(bufferSize))
				{
					stream.ResetWrite();

					// data order:
					// - sender's Service.OnlineUserId (ulong)
					// - message (string)
					// - target id (long)
					// - channel (byte)
					// - bool custom author to follow
					// --- author name (string) if flagged
					// - blocked users count (int)
					// --- foreach blocked users:
					// -      blocked user (ulong)
					// - sender id (ulong), if any


					stream.WriteUInt64(m_network.Service.OnlineUserId);
					stream.WriteString(text);
					stream.WriteInt64(targetId);
					stream.WriteByte(channel);
					if (customAuthor == null)
					{
						stream.WriteBool(false);
					}
					else
					{
						stream.WriteBool(true);
						stream.WriteString(customAuthor);
					}

					stream.WriteInt32(blockedUsers?.Count ?? 0);
					if (blockedUsers != null)
					{
						foreach (var user in blockedUsers)
						{
							stream.WriteUInt64(user);
						}
					}

					if (customSenderId.HasValue)
					{
						stream.WriteUInt64(customSenderId.Value);
					}

					m_network.EOSPeer2Peer.SendChatMessage(stream.DataPointer, stream.BytePosition);
				}
			});
			return true;
		}

		/// <summary>
		/// Drains every queued message on each call and reads it in the layout written by
		/// SendChatMessage. Each message is raised on the main thread, and when this client owns
		/// the lobby the raw bytes are forwarded to the other members.
		/// </summary>
		private void ReceiveChatMessages()
		{
			if (JoinedLobby == null)
				return;

			while(m_network.EOSPeer2Peer.TryReadChatMessage(out ulong remoteOnlineUserId, out byte[] buffer))
			{
				using (var stream = new BitStream(1536))
				{
					// The read limit is given in bits, hence the factor of 8.
					stream.ResetRead(buffer, 0, buffer.Length * 8);

					// This is the author's platform id from the packet; forwarding passes the
					// bytes on unchanged, so listeners on every client see the author rather than
					// the forwarder.
					var initialSource = stream.ReadUInt64();
					string text = stream.ReadString();
					long targetId = stream.ReadInt64();
					byte channel = stream.ReadByte();

					bool hasCustomData = stream.ReadBool();
					string customAuthor = null;
					if (hasCustomData)
					{
						customAuthor = stream.ReadString();
					}

					int blockedCount = stream.ReadInt32();
					// A message whose blocked count is negative or larger than the remaining bytes
					// can hold is skipped whole. With 20 bytes left, at most 2 ids of 8 bytes fit.
					if (blockedCount < 0 || blockedCount > (stream.ByteLength - stream.BytePosition) / sizeof(ulong))
					{
						continue;
					}
					List<ulong> blockedUsers = null;
					if (blockedCount != 0)
					{
						blockedUsers = new List<ulong>(blockedCount);
						for (int i = 0; i < blockedCount; i++)
						{
							blockedUsers.Add(stream.ReadUInt64());
						}
					}

					ulong? customSenderId = null;
					// The trailing sender id is read only if at least 8 bytes remain, so messages
					// without it still parse.
					if (stream.BytePosition + sizeof(ulong) <= stream.ByteLength)
					{
						customSenderId = stream.ReadUInt64();
					}

					m_network.InvokeOnMainThread(() => {
						OnChatReceived?.Invoke(initialSource, text, channel, targetId, new ChatMessageCustomData()
						{
							AuthorName = customAuthor,
							SenderId = customSenderId
						}, blockedUsers);
					});

					// Forwards the full received length rather than the read position, so the
					// whole message is passed on.
					if (IsLobbyMine)
					{
						//re-distribute the packet
						m_network.EOSPeer2Peer.SendChatMessage(stream.DataPointer, buffer.Length);
					}
				}
			}


		}
	}
}
