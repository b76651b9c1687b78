/*
 * Keeps a table from relative file paths, written with forward slashes, to hash strings. SetFile
 * fills the table from a "path,hash" file, and Create fills it by hashing a directory tree while
 * reporting progress and cancellation through a PatchManager. Write, Update and UpdateRemove save
 * the table back in the same format. Compare diffs two tables, and GenerateDeleteList lists files
 * on disk whose names the table lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

public class MD5Manager
{
	public enum IgnoreMode
	{
		FileExists,
		Always
	}

	private Dictionary<string, string> MD5Table = new Dictionary<string, string>();

	/// <summary>
	/// Strips a leading "/" and then a leading "./", so "/./Data/a.card" becomes "Data/a.card", and
	/// a later line for the same path replaces an earlier one. A line that does not split into
	/// exactly two parts on commas, including a blank line, throws, and entries already read stay
	/// in the table.
	/// </summary>
	public void SetFile(string filename)
	{
		string line = null;
		TextReader reader = new StreamReader(File.OpenRead(filename));
		while ((line = reader.ReadLine()) != null)
		{
			string[] parts = line.Split(',');
			if (parts.Length != 2)
			{
				throw new UnityException("Line format failed");
			}
			if (parts[0].StartsWith("/"))
			{
				parts[0] = parts[0].Remove(0, 1);
			}
			if (parts[0].StartsWith("./"))
			{
				parts[0] = parts[0].Substring("./".Length);
			}
			if (!MD5Table.ContainsKey(parts[0]))
			{
				MD5Table.Add(parts[0], parts[1]);
			}
			else
			{
				MD5Table[parts[0]] = parts[1];
			}
		}
		reader.Close();
	}

	/// <summary>
	/// Keys are relative to dirPath and use forward slashes: "C:\Game\Data\a.card" under "C:\Game"
	/// becomes "Data/a.card". Cancellation or the first failure returns false with the reason in
	/// p.CurrentState, and entries already hashed stay in the table.
	/// </summary>
	public bool Create(string dirPath, PatchManager p)
	{
		DirectoryInfo directoryInfo = new DirectoryInfo(dirPath);
		List<FileInfo> files = new List<FileInfo>(directoryInfo.GetFiles("*", SearchOption.AllDirectories));
		files.RemoveAll((FileInfo file) => file.FullName.Contains("HexPatch_Data\\"));
		files.RemoveAll((FileInfo file) => file.FullName.Contains("UnityPlayer_Symbols.pdb"));
		files.RemoveAll((FileInfo file) => file.FullName.Contains("HexPatch.exe"));
		p.FilesToGo = files.Count;
		int handled = 0;
		foreach (FileInfo file in files)
		{
			p.CurrentFileMethod = "Checking";
			p.CurrentFile = file.Name;
			if (p.ExitRequested())
			{
				p.CurrentState = "User_Cancelled";
				return false;
			}
			try
			{
				string key = Clean(PathUtil.RelativePathTo(dirPath, file.FullName));
				string value = CalcMD5(file.FullName, p.UseTrueMD5);
				if (!MD5Table.ContainsKey(key))
				{
					MD5Table.Add(key, value);
				}
				else
				{
					MD5Table[key] = value;
				}
			}
			catch (Exception ex)
			{
				p.CurrentState = ex.Message;
				return false;
			}
			handled++;
			p.FilesHandled = handled;
		}
		return true;
	}

	/// <summary>
	/// Returns this table's entries that other lacks or hashes differently. The ignore list only
	/// hides keys present in both tables; keys missing from other are always reported, and keys
	/// found only in other never are.
	/// </summary>
	public Dictionary<string, string> Compare(MD5Manager other, List<string> ignore)
	{
		Dictionary<string, string> changed = new Dictionary<string, string>();
		foreach (KeyValuePair<string, string> entry in MD5Table)
		{
			string otherValue;
			bool found = other.MD5Table.TryGetValue(entry.Key, out otherValue);
			bool same = false;
			if (found)
			{
				// The comparison is case-sensitive, so CalcOldMd5's uppercase hex never equals
				// CalcTrueMd5's lowercase hex.
				same = string.Compare(otherValue, entry.Value) == 0;
			}
			if (!(found && same) && (!found || !ignore.Contains(entry.Key)))
			{
				changed.Add(entry.Key, entry.Value);
			}
		}
		return changed;
	}

	/// <summary>
	/// Writes the format that SetFile reads, and resets the attributes first so a read-only file
	/// can be deleted.
	/// </summary>
	public void Write(string file)
	{
		if (File.Exists(file))
		{
			File.SetAttributes(file, FileAttributes.Normal);
			File.Delete(file);
		}
		TextWriter writer = File.CreateText(file);
		foreach (KeyValuePair<string, string> entry in MD5Table)
		{
			writer.WriteLine($"{entry.Key},{entry.Value}");
		}
		writer.Close();
	}

	/// <summary>
	/// Every update rewrites the whole file.
	/// </summary>
	public void Update(string key, string val, string file)
	{
		if (MD5Table.ContainsKey(key))
		{
			MD5Table.Remove(key);
		}
		MD5Table.Add(key, val);
		Write(file);
	}

	/// <summary>
	/// Removing a key that is not present still rewrites the file.
	/// </summary>
	public void UpdateRemove(string key, string file)
	{
		MD5Table.Remove(key);
		Write(file);
	}

	/// <summary>
	/// Returns the table's live key collection, so later Update or SetFile calls show through it.
	/// </summary>
	public IEnumerable<string> GetFiles()
	{
		return MD5Table.Keys;
	}

	private string Clean(string inStr)
	{
		inStr = inStr.Replace('\\', '/');
		return inStr;
	}

	/// <summary>
	/// Not MD5: it XORs the file's 16-byte blocks into 32 uppercase hex digits, and the last
	/// partial block is zero-padded because each buffer starts zeroed. For a 20-byte file, bytes 16
	/// to 19 fold into result bytes 0 to 3.
	/// </summary>
	private static string CalcOldMd5(string file)
	{
		byte[] result = new byte[16];
		FileStream stream = File.OpenRead(file);
		while (stream.Position < stream.Length)
		{
			byte[] block = new byte[16];
			stream.Read(block, 0, (stream.Length - stream.Position >= 16) ? 16 : ((int)(stream.Length - stream.Position)));
			for (int i = 0; i < 16; i++)
			{
				result[i] = (byte)(result[i] ^ block[i]);
			}
		}
		stream.Close();
		System.Text.StringBuilder builder = new System.Text.StringBuilder(32);
		for (int j = 0; j < 16; j++)
		{
			builder.AppendFormat("{0:x2}", result[j]);
		}
		return builder.ToString().ToUpper();
	}

	/// <summary>
	/// Real MD5, returned as 32 lowercase hex digits.
	/// </summary>
	private static string CalcTrueMd5(string file)
	{
		MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
		System.Text.StringBuilder builder = new System.Text.StringBuilder();
		using (FileStream stream = File.OpenRead(file))
		{
			byte[] hash = md5.ComputeHash(stream);
			for (int i = 0; i < hash.Length; i++)
			{
				builder.Append(Convert.ToString(hash[i], 16).PadLeft(2, '0'));
			}
		}
		return builder.ToString();
	}

	public static string CalcMD5(string file, bool trueMd5)
	{
		if (trueMd5)
		{
			return CalcTrueMd5(file);
		}
		return CalcOldMd5(file);
	}

	/// <summary>
	/// Folders are relative to the current directory and searched recursively. A missing folder
	/// makes GetFiles throw, and a file matched by several patterns is enqueued once per match.
	/// </summary>
	public Queue<string> GenerateDeleteList()
	{
		Queue<string> Diff = new Queue<string>();
		// Only file names are compared: "Data/Sets/a.png" yields "a.png", so a file on disk is
		// kept if an entry in any folder has the same name.
		List<string> filesInMD5 = MD5Table.Keys.Select((string s) => s.Substring(s.LastIndexOf('/') + 1)).ToList();
		List<KeyValuePair<string, string>> patterns = new List<KeyValuePair<string, string>>();
		patterns.Add(new KeyValuePair<string, string>("Hex_Data/", "level*"));
		patterns.Add(new KeyValuePair<string, string>("Hex_Data/", "*.assets"));
		patterns.Add(new KeyValuePair<string, string>("Hex_Data/", "*.dll"));
		patterns.Add(new KeyValuePair<string, string>("Hex_Data/Mono/etc/mono/", "*"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.ability"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.abilityEffectCondition"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.abilityEffect"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.abilityTarget"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.scene"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.cardAbility"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.counter"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.champion"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.deck"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.format"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.deck"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.item"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.cardset"));
		patterns.Add(new KeyValuePair<string, string>("Data/", "*.card"));
		patterns.Add(new KeyValuePair<string, string>("Data/Characters/", "*"));
		patterns.Add(new KeyValuePair<string, string>("Data/Icons/", "*"));
		patterns.Add(new KeyValuePair<string, string>("Data/Keeps/", "*"));
		patterns.Add(new KeyValuePair<string, string>("Data/Localization/", "*.xml"));
		patterns.Add(new KeyValuePair<string, string>("Data/Sets/", "*.jpg"));
		patterns.Add(new KeyValuePair<string, string>("Data/Sets/", "*.png"));
		patterns.Add(new KeyValuePair<string, string>("Data/Sets/", "*.wav"));
		foreach (KeyValuePair<string, string> pattern in patterns)
		{
			DirectoryInfo directoryInfo = new DirectoryInfo($"{Environment.CurrentDirectory}/{pattern.Key}");
			directoryInfo.GetFiles(pattern.Value, SearchOption.AllDirectories).Where((FileInfo fi) => !filesInMD5.Contains(fi.Name)).Select((FileInfo fi) => fi.FullName)
				.ToList()
				.ForEach(delegate(string fileName)
				{
					Diff.Enqueue(fileName);
				});
		}
		return Diff;
	}
}
