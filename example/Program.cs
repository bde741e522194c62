// The game's part, and no more: one player per process, started with its online id and name. It
// reads one command a line, each mapped to one public call of the lobby layer, and prints every
// callback and event it gets. Its main loop runs the networking's main-thread update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Epic.OnlineServices.VRage;
using VRage.GameServices;

static class Program
{
	const string Help = @"commands:
  create <public|friends_only|invisible> <max>   filter <key> <value>   list   public   friends
  join <lobbyId>   leave   info   members   set <key> <value>   get <key> [lobbyId]   delete <key>
  request   limit <n>   type <public|friends_only|invisible>
  say1|say2 <channel> <target> <author|-> <senderId|-> <blocked ids, comma-separated|-> <text>
  session   invite <protocolData>   quit";

	/// <summary>
	/// The lobby most recently created or joined with success, set only by Entered. It is null
	/// until then, so commands such as leave, info or set throw, and the catch below prints the
	/// failure and keeps the loop running.
	/// </summary>
	static IMyLobby s_lobby;
	/// <summary>
	/// Every lobby that Describe has printed, by id. "get &lt;key&gt; &lt;lobbyId&gt;" reads only
	/// from here, so a lobby must first appear in a listing or a callback; an unknown id throws and
	/// is reported as a failed command.
	/// </summary>
	static readonly Dictionary<ulong, IMyLobby> s_known = new Dictionary<ulong, IMyLobby>();
	/// <summary>
	/// Keeps the event handlers attached once per lobby object, even when the same lobby is entered
	/// again.
	/// </summary>
	static readonly HashSet<IMyLobby> s_subscribed = new HashSet<IMyLobby>();

	static int Main(string[] args)
	{
		// Both the id and the name are required, for example "example 42 Ann"; a missing name or a
		// non-numeric id exits with code 2.
		if (args.Length < 2 || !ulong.TryParse(args[0], out ulong onlineId))
		{
			Console.WriteLine("usage: example <onlineId> <name>");
			return 2;
		}
		var platform = new MyEOSPlatform(onlineId);
		IMyNetworking networking = new EosNetworking(new MyGameService { OnlineUserId = onlineId, OnlineName = args[1] }, platform);
		var discovery = networking.LobbyDiscovery;
		discovery.OnJoinLobbyRequested += (lobby, invitedBy, data) => Print($"OnJoinLobbyRequested {Describe(lobby)} invitedBy={invitedBy}");
		Console.WriteLine(Help);

		var lines = new BlockingCollection<string>();
		// Console.ReadLine blocks, so input is read on its own thread while the main thread keeps
		// calling networking.Update. At end of input, CompleteAdding lets the main loop end once
		// the queued lines are drained.
		new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
				lines.Add(line);
			lines.CompleteAdding();
		}) { IsBackground = true }.Start();

		while (!lines.IsCompleted)
		{
			networking.Update();
			// Waits at most 10 ms for a line, so Update still runs about every 10 ms when no one
			// types.
			if (!lines.TryTake(out var line, 10))
				continue;
			// Empty entries are dropped, so a blank line gives an empty array, FirstOrDefault
			// yields null, and the null case does nothing.
			var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			try
			{
				switch (a.FirstOrDefault())
				{
					case null: break;
					// The type is parsed ignoring case, so "create friends_only 4" gives
					// FRIENDS_ONLY with room for 4. A missing argument throws and is reported.
					case "create": discovery.CreateLobby(Enum.Parse<MyLobbyType>(a[1], true), uint.Parse(a[2]), (lobby, ok, status) => Entered("Created", lobby, ok, status)); break;
					case "filter": discovery.AddLobbyFilter(a[1], a[2]); break;
					case "list": discovery.RequestLobbyList(done => Print($"RequestLobbyList done={done}")); break;
					case "public":
					case "friends":
						var found = new List<IMyLobby>();
						if (a[0] == "public")
							discovery.AddPublicLobbies(found);
						else
							discovery.AddFriendLobbies(found);
						Print($"{found.Count} {a[0]} lobbies");
						foreach (var lobby in found)
							Print(Describe(lobby));
						break;
					case "join": discovery.JoinLobby(ulong.Parse(a[1]), (ok, lobby, status) => Entered("Joined", lobby, ok, status)); break;
					case "leave": s_lobby.Leave(); break;
					case "info": Print($"{Describe(s_lobby)} owner={s_lobby.OwnerId}"); break;
					case "members": Print("members: " + string.Join(", ", s_lobby.MemberList.Select(m => $"{m} {s_lobby.GetMemberName(m)}"))); break;
					// The value is the remaining words joined by single spaces. Because empty
					// entries were dropped, "set motd hi  there" stores "hi there".
					case "set": Print($"SetData {s_lobby.SetData(a[1], string.Join(' ', a.Skip(2)), true)}"); break;
					case "get": Print($"GetData {a[1]}={(a.Length > 2 ? s_known[ulong.Parse(a[2])] : s_lobby).GetData(a[1])}"); break;
					case "delete": Print($"DeleteData {s_lobby.DeleteData(a[1])}"); break;
					case "request": Print($"RequestData {s_lobby.RequestData()}"); break;
					case "limit": s_lobby.MemberLimit = int.Parse(a[1]); break;
					case "type": s_lobby.LobbyType = Enum.Parse<MyLobbyType>(a[1], true); break;
					case "say1":
					case "say2":
						// A dash means null. For example, "say1 0 5 - - 7,8 hello world" sends
						// "hello world" on channel 0 to target 5, with no author or sender and
						// with users 7 and 8 blocked. say1 passes these through the custom-data
						// overload and say2 through the author and sender overload.
						string author = a[3] == "-" ? null : a[3], text = string.Join(' ', a.Skip(6));
						ulong? sender = a[4] == "-" ? null : ulong.Parse(a[4]);
						var blocked = a[5] == "-" ? null : a[5].Split(',').Select(ulong.Parse).ToList();
						bool sent = a[0] == "say1"
							? s_lobby.SendChatMessage(text, byte.Parse(a[1]), long.Parse(a[2]), new ChatMessageCustomData { AuthorName = author, SenderId = sender }, blocked)
							: s_lobby.SendChatMessage(text, byte.Parse(a[1]), long.Parse(a[2]), author, sender, blocked);
						Print($"SendChatMessage {sent}");
						break;
					case "session": Print($"session {platform.SessionName}"); break;
					// With no argument, ElementAtOrDefault passes null.
					case "invite": Print($"OnInvite returned {discovery.OnInvite(a.ElementAtOrDefault(1))}"); break;
					case "quit": return 0;
					default: Console.WriteLine(Help); break;
				}
			}
			catch (Exception e)
			{
				Print($"cannot do '{line}': {e.Message}");
			}
		}
		return 0;
	}

	static void Print(string message) => Console.WriteLine("> " + message);

	/// <summary>
	/// Also records the lobby in s_known as a side effect, which is what makes it reachable by
	/// "get".
	/// </summary>
	static string Describe(IMyLobby lobby)
	{
		s_known[lobby.LobbyId] = lobby;
		return $"lobby {lobby.LobbyId} type={lobby.LobbyType} members={lobby.MemberCount}/{lobby.MemberLimit}";
	}

	static void Entered(string what, IMyLobby lobby, bool ok, MyLobbyStatusCode status)
	{
		Print($"{what} success={ok} status={status}" + (lobby == null ? "" : " " + Describe(lobby)));
		// A failed create or join leaves the previous s_lobby in place.
		if (!ok)
			return;
		s_lobby = lobby;
		if (!s_subscribed.Add(lobby))
			return;
		lobby.OnDataReceived += (success, l, id) => Print($"OnDataReceived success={success} {Describe(l)}");
		lobby.OnChatUpdated += (l, changed, by, change, reason) => Print($"OnChatUpdated user={changed} {change} {reason}");
		lobby.OnChatReceived += (from, text, channel, target, data, blocked) => Print(
			$"OnChatReceived from={from} text=\"{text}\" channel={channel} target={target} author={data?.AuthorName ?? "-"} " +
			$"senderId={data?.SenderId?.ToString() ?? "-"} blocked={(blocked == null ? "-" : string.Join(",", blocked))}");
	}
}
