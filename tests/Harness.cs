using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The tests share StartupScreen's statics, the current folder and the server's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary game folder made from the sample, the published files copied beside it, the patch
/// server's stand-in over that copy, and the launcher run in the game folder as a process.
/// </summary>
public sealed class Game : IDisposable
{
	public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
	public readonly string Folder;
	public readonly string Served;
	private readonly string temp = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
	private readonly List<string> lines = new List<string>();
	private Process server;
	private Process launcher;
	private int seen;

	public Game()
	{
		Folder = Path.Combine(temp, "game");
		Served = Path.Combine(temp, "server");
		Directory.CreateDirectory(temp);
		Shell($"cp -a '{Root}/stubs/game' '{Folder}' && cp -a '{Root}/stubs/server' '{Served}'");
	}

	public string In(string file)
	{
		return Path.Combine(Folder, file);
	}

	public Game Serve()
	{
		server = Process.Start(new ProcessStartInfo("python3", $"-m http.server 8765 --bind 127.0.0.1 --directory '{Served}'") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
		for (int i = 0; i < 100; i++)
		{
			try
			{
				new TcpClient("127.0.0.1", 8765).Close();
				return this;
			}
			catch (SocketException)
			{
				Thread.Sleep(100);
			}
		}
		throw new TimeoutException("The patch server's stand-in did not start.");
	}

	public Game Start(string program = "mono", string arguments = null)
	{
		lines.Clear();
		seen = 0;
		ProcessStartInfo info = new ProcessStartInfo(program, arguments ?? $"'{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher.exe")}'") { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
		launcher = new Process { StartInfo = info };
		launcher.OutputDataReceived += (sender, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
		launcher.ErrorDataReceived += (sender, e) => { lock (lines) { if (e.Data != null) lines.Add("stderr: " + e.Data); } };
		launcher.Start();
		launcher.BeginOutputReadLine();
		launcher.BeginErrorReadLine();
		return this;
	}

	/// <summary>
	/// Waits for a printed line that matches, after the one that the last wait found, or anywhere.
	/// </summary>
	public Match WaitFor(string pattern, int seconds = 20, bool anywhere = false)
	{
		Stopwatch clock = Stopwatch.StartNew();
		while (clock.Elapsed.TotalSeconds < seconds)
		{
			lock (lines)
			{
				for (int i = anywhere ? 0 : seen; i < lines.Count; i++)
				{
					Match match = Regex.Match(lines[i], pattern);
					if (match.Success)
					{
						seen = anywhere ? seen : i + 1;
						return match;
					}
				}
			}
			Thread.Sleep(50);
		}
		lock (lines)
		{
			throw new TimeoutException($"No line matched {pattern}. Printed:\n" + string.Join("\n", lines));
		}
	}

	// The notes label's positions printed so far.
	public List<float> NotesPositions()
	{
		lock (lines)
		{
			return lines.FindAll(l => l.StartsWith("PatchNotesLabel y: ")).ConvertAll(l => float.Parse(l.Substring(19), System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	// Polls until the check holds; a file that is being replaced counts as not yet.
	public bool Eventually(Func<bool> check)
	{
		for (int i = 0; i < 200; i++, Thread.Sleep(100))
		{
			try
			{
				if (check())
				{
					return true;
				}
			}
			catch (IOException)
			{
			}
		}
		return false;
	}

	public void Type(string line)
	{
		launcher.StandardInput.WriteLine(line);
		launcher.StandardInput.Flush();
	}

	public void Exits(int seconds = 20)
	{
		if (!launcher.WaitForExit(seconds * 1000))
		{
			WaitFor("^The launcher has not quit$", 0);
		}
	}

	public static void Shell(string command)
	{
		Process shell = Process.Start(new ProcessStartInfo("bash", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
		shell.WaitForExit();
		Assert.Equal(0, shell.ExitCode);
	}

	public void Dispose()
	{
		foreach (Process process in new[] { launcher, server })
		{
			if (process != null && !process.HasExited)
			{
				Shell($"pkill -KILL -P {process.Id} || true");
				process.Kill();
				process.WaitForExit();
			}
		}
		Directory.Delete(temp, true);
	}

	private static string FindRoot(string folder)
	{
		return File.Exists(Path.Combine(folder, "Launcher.csproj")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
	}
}

/// <summary>
/// A new temporary folder as the current folder, for tests that call the launcher's code directly.
/// </summary>
public sealed class TempFolder : IDisposable
{
	public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N")) + "/";
	private readonly string previous = Environment.CurrentDirectory;

	public TempFolder()
	{
		Directory.CreateDirectory(Path);
		Environment.CurrentDirectory = Path;
	}

	public void Dispose()
	{
		Environment.CurrentDirectory = previous;
		Directory.Delete(Path, true);
	}
}
