// Stand-in for the NGUI widget library, which is not in the repository: the widget members that the
// launcher calls, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class UILabel : MonoBehaviour
{
	public string text;
	public Color color = Color.white;

	// y is the label's number of lines.
	public Vector3 relativeSize
	{
		get { return new Vector3(0f, string.IsNullOrEmpty(text) ? 0 : text.Split('\n').Length, 0f); }
	}
}

public class UISlider : MonoBehaviour
{
	public float value;
}

/// <summary>
/// Setting value to a new one sends it to the receiver and method that the scene names.
/// </summary>
public class UIPopupList : MonoBehaviour
{
	public List<string> items = new List<string>();
	public GameObject eventReceiver;
	public string functionName;
	private string selection;

	public string value
	{
		get { return selection; }
		set
		{
			if (selection != value)
			{
				selection = value;
				if (eventReceiver)
				{
					eventReceiver.SendMessage(functionName, value);
				}
			}
		}
	}
}

/// <summary>
/// Shows its paragraphs, one a line, in the label that the scene gives it.
/// </summary>
public class UITextList : MonoBehaviour
{
	public UILabel textLabel;
	private readonly List<string> paragraphs = new List<string>();

	public void Clear()
	{
		paragraphs.Clear();
		Show();
	}

	public void Add(string text)
	{
		paragraphs.Add(text);
		Show();
	}

	private void Show()
	{
		if (textLabel)
		{
			textLabel.text = string.Join("\n", paragraphs);
		}
	}
}

public class UILocalize : MonoBehaviour
{
	public string key;
}

/// <summary>
/// Texts of the current language, from Resources/&lt;code&gt;.txt beside the program ("key = value" lines).
/// </summary>
public static class Localization
{
	private static string current;
	private static Dictionary<string, string> texts = new Dictionary<string, string>();

	public static string language
	{
		get { return current; }
		set
		{
			current = value;
			texts = new Dictionary<string, string>();
			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", value + ".txt");
			if (File.Exists(file))
			{
				foreach (string line in File.ReadAllLines(file))
				{
					int split = line.IndexOf('=');
					if (split > 0)
					{
						texts[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
					}
				}
			}
		}
	}

	// The key itself where the language has no text for it.
	public static string Get(string key)
	{
		string text;
		return key != null && texts.TryGetValue(key, out text) ? text : key;
	}
}
