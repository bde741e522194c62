// Stand-in for the online service behind the SDK: one state (lobbies, platform sessions and the
// peer-to-peer packets waiting per user) kept in one file in the folder that EOS_STUB_DIR names,
// read and written under a lock, so that two started programs are two players of one service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Epic.OnlineServices
{
	internal class ServiceState
	{
		public Dictionary<string, LobbyRecord> Lobbies = new Dictionary<string, LobbyRecord>();
		public Dictionary<string, SessionRecord> Sessions = new Dictionary<string, SessionRecord>();
		public Dictionary<string, List<PacketRecord>> Packets = new Dictionary<string, List<PacketRecord>>();

		private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions { IncludeFields = true };

		public static string Json(object value) => JsonSerializer.Serialize(value, s_options);

		/// <summary>Runs work on the state under the file's lock, and writes back what it changed.</summary>
		public static T Use<T>(Func<ServiceState, T> work)
		{
			var folder = Environment.GetEnvironmentVariable("EOS_STUB_DIR");
			if (string.IsNullOrEmpty(folder))
				folder = Path.Combine(Path.GetTempPath(), "eos-stub");
			Directory.CreateDirectory(folder);
			while (true)
			{
				FileStream file;
				try
				{
					file = new FileStream(Path.Combine(folder, "service.json"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				}
				catch (IOException)
				{
					Thread.Sleep(1);
					continue;
				}
				using (file)
				{
					var text = new StreamReader(file).ReadToEnd();
					var state = text.Length == 0 ? new ServiceState() : JsonSerializer.Deserialize<ServiceState>(text, s_options);
					var result = work(state);
					var changed = Json(state);
					if (changed != text)
					{
						file.SetLength(0);
						file.Position = 0;
						file.Write(System.Text.Encoding.UTF8.GetBytes(changed));
					}
					return result;
				}
			}
		}
	}

	internal record LobbyRecord
	{
		public string Id;
		public string Owner;
		public uint MaxMembers;
		public int Permission;
		public Dictionary<string, AttrRecord> Attributes = new Dictionary<string, AttrRecord>();
		public List<MemberRecord> Members = new List<MemberRecord>();
	}

	internal class MemberRecord
	{
		public string Id;
		public Dictionary<string, AttrRecord> Attributes = new Dictionary<string, AttrRecord>();
	}

	internal class AttrRecord
	{
		public long? Int;
		public string Text;

		public static AttrRecord From(Lobby.AttributeDataValue value) => new AttrRecord { Int = value.AsInt64, Text = value.AsUtf8 };
	}

	internal class SessionRecord
	{
		public string ConnectionString;
		public int LobbyType;
		public int Size;
		public List<ulong> Members = new List<ulong>();
	}

	internal class PacketRecord
	{
		public string From;
		public byte[] Data;
	}
}
