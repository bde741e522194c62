using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using VRage.GameServices;
using Xunit;

/// <summary>What the lobby layer does for a game, each between started example programs: players of one stand-in service.</summary>
public class LobbyTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own empty service state
	/// through this folder, which Player passes as EOS_STUB_DIR.
	/// </summary>
	private readonly string m_serviceFolder = Path.Combine(Path.GetTempPath(), "eos-test-" + Guid.NewGuid().ToString("N"));
	private readonly List<Player> m_players = new List<Player>();

	private Player Start(ulong onlineId, string name)
	{
		var player = new Player(m_serviceFolder, onlineId, name);
		m_players.Add(player);
		return player;
	}

	private static void Create(Player player, string type, int maxPlayers) =>
		player.Do($"create {type} {maxPlayers}", "Created success=True status=OK");

	/// <summary>Lists the public lobbies and gives the id of the first.</summary>
	private static string FindPublic(Player player)
	{
		player.Do("list", "RequestLobbyList done=True");
		// Only the first listed lobby is taken, so callers rely on the wanted lobby being the only
		// public one, or the first.
		return player.Do("public", @"> lobby (\d+)").Groups[1].Value;
	}

	private (Player owner, Player member) CreateAndJoin()
	{
		var alice = Start(1001, "Alice");
		var bob = Start(2002, "Bob");
		Create(alice, "public", 2);
		bob.Do($"join {FindPublic(bob)}", "Joined success=True status=OK");
		// Waiting for the owner to hear the join means both players have seen the two-member lobby
		// before the test goes on.
		alice.Expect("OnChatUpdated user=2002 Joined");
		return (alice, bob);
	}

	public void Dispose()
	{
		m_players.ForEach(player => player.Dispose());
		Directory.Delete(m_serviceFolder, true);
	}

	[Fact]
	public void CreateLobby_MakesTheCreatorOwnerAndMember()
	{
		var alice = Start(1001, "Alice");
		Create(alice, "public", 4);
		alice.Do("info", "members=1/4 owner=1001");
		alice.Do("members", "members: 1001 Alice$");
	}

	[Fact]
	public void FindLobbies_ListsTheLobbiesThatMatchTheFilters_ByType_WithTheirData()
	{
		var alice = Start(1001, "Alice");
		var carol = Start(3003, "Carol");
		var dave = Start(4004, "Dave");
		var bob = Start(2002, "Bob");
		Create(alice, "public", 2);
		alice.Do("set mode coop", "SetData True");
		Create(carol, "friends_only", 3);
		carol.Do("set mode coop", "SetData True");
		Create(dave, "public", 2);
		dave.Do("set mode pvp", "SetData True");
		Thread.Sleep(500);

		bob.Do("filter mode coop", "AddLobbyFilter");
		bob.Do("list", "RequestLobbyList done=True");
		// Of the three lobbies, Carol's is friends-only and Dave's has mode pvp, so the filter
		// leaves only Alice's.
		bob.Do("public", "1 public lobbies");
		var id = bob.Expect(@"> lobby (\d+) type=PUBLIC members=1/2").Groups[1].Value;
		bob.Do($"get mode {id}", "GetData mode=coop");
		bob.Do("friends", "1 friends lobbies");
		bob.Expect("type=FRIENDS_ONLY members=1/3");
	}

	[Fact]
	public void JoinLobby_JoinsAFoundLobby_AndRefusesUnknownFullRepeatedAndGoneJoins()
	{
		var (alice, bob) = CreateAndJoin();
		bob.Do("info", "members=2/2 owner=1001");

		var carol = Start(3003, "Carol");
		var id = FindPublic(carol);
		// The lobby holds 2 of 2, so Carol's join is refused as full; an unknown id and a repeated
		// join by a member both report GameAlreadyStarted.
		carol.Do($"join {id}", "Joined success=False status=LobbyIsFull");
		carol.Do("join 12345", "Joined success=False status=GameAlreadyStarted");
		bob.Do($"join {FindPublic(bob)}", "Joined success=False status=GameAlreadyStarted");

		alice.Do("leave", "Destroy Lobby - callback - Result: Success");
		// Once the owner has left, the lobby is gone, so the same id now gives LobbyDoesNotExist.
		carol.Do($"join {id}", "Joined success=False status=LobbyDoesNotExist");
	}

	[Fact]
	public void LobbyData_IsSetReadAndDeleted_AndMembersHearTheLimitAndTypeChange()
	{
		var alice = Start(1001, "Alice");
		var bob = Start(2002, "Bob");
		Create(alice, "public", 2);
		alice.Do("set mode coop", "SetData True");
		alice.Do("set level 3", "SetData True");
		alice.Do("delete level", "DeleteData True");
		// The "$" anchor checks that a deleted key reads back as an empty value.
		alice.Do("get level", "GetData level=$");
		Thread.Sleep(500);

		var id = FindPublic(bob);
		bob.Do($"get mode {id}", "GetData mode=coop");
		bob.Do($"get level {id}", "GetData level=$");
		bob.Do($"join {id}", "Joined success=True");
		alice.Expect("OnChatUpdated user=2002 Joined");

		alice.Do("limit 3", "OnDataReceived");
		// The member, not only the owner, must hear the new type together with the limit of 3 set
		// just before.
		alice.Do("type friends_only", "OnDataReceived success=True .* type=FRIENDS_ONLY members=2/3");
		bob.Expect("OnDataReceived success=True .* type=FRIENDS_ONLY members=2/3");
	}

	[Fact]
	public void Members_AreListedWithNames_AndJoinsAndLeavesAreHeard()
	{
		var (alice, bob) = CreateAndJoin();
		// Members may be listed in either order.
		alice.Do("members", "members: (2002 Bob, 1001 Alice|1001 Alice, 2002 Bob)$");
		bob.Do("members", "members: (2002 Bob, 1001 Alice|1001 Alice, 2002 Bob)$");

		// Send is used rather than Do because nothing is awaited on Bob's side; the proof is Alice
		// hearing him leave.
		bob.Send("leave");
		alice.Expect("OnChatUpdated user=2002 Left");
		alice.Do("members", "members: 1001 Alice$");
		alice.Do("info", "members=1/2");
	}

	[Fact]
	public void Chat_ReachesEveryMemberOnceThroughTheOwner_ByBothOverloads()
	{
		var (alice, bob) = CreateAndJoin();
		var sent = new[]
		{
			(alice, "say1 3 7 Zed 99 5,6 from owner", "from=1001 text=\"from owner\" channel=3 target=7 author=Zed senderId=99 blocked=5,6"),
			(bob, "say1 1 2 - 42 - from member", "from=2002 text=\"from member\" channel=1 target=2 author=- senderId=42 blocked=-"),
			(bob, "say2 4 0 Yan 77 8 member second", "from=2002 text=\"member second\" channel=4 target=0 author=Yan senderId=77 blocked=8"),
			(alice, "say2 5 1 - - - owner second", "from=1001 text=\"owner second\" channel=5 target=1 author=- senderId=- blocked=-"),
		};
		foreach (var (sender, command, received) in sent)
		{
			sender.Do(command, "SendChatMessage True");
			alice.Expect(received);
			bob.Expect(received);
		}
		// Expect only proves that a line arrived at least once; the pause and the counts then
		// check that no message was delivered twice.
		Thread.Sleep(500);
		foreach (var (_, _, received) in sent)
		{
			Assert.Equal(1, alice.Count(received));
			Assert.Equal(1, bob.Count(received));
		}
	}

	[Fact]
	public void Leave_ByTheOwnerDestroysTheLobby_AndDisconnectsBeforeTheNextLobby()
	{
		var (alice, bob) = CreateAndJoin();
		alice.Do("leave", "Destroy Lobby - callback - Result: Success");
		// The member is told of its own disconnect when the owner destroys the lobby.
		bob.Expect("OnChatUpdated user=2002 Disconnected");
		bob.Do("list", "RequestLobbyList done=True");
		bob.Do("public", "0 public lobbies");

		// A new lobby waits for the disconnect to finish, then is created.
		alice.Do("create public 2", "Created success=True");
	}

	[Fact]
	public void Invite_FindsTheLobbyOfTheSession_AndRefusesUnknownOrForeignSessions()
	{
		var alice = Start(1001, "Alice");
		var bob = Start(2002, "Bob");
		Create(alice, "public", 2);
		var session = alice.Do("session", @"session (\w+)").Groups[1].Value;

		bob.Do($"invite {session}", "OnInvite returned True");
		var id = bob.Expect(@"OnJoinLobbyRequested lobby (\d+) type=PUBLIC members=1/2").Groups[1].Value;
		bob.Do($"join {id}", "Joined success=True");
		alice.Expect("OnChatUpdated user=2002 Joined");

		// The test process itself now uses the same service folder, so the session it registers
		// directly, with a different kind of connection string, shares state with the players and
		// must still be refused as an invite.
		Environment.SetEnvironmentVariable("EOS_STUB_DIR", m_serviceFolder);
		string foreign = null;
		new MyEOSPlatform(5005).CreateOrJoinSession("other-protocol://5005", MyLobbyType.PUBLIC, 2, ref foreign);
		var carol = Start(3003, "Carol");
		carol.Do("invite unknown", "OnInvite returned False");
		carol.Do($"invite {foreign}", "OnInvite returned False");
		// The absence of a join request cannot be awaited with Expect, so the test pauses and then
		// counts the printed lines.
		Thread.Sleep(500);
		Assert.Equal(0, carol.Count("OnJoinLobbyRequested"));
	}
}
