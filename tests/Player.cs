using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>One started example program: a player of the stand-in service in the folder given.</summary>
sealed class Player : IDisposable
{
	private readonly Process m_process;
	private readonly List<string> m_lines = new List<string>();
	private int m_next;

	public Player(string serviceFolder, ulong onlineId, string name)
	{
		var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), onlineId.ToString(), name })
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true
		};
		start.Environment["EOS_STUB_DIR"] = serviceFolder;
		m_process = Process.Start(start);
		m_process.OutputDataReceived += (sender, e) =>
		{
			if (e.Data != null)
				lock (m_lines)
					m_lines.Add(e.Data);
		};
		m_process.BeginOutputReadLine();
	}

	/// <summary>Types the command, then waits for the first line after those already read that matches.</summary>
	public Match Do(string command, string pattern)
	{
		Send(command);
		return Expect(pattern);
	}

	public void Send(string command) => m_process.StandardInput.WriteLine(command);

	public Match Expect(string pattern)
	{
		for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline; Thread.Sleep(20))
		{
			lock (m_lines)
			{
				for (; m_next < m_lines.Count; m_next++)
				{
					var match = Regex.Match(m_lines[m_next], pattern);
					if (match.Success)
					{
						m_next++;
						return match;
					}
				}
			}
		}
		lock (m_lines)
			throw new TimeoutException($"No line matched '{pattern}'; printed:\n" + string.Join("\n", m_lines));
	}

	/// <summary>How many lines printed so far contain the text.</summary>
	public int Count(string text)
	{
		lock (m_lines)
			return m_lines.Count(line => line.Contains(text));
	}

	public void Dispose()
	{
		m_process.Kill();
		m_process.WaitForExit();
	}
}
