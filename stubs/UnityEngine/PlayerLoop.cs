// Stand-in for the engine (Unity), which is not in the repository: the player loop that runs a scene,
// with the engine's clock, application, preferences, log and downloads. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine
{
	/// <summary>
	/// Awake on every component, then Start, then each frame Update, the coroutines and OnGUI, on
	/// active objects, until Application.Quit.
	/// </summary>
	public static class PlayerLoop
	{
		private static readonly List<IEnumerator> Coroutines = new List<IEnumerator>();
		internal static bool Quitting;

		public static void Run(Action afterFrame)
		{
			Send("Awake");
			Send("Start");
			while (!Quitting)
			{
				Send("Update");
				foreach (IEnumerator routine in Coroutines.ToArray())
				{
					// A coroutine that yields a download resumes once the download has ended.
					WWW www = routine.Current as WWW;
					if ((www == null || www.isDone) && !Step(routine))
					{
						Coroutines.Remove(routine);
					}
				}
				Send("OnGUI");
				afterFrame();
				Thread.Sleep(20);
			}
		}

		private static void Send(string message)
		{
			foreach (GameObject go in GameObject.All.ToArray())
			{
				if (go.activeSelf)
				{
					go.SendMessage(message);
				}
			}
		}

		// Runs to the first yield; a coroutine left waiting resumes in a later frame.
		internal static void StartCoroutine(IEnumerator routine)
		{
			if (Step(routine))
			{
				Coroutines.Add(routine);
			}
		}

		private static bool Step(IEnumerator routine)
		{
			try
			{
				return routine.MoveNext();
			}
			catch (Exception ex)
			{
				Debug.LogException(ex);
				return false;
			}
		}
	}

	public static class Time
	{
		private static readonly Stopwatch Clock = Stopwatch.StartNew();

		public static float time
		{
			get { return (float)Clock.Elapsed.TotalSeconds; }
		}
	}

	public enum RuntimePlatform
	{
		OSXEditor,
		OSXPlayer,
		WindowsPlayer,
		WindowsEditor,
		LinuxPlayer
	}

	public static class Application
	{
		// The player's data folder beside it: the game folder is the folder the launcher starts in.
		public static string dataPath
		{
			get { return Environment.CurrentDirectory + "/" + Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + "_Data"; }
		}

		public static RuntimePlatform platform
		{
			get { return RuntimePlatform.LinuxPlayer; }
		}

		public static void Quit()
		{
			PlayerLoop.Quitting = true;
		}

		// No browser is rebuilt: the URL is printed.
		public static void OpenURL(string url)
		{
			Console.WriteLine("OpenURL: " + url);
		}
	}

	public static class Screen
	{
		public static void SetResolution(int width, int height, bool fullscreen)
		{
		}
	}

	public static class Debug
	{
		public static bool isDebugBuild
		{
			get { return false; }
		}

		public static void LogError(object message)
		{
			Console.Error.WriteLine(message);
		}

		public static void LogException(Exception exception)
		{
			Console.Error.WriteLine(exception);
		}
	}

	public class UnityException : Exception
	{
		public UnityException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Kept as "key=value" lines in the data folder, so that a choice survives a restart.
	/// </summary>
	public static class PlayerPrefs
	{
		private static string FileName
		{
			get { return Application.dataPath + "/PlayerPrefs.txt"; }
		}

		private static Dictionary<string, string> Load()
		{
			Dictionary<string, string> prefs = new Dictionary<string, string>();
			if (File.Exists(FileName))
			{
				foreach (string line in File.ReadAllLines(FileName).Where(l => l.Contains("=")))
				{
					prefs[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
				}
			}
			return prefs;
		}

		public static bool HasKey(string key)
		{
			return Load().ContainsKey(key);
		}

		public static string GetString(string key)
		{
			string value;
			return Load().TryGetValue(key, out value) ? value : string.Empty;
		}

		public static void SetString(string key, string value)
		{
			Dictionary<string, string> prefs = Load();
			prefs[key] = value;
			Directory.CreateDirectory(Application.dataPath);
			File.WriteAllLines(FileName, prefs.Select(p => p.Key + "=" + p.Value));
		}
	}

	/// <summary>
	/// Downloads its URL on another thread; error is set when that fails.
	/// </summary>
	public class WWW
	{
		private volatile bool done;
		public string text { get; private set; }
		public string error { get; private set; }

		public bool isDone
		{
			get { return done; }
		}

		public WWW(string url)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
					{
						text = client.DownloadString(url);
					}
				}
				catch (Exception ex)
				{
					text = string.Empty;
					error = ex.Message;
				}
				done = true;
			});
		}
	}
}
