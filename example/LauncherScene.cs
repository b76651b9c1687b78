// The engine's part of the start. Scenes are not written, so this builds the launcher's scene as
// its inspector wires it, runs the engine stand-in's player loop until quit, takes typed lines from
// standard input and prints each widget whose state changed after every frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

public static class LauncherScene
{
	// The launcher's method that each button's click calls, as the scene's button messages name it.
	private static readonly Dictionary<string, string> Clicks = new Dictionary<string, string>
	{
		{ "PlayButton", "OnPlayHex" },
		{ "RepairInstallationButton", "OnRepairInstallationClick" },
		{ "PatchDetailsButton", "OnPatchDetailsClick" },
		{ "CloseButton", "OnCloseClick" }
	};

	public static void Main()
	{
		StartupScreen screen = Build();
		ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
		new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				typed.Enqueue(line);
			}
		}) { IsBackground = true }.Start();
		Dictionary<string, string> shown = new Dictionary<string, string>();
		PlayerLoop.Run(() =>
		{
			Print(screen, shown);
			string line;
			while (typed.TryDequeue(out line))
			{
				Type(screen, line);
			}
		});
		// As the engine's quit does, this ends the process at once, with a patching run that is still
		// going. Environment.Exit can deadlock Mono's shutdown while that thread runs.
		Console.Out.Flush();
		_exit(0);
	}

	[DllImport("libc")]
	private static extern void _exit(int status);

	/// <summary>
	/// Wires only the fields that Awake reaches; Start finds the others by name.
	/// </summary>
	public static StartupScreen Build()
	{
		GameObject launcher = new GameObject("StartupScreen");
		StartupScreen screen = launcher.AddComponent<StartupScreen>();
		screen.m_InfoTextUpper = Label("InfoTextUpper", null);
		Label("InfoTextLower", null);
		new GameObject("ProgressBar").AddComponent<UISlider>();
		new GameObject("ProgressBarFile").AddComponent<UISlider>();
		Label("FileProgText", null);
		Button("PlayButton").AddComponent<OnPlayHEX>();
		Button("RepairInstallationButton");
		screen.m_PlayButtonText = Label("PlayButtonText", "Play");
		screen.m_RepairInstallationButtonText = Label("RepairInstallationButtonText", "Repair_Installation");
		screen.m_PatchNotesButtonText = Label("Label_Patch_Details", "Patch_Details");
		screen.m_GameReleaseStatusLabel = Label("Label_Closed_Beta", "Closed_Beta");
		screen.m_LanguageLabel = Label("Language_Label", null);
		screen.m_LanguagePopup = new GameObject("Language_Dropdown").AddComponent<UIPopupList>();
		screen.m_LanguagePopup.eventReceiver = launcher;
		screen.m_LanguagePopup.functionName = "OnLanguageChange";
		screen.m_DiskFull = new GameObject("DiskFullMessage");
		UILabel notes = Label("PatchNotesLabel", null);
		screen.m_PatchNotesText = new GameObject("PatchNotes").AddComponent<UITextList>();
		screen.m_PatchNotesText.textLabel = notes;
		Button("PatchDetailsButton");
		Button("CloseButton");
		Button("ScrollUpButton").AddComponent<ScrollTextUp>().m_ScrollText = notes;
		Button("ScrollDownButton").AddComponent<ScrollTextDown>().m_ScrollText = notes;
		ScrollText scroll = Button("ScrollButton").AddComponent<ScrollText>();
		scroll.m_ScrollText = notes;
		scroll.m_ScrollAmount = -scroll.m_ScrollAmount;	// up, repeating while held
		return screen;
	}

	private static UILabel Label(string name, string key)
	{
		GameObject go = new GameObject(name);
		if (key != null)
		{
			go.AddComponent<UILocalize>().key = key;
		}
		return go.AddComponent<UILabel>();
	}

	private static GameObject Button(string name)
	{
		GameObject go = new GameObject(name);
		go.AddComponent<BoxCollider>();
		return go;
	}

	// "click X", "press X", "release X" reach a button only while its collider takes input.
	private static void Type(StartupScreen screen, string line)
	{
		string[] words = line.Trim().Split(new[] { ' ' }, 2);
		GameObject target = words.Length == 2 ? GameObject.Find(words[1]) : null;
		BoxCollider collider = target ? target.GetComponent<BoxCollider>() : null;
		if (words[0] == "select" && words.Length == 2)
		{
			screen.m_LanguagePopup.value = words[1];
		}
		else if (!collider || !collider.enabled)
		{
			Console.Error.WriteLine("Not taken: " + line);
		}
		else if (words[0] == "click")
		{
			target.SendMessage("OnClick");
			if (Clicks.ContainsKey(words[1]))
			{
				screen.gameObject.SendMessage(Clicks[words[1]]);
			}
		}
		else if (words[0] == "press" || words[0] == "release")
		{
			target.SendMessage("OnPress", words[0] == "press");
		}
	}

	private static void Print(StartupScreen screen, Dictionary<string, string> shown)
	{
		foreach (GameObject go in GameObject.All)
		{
			UILabel label = go.GetComponent<UILabel>();
			UISlider slider = go.GetComponent<UISlider>();
			BoxCollider collider = go.GetComponent<BoxCollider>();
			Show(shown, go.name, label ? (label.text ?? string.Empty).Replace("\n", "\\n") : slider ? slider.value.ToString("0.###") : collider ? (collider.enabled ? "takes clicks" : "takes no clicks") : null);
		}
		Show(shown, "DiskFullMessage", screen.m_DiskFull.activeSelf ? "shown" : "hidden");
		Show(shown, "PatchNotesLabel y", screen.m_PatchNotesText.textLabel.transform.position.y.ToString("0.0000"));
	}

	private static void Show(Dictionary<string, string> shown, string name, string state)
	{
		string last;
		if (state != null && (!shown.TryGetValue(name, out last) || last != state))
		{
			shown[name] = state;
			Console.WriteLine(name + ": " + state);
		}
	}
}
