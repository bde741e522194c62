// Stand-in for the online service SDK's lobby interface: lobbies, their details handles,
// modifications and searches, and the lobby notifications, found on Tick() by comparing the
// lobbies that the local user is in with what that user saw last.
using System.Collections.Generic;
using System.Linq;
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.Lobby
{
	/// <summary>
	/// CreateLobby ignores PermissionLevel, BucketId, PresenceEnabled, AllowInvites and
	/// DisableHostMigration, which the SDK applies to the new lobby; here every lobby keeps
	/// permission 0.
	/// </summary>
	public enum LobbyPermissionLevel { Publicadvertised }
	public enum LobbyAttributeVisibility { Public }
	public enum LobbyMemberStatus { Joined, Left, Disconnected, Kicked, Promoted, Closed }

	public struct AttributeDataValue
	{
		public long? AsInt64;
		public Utf8String AsUtf8;

		public static implicit operator AttributeDataValue(long value) => new AttributeDataValue { AsInt64 = value };
		public static implicit operator AttributeDataValue(string value) => new AttributeDataValue { AsUtf8 = value };
	}

	public struct AttributeData { public Utf8String Key; public AttributeDataValue Value; }
	public struct Attribute { public AttributeData? Data; }
	public struct LobbyDetailsInfo { public Utf8String LobbyId; public ProductUserId LobbyOwnerUserId; public uint MaxMembers; }

	public struct CreateLobbyOptions
	{
		public ProductUserId LocalUserId;
		public uint MaxLobbyMembers;
		public LobbyPermissionLevel PermissionLevel;
		public Utf8String BucketId;
		public bool PresenceEnabled;
		public bool AllowInvites;
		public bool DisableHostMigration;
	}
	public struct JoinLobbyOptions { public ProductUserId LocalUserId; public LobbyDetails LobbyDetailsHandle; }
	public struct LeaveLobbyOptions { public Utf8String LobbyId; public ProductUserId LocalUserId; }
	public struct DestroyLobbyOptions { public Utf8String LobbyId; public ProductUserId LocalUserId; }
	public struct CopyLobbyDetailsHandleOptions { public Utf8String LobbyId; public ProductUserId LocalUserId; }
	public struct UpdateLobbyModificationOptions { public Utf8String LobbyId; public ProductUserId LocalUserId; }
	public struct UpdateLobbyOptions { public LobbyModification LobbyModificationHandle; }
	public struct CreateLobbySearchOptions { public uint MaxResults; }
	public struct LobbySearchFindOptions { public ProductUserId LocalUserId; }
	public struct LobbySearchSetParameterOptions { public AttributeData Parameter; public ComparisonOp ComparisonOp; }
	public struct LobbySearchGetSearchResultCountOptions { }
	public struct LobbySearchCopySearchResultByIndexOptions { public uint LobbyIndex; }
	public struct LobbyDetailsGetMemberCountOptions { }
	public struct LobbyDetailsGetMemberByIndexOptions { public uint MemberIndex; }
	public struct LobbyDetailsGetLobbyOwnerOptions { }
	public struct LobbyDetailsCopyInfoOptions { }
	public struct LobbyDetailsGetAttributeCountOptions { }
	public struct LobbyDetailsCopyAttributeByIndexOptions { public uint AttrIndex; }
	public struct LobbyDetailsCopyAttributeByKeyOptions { public Utf8String AttrKey; }
	public struct LobbyDetailsCopyMemberAttributeByKeyOptions { public ProductUserId TargetUserId; public Utf8String AttrKey; }
	public struct LobbyModificationAddAttributeOptions { public AttributeData Attribute; public LobbyAttributeVisibility Visibility; }
	public struct LobbyModificationAddMemberAttributeOptions { public AttributeData Attribute; public LobbyAttributeVisibility Visibility; }
	public struct LobbyModificationRemoveAttributeOptions { public Utf8String Key; }
	public struct LobbyModificationSetMaxMembersOptions { public uint MaxMembers; }
	public struct LobbyModificationSetPermissionLevelOptions { public LobbyPermissionLevel PermissionLevel; }
	public struct AddNotifyLobbyMemberStatusReceivedOptions { }
	public struct AddNotifyLobbyMemberUpdateReceivedOptions { }
	public struct AddNotifyLobbyUpdateReceivedOptions { }

	public struct CreateLobbyCallbackInfo { public Result ResultCode; public object ClientData; public Utf8String LobbyId; }
	public struct JoinLobbyCallbackInfo { public Result ResultCode; public object ClientData; public Utf8String LobbyId; }
	public struct LeaveLobbyCallbackInfo { public Result ResultCode; }
	public struct DestroyLobbyCallbackInfo { public Result ResultCode; }
	public struct UpdateLobbyCallbackInfo { public Result ResultCode; }
	public struct LobbySearchFindCallbackInfo { public Result ResultCode; public object ClientData; }
	public struct LobbyMemberStatusReceivedCallbackInfo { public ProductUserId TargetUserId; public LobbyMemberStatus CurrentStatus; }
	public struct LobbyMemberUpdateReceivedCallbackInfo { public ProductUserId TargetUserId; }
	public struct LobbyUpdateReceivedCallbackInfo { public Utf8String LobbyId; }

	public sealed class LobbyInterface
	{
		private readonly PlatformInterface m_platform;
		private readonly Dictionary<ulong, System.Delegate> m_notifications = new Dictionary<ulong, System.Delegate>();
		private ulong m_lastNotificationId;

		internal LobbyInterface(PlatformInterface platform) => m_platform = platform;

		public void CreateLobby(ref CreateLobbyOptions options, object clientData, OnCallback<CreateLobbyCallbackInfo> completion)
		{
			var o = options;
			var lobby = new LobbyRecord { Id = System.Guid.NewGuid().ToString("N"), Owner = o.LocalUserId?.ToString(), MaxMembers = o.MaxLobbyMembers };
			lobby.Members.Add(new MemberRecord { Id = lobby.Owner });
			var result = m_platform.Run(o.LocalUserId, s =>
			{
				s.Lobbies[lobby.Id] = lobby;
				m_platform.Seen[lobby.Id] = lobby;
				return Result.Success;
			});
			m_platform.Complete(completion, new CreateLobbyCallbackInfo { ResultCode = result, ClientData = clientData, LobbyId = result == Result.Success ? lobby.Id : null });
		}

		public void JoinLobby(ref JoinLobbyOptions options, object clientData, OnCallback<JoinLobbyCallbackInfo> completion)
		{
			string id = options.LobbyDetailsHandle?.Record.Id, user = options.LocalUserId?.ToString();
			var result = m_platform.Run(options.LocalUserId, s =>
			{
				if (id == null || !s.Lobbies.TryGetValue(id, out var lobby))
					return Result.NotFound;
				if (lobby.Members.Exists(m => m.Id == user))
					return Result.LobbyLobbyAlreadyExists;
				if (lobby.Members.Count >= lobby.MaxMembers)
					return Result.LobbyTooManyPlayers;
				lobby.Members.Add(new MemberRecord { Id = user });
				m_platform.Seen[id] = lobby;
				return Result.Success;
			});
			m_platform.Complete(completion, new JoinLobbyCallbackInfo { ResultCode = result, ClientData = clientData, LobbyId = id });
		}

		/// <summary>
		/// When the owner leaves, Owner stays unchanged and no member is promoted, unlike the SDK,
		/// which migrates ownership to another member unless host migration was disabled.
		/// </summary>
		public void LeaveLobby(ref LeaveLobbyOptions options, object clientData, OnCallback<LeaveLobbyCallbackInfo> completion)
		{
			string id = options.LobbyId, user = options.LocalUserId?.ToString();
			m_platform.Seen.Remove(id ?? "");
			var result = m_platform.Run(options.LocalUserId, s =>
			{
				if (id == null || !s.Lobbies.TryGetValue(id, out var lobby) || lobby.Members.RemoveAll(m => m.Id == user) == 0)
					return Result.NotFound;
				if (lobby.Members.Count == 0)
					s.Lobbies.Remove(id);
				return Result.Success;
			});
			m_platform.Complete(completion, new LeaveLobbyCallbackInfo { ResultCode = result });
		}

		public void DestroyLobby(ref DestroyLobbyOptions options, object clientData, OnCallback<DestroyLobbyCallbackInfo> completion)
		{
			string id = options.LobbyId, user = options.LocalUserId?.ToString();
			m_platform.Seen.Remove(id ?? "");
			var result = m_platform.Run(options.LocalUserId, s =>
			{
				if (id == null || !s.Lobbies.TryGetValue(id, out var lobby))
					return Result.NotFound;
				if (lobby.Owner != user)
					return Result.LobbyNotOwner;
				s.Lobbies.Remove(id);
				return Result.Success;
			});
			m_platform.Complete(completion, new DestroyLobbyCallbackInfo { ResultCode = result });
		}

		public Result CopyLobbyDetailsHandle(ref CopyLobbyDetailsHandleOptions options, out LobbyDetails outLobbyDetailsHandle)
		{
			LobbyRecord found = null;
			string id = options.LobbyId;
			var result = m_platform.Run(options.LocalUserId, s => id != null && s.Lobbies.TryGetValue(id, out found) ? Result.Success : Result.NotFound);
			outLobbyDetailsHandle = found == null ? null : new LobbyDetails(found);
			return result;
		}

		public Result UpdateLobbyModification(ref UpdateLobbyModificationOptions options, out LobbyModification outLobbyModificationHandle)
		{
			outLobbyModificationHandle = new LobbyModification(options.LobbyId, options.LocalUserId);
			return Result.Success;
		}

		public void UpdateLobby(ref UpdateLobbyOptions options, object clientData, OnCallback<UpdateLobbyCallbackInfo> completion)
		{
			var modification = options.LobbyModificationHandle;
			var result = modification == null ? Result.InvalidParameters : m_platform.Run(modification.User, s =>
			{
				if (!s.Lobbies.TryGetValue(modification.LobbyId, out var lobby))
					return Result.NotFound;
				var member = lobby.Members.Find(m => m.Id == modification.User.ToString());
				if (member == null || (modification.OwnerOnly && lobby.Owner != member.Id))
					return Result.LobbyNotOwner;
				foreach (var change in modification.Changes)
					change(lobby, member);
				return Result.Success;
			});
			m_platform.Complete(completion, new UpdateLobbyCallbackInfo { ResultCode = result });
		}

		public Result CreateLobbySearch(ref CreateLobbySearchOptions options, out LobbySearch outLobbySearchHandle)
		{
			outLobbySearchHandle = new LobbySearch(m_platform, options.MaxResults);
			return Result.Success;
		}

		/// <summary>
		/// clientData is ignored in this stub, while the SDK hands it back in the ClientData of
		/// each notification's info.
		/// </summary>
		public ulong AddNotifyLobbyMemberStatusReceived(ref AddNotifyLobbyMemberStatusReceivedOptions options, object clientData, OnCallback<LobbyMemberStatusReceivedCallbackInfo> notification) => AddNotify(notification);
		public ulong AddNotifyLobbyMemberUpdateReceived(ref AddNotifyLobbyMemberUpdateReceivedOptions options, object clientData, OnCallback<LobbyMemberUpdateReceivedCallbackInfo> notification) => AddNotify(notification);
		public ulong AddNotifyLobbyUpdateReceived(ref AddNotifyLobbyUpdateReceivedOptions options, object clientData, OnCallback<LobbyUpdateReceivedCallbackInfo> notification) => AddNotify(notification);
		public void RemoveNotifyLobbyMemberStatusReceived(ulong inId) => m_notifications.Remove(inId);
		public void RemoveNotifyLobbyMemberUpdateReceived(ulong inId) => m_notifications.Remove(inId);
		public void RemoveNotifyLobbyUpdateReceived(ulong inId) => m_notifications.Remove(inId);

		private ulong AddNotify(System.Delegate notification)
		{
			m_notifications[++m_lastNotificationId] = notification;
			return m_lastNotificationId;
		}

		/// <summary>
		/// Only Joined, Left and Closed are ever raised in this stub; the SDK also reports
		/// Promoted, Kicked and Disconnected members.
		/// </summary>
		private void Raise<T>(T info)
		{
			foreach (var notification in m_notifications.Values.OfType<OnCallback<T>>().ToList())
				notification(ref info);
		}

		/// <summary>Raises what changed in the local user's lobbies since that user last saw them.</summary>
		internal void Notify()
		{
			if (m_platform.Seen.Count == 0)
				return;
			var user = m_platform.LocalUser.ToString();
			var lobbies = ServiceState.Use(s => s.Lobbies);
			foreach (var (id, old) in m_platform.Seen.ToList())
			{
				if (!lobbies.TryGetValue(id, out var lobby) || !lobby.Members.Exists(m => m.Id == user))
				{
					m_platform.Seen.Remove(id);
					Raise(new LobbyMemberStatusReceivedCallbackInfo { TargetUserId = m_platform.LocalUser, CurrentStatus = LobbyMemberStatus.Closed });
					continue;
				}
				m_platform.Seen[id] = lobby;
				foreach (var member in lobby.Members)
				{
					var before = old.Members.Find(m => m.Id == member.Id);
					if (before == null)
						Raise(new LobbyMemberStatusReceivedCallbackInfo { TargetUserId = new ProductUserId(member.Id), CurrentStatus = LobbyMemberStatus.Joined });
					if (ServiceState.Json(before?.Attributes) != ServiceState.Json(member.Attributes))
						Raise(new LobbyMemberUpdateReceivedCallbackInfo { TargetUserId = new ProductUserId(member.Id) });
				}
				foreach (var member in old.Members.Where(m => !lobby.Members.Exists(n => n.Id == m.Id)))
					Raise(new LobbyMemberStatusReceivedCallbackInfo { TargetUserId = new ProductUserId(member.Id), CurrentStatus = LobbyMemberStatus.Left });
				if (ServiceState.Json(lobby with { Members = null }) != ServiceState.Json(old with { Members = null }))
					Raise(new LobbyUpdateReceivedCallbackInfo { LobbyId = id });
			}
		}
	}

	public sealed class LobbyDetails
	{
		internal readonly LobbyRecord Record;

		internal LobbyDetails(LobbyRecord record) => Record = record;

		public uint GetMemberCount(ref LobbyDetailsGetMemberCountOptions options) => (uint)Record.Members.Count;
		public ProductUserId GetMemberByIndex(ref LobbyDetailsGetMemberByIndexOptions options) => options.MemberIndex < Record.Members.Count ? new ProductUserId(Record.Members[(int)options.MemberIndex].Id) : null;
		public ProductUserId GetLobbyOwner(ref LobbyDetailsGetLobbyOwnerOptions options) => new ProductUserId(Record.Owner);
		public uint GetAttributeCount(ref LobbyDetailsGetAttributeCountOptions options) => (uint)Record.Attributes.Count;

		public Result CopyInfo(ref LobbyDetailsCopyInfoOptions options, out LobbyDetailsInfo? outLobbyDetailsInfo)
		{
			outLobbyDetailsInfo = new LobbyDetailsInfo { LobbyId = Record.Id, LobbyOwnerUserId = new ProductUserId(Record.Owner), MaxMembers = Record.MaxMembers };
			return Result.Success;
		}

		public Result CopyAttributeByIndex(ref LobbyDetailsCopyAttributeByIndexOptions options, out Attribute? outAttribute) =>
			Copy(Record.Attributes.ElementAtOrDefault((int)options.AttrIndex), out outAttribute);

		public Result CopyAttributeByKey(ref LobbyDetailsCopyAttributeByKeyOptions options, out Attribute? outAttribute)
		{
			string key = options.AttrKey;
			return Copy(Record.Attributes.FirstOrDefault(a => a.Key == key), out outAttribute);
		}

		public Result CopyMemberAttributeByKey(ref LobbyDetailsCopyMemberAttributeByKeyOptions options, out Attribute? outAttribute)
		{
			string key = options.AttrKey, member = options.TargetUserId?.ToString();
			var attributes = Record.Members.Find(m => m.Id == member)?.Attributes ?? new Dictionary<string, AttrRecord>();
			return Copy(attributes.FirstOrDefault(a => a.Key == key), out outAttribute);
		}

		private static Result Copy(KeyValuePair<string, AttrRecord> found, out Attribute? outAttribute)
		{
			outAttribute = null;
			if (found.Value == null)
				return Result.NotFound;
			outAttribute = new Attribute { Data = new AttributeData { Key = found.Key, Value = new AttributeDataValue { AsInt64 = found.Value.Int, AsUtf8 = found.Value.Text } } };
			return Result.Success;
		}

		/// <summary>
		/// Release does nothing in this stub; in the SDK it frees the details handle, which must
		/// not be used afterwards.
		/// </summary>
		public void Release() { }
	}

	/// <summary>Changes gathered for one UpdateLobby; changes of the lobby itself are the owner's alone.</summary>
	public sealed class LobbyModification
	{
		internal readonly string LobbyId;
		internal readonly ProductUserId User;
		internal readonly List<System.Action<LobbyRecord, MemberRecord>> Changes = new List<System.Action<LobbyRecord, MemberRecord>>();
		internal bool OwnerOnly;

		internal LobbyModification(string lobbyId, ProductUserId user)
		{
			LobbyId = lobbyId;
			User = user;
		}

		public Result AddAttribute(ref LobbyModificationAddAttributeOptions options)
		{
			var attribute = options.Attribute;
			return Change(true, (lobby, member) => lobby.Attributes[attribute.Key] = AttrRecord.From(attribute.Value));
		}

		public Result AddMemberAttribute(ref LobbyModificationAddMemberAttributeOptions options)
		{
			var attribute = options.Attribute;
			return Change(false, (lobby, member) => member.Attributes[attribute.Key] = AttrRecord.From(attribute.Value));
		}

		public Result RemoveAttribute(ref LobbyModificationRemoveAttributeOptions options)
		{
			string key = options.Key;
			return Change(true, (lobby, member) => lobby.Attributes.Remove(key));
		}

		public Result SetMaxMembers(ref LobbyModificationSetMaxMembersOptions options)
		{
			var maxMembers = options.MaxMembers;
			return Change(true, (lobby, member) => lobby.MaxMembers = maxMembers);
		}

		public Result SetPermissionLevel(ref LobbyModificationSetPermissionLevelOptions options)
		{
			var level = (int)options.PermissionLevel;
			return Change(true, (lobby, member) => lobby.Permission = level);
		}

		private Result Change(bool ownerOnly, System.Action<LobbyRecord, MemberRecord> change)
		{
			OwnerOnly |= ownerOnly;
			Changes.Add(change);
			return Result.Success;
		}

		public void Release() { }
	}

	/// <summary>mincurrentmembers is the least member count; any other key is a lobby attribute.</summary>
	public sealed class LobbySearch
	{
		private readonly PlatformInterface m_platform;
		private readonly uint m_maxResults;
		private readonly Dictionary<string, AttrRecord> m_parameters = new Dictionary<string, AttrRecord>();
		private List<LobbyRecord> m_results = new List<LobbyRecord>();

		internal LobbySearch(PlatformInterface platform, uint maxResults)
		{
			m_platform = platform;
			m_maxResults = maxResults;
		}

		/// <summary>
		/// ComparisonOp is ignored in this stub: mincurrentmembers always means "at least", and
		/// every other key must equal the stored attribute exactly, whereas the SDK applies the
		/// requested comparison.
		/// </summary>
		public Result SetParameter(ref LobbySearchSetParameterOptions options)
		{
			m_parameters[options.Parameter.Key] = AttrRecord.From(options.Parameter.Value);
			return Result.Success;
		}

		public void Find(ref LobbySearchFindOptions options, object clientData, OnCallback<LobbySearchFindCallbackInfo> completion)
		{
			var result = m_platform.Run(options.LocalUserId, s =>
			{
				m_results = s.Lobbies.Values.Where(Matches).Take((int)m_maxResults).ToList();
				return Result.Success;
			});
			m_platform.Complete(completion, new LobbySearchFindCallbackInfo { ResultCode = result, ClientData = clientData });
		}

		private bool Matches(LobbyRecord lobby) => m_parameters.All(p => p.Key == "mincurrentmembers"
			? lobby.Members.Count >= p.Value.Int
			: lobby.Attributes.TryGetValue(p.Key, out var value) && ServiceState.Json(value) == ServiceState.Json(p.Value));

		public uint GetSearchResultCount(ref LobbySearchGetSearchResultCountOptions options) => (uint)m_results.Count;

		public Result CopySearchResultByIndex(ref LobbySearchCopySearchResultByIndexOptions options, out LobbyDetails outLobbyDetailsHandle)
		{
			outLobbyDetailsHandle = options.LobbyIndex < m_results.Count ? new LobbyDetails(m_results[(int)options.LobbyIndex]) : null;
			return outLobbyDetailsHandle == null ? Result.NotFound : Result.Success;
		}
	}
}
