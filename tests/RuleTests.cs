/*
 * Tests that call the patcher's rules one by one: config reading, the MD5 list, hashing, path
 * checks, the self-update swap and the download size limit. Most tests create files by relative
 * name inside a TempFolder and expect them under folder.Path. Private methods are reached by
 * reflection, so their exceptions come back wrapped in TargetInvocationException. Static state
 * such as FTPClient.inBuf is swapped and restored around the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules that the jobs rest on, called directly.
/// </summary>
public class RuleTests
{
	[Fact]
	public void MD5Util_FileHash_IsTheFilesMd5AsLowercaseHex()
	{
		using (TempFolder folder = new TempFolder())
		{
			File.WriteAllText("abc.txt", "abc");
			Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Util.FileHash("abc.txt"));
		}
	}

	[Fact]
	public void PatchIni_ReadConfig_SkipsCommentsAndReadsMd5OriginAndSelfpatch()
	{
		using (TempFolder folder = new TempFolder())
		{
			// The first origin line is commented out, so the later one wins. "Md5 = Yes # true
			// hashes" checks that the key is case-insensitive, spaces around '=' are trimmed, a
			// trailing '#' comment is dropped and Yes counts as true.
			File.WriteAllLines("patch.ini", new[] { "#origin=http://127.0.0.1:1", "Md5 = Yes # true hashes", "origin=http://127.0.0.1:8765", "selfpatch=off" });
			PatchManager manager = new PatchManager(folder.Path, false, () => true);
			Assert.True(manager.UseTrueMD5);
			Assert.Equal("http://127.0.0.1:8765", manager.OriginRedirect);
			// No server runs: with selfpatch off the patcher is up to date without asking one.
			Assert.Equal(PatchManager.SelfUpdate.UpToDate, manager.TryUpdateSelf());
		}
	}

	[Fact]
	public void PatchIni_Awake_SkipsAMalformedLanguagePair_AndAnUnknownNameKeepsTheLanguage()
	{
		using (TempFolder folder = new TempFolder())
		{
			// "Broken" has no ':' separator, so it adds nothing and English is the only popup
			// item.
			File.WriteAllLines("patch.ini", new[] { "languagepair=Broken", "languagepair=English:en-US", "patchannounce=http://127.0.0.1:1/{0}.txt" });
			StartupScreen screen = LauncherScene.Build();
			screen.gameObject.SendMessage("Awake");
			Assert.Equal(new[] { "English" }, screen.m_LanguagePopup.items);
			Assert.Equal("English", screen.m_LanguageLabel.text);
			// An unknown name throws, and the asserts after it check that both language settings
			// are still en-US.
			Assert.Throws<KeyNotFoundException>(() => screen.OnLanguageChange("Klingon"));
			Assert.Equal("en-US", StartupScreen.m_Language);
			Assert.Equal("en-US", Localization.language);
		}
	}

	[Fact]
	public void MD5Manager_SetFile_StripsLeadingSlashAndDot_AndRejectsABadLine()
	{
		using (TempFolder folder = new TempFolder())
		{
			// Each prefix ("/", "./", "/./") is stripped, so all three keys come out bare.
			File.WriteAllLines("list.txt", new[] { "/a.txt,1", "./b.txt,2", "/./c.txt,3" });
			// The second line has no comma, so SetFile rejects the whole file.
			File.WriteAllLines("bad.txt", new[] { "a.txt,1", "no comma" });
			MD5Manager list = new MD5Manager();
			list.SetFile("list.txt");
			Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, list.GetFiles());
			Assert.Throws<UnityException>(() => new MD5Manager().SetFile("bad.txt"));
		}
	}

	[Fact]
	public void MD5Manager_Compare_IgnoreHidesOnlyDifferingEntries()
	{
		using (TempFolder folder = new TempFolder())
		{
			File.WriteAllLines("remote.txt", new[] { "a.txt,1", "b.txt,2", "c.txt,3" });
			File.WriteAllLines("local.txt", new[] { "a.txt,1", "b.txt,9" });
			MD5Manager remote = new MD5Manager();
			MD5Manager local = new MD5Manager();
			remote.SetFile("remote.txt");
			local.SetFile("local.txt");
			// a.txt matches on both sides. b.txt differs (2 against 9) and c.txt is missing
			// locally, so both are reported.
			Assert.Equal(new[] { "b.txt", "c.txt" }, remote.Compare(local, new List<string>()).Keys);
			// Ignoring b.txt hides it because it differs, but c.txt is still reported because it
			// is missing locally.
			Assert.Equal(new[] { "c.txt" }, remote.Compare(local, new List<string> { "b.txt", "c.txt" }).Keys);
		}
	}

	[Fact]
	public void MD5Manager_CalcMD5_BothModes_WithAShortLastBlock()
	{
		using (TempFolder folder = new TempFolder())
		{
			File.WriteAllBytes("twenty.bin", Enumerable.Range(1, 20).Select(i => (byte)i).ToArray());
			File.WriteAllText("abc.txt", "abc");
			// Bytes 17 to 20 fold into the first four; the rest of the padded block is zeros.
			Assert.Equal("10101010" + "05060708090A0B0C0D0E0F10", MD5Manager.CalcMD5("twenty.bin", false));
			Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Manager.CalcMD5("abc.txt", true));
		}
	}

	[Fact]
	public void MD5Manager_GenerateDeleteList_QueuesMatchingFilesWhoseNameTheListLacks()
	{
		using (TempFolder folder = new TempFolder())
		{
			foreach (string dir in new[] { "Hex_Data/Mono/etc/mono", "Data/Characters", "Data/Icons", "Data/Keeps", "Data/Localization", "Data/Sets" })
			{
				Directory.CreateDirectory(dir);
			}
			// Data/Sets/keep.card is absent from the list but shares its file name with the listed
			// Data/keep.card, so it is kept. notes.txt is not a .card file and is left alone.
			foreach (string file in new[] { "Data/keep.card", "Data/Sets/keep.card", "Data/old.card", "Data/notes.txt", "Data/Icons/icon.png", "Data/Icons/stale.png" })
			{
				File.WriteAllText(file, file);
			}
			File.WriteAllLines("list.txt", new[] { "Data/keep.card,1", "Data/Icons/icon.png,2" });
			MD5Manager list = new MD5Manager();
			list.SetFile("list.txt");
			// Results are full paths, sorted here because the returned order is not fixed.
			Assert.Equal(new[] { "Data/Icons/stale.png", "Data/old.card" }.Select(f => folder.Path + f), list.GenerateDeleteList().OrderBy(f => f));
			Directory.Delete("Data/Keeps");
			Assert.Throws<DirectoryNotFoundException>(() => list.GenerateDeleteList());
		}
	}

	[Fact]
	public void PathUtil_RelativePathTo()
	{
		Assert.Equal("Data/a.txt", PathUtil.RelativePathTo("/game/", "/game/Data/a.txt"));
		// A base without a trailing slash still counts "x" as a folder to climb out of, and GAME
		// matches game regardless of case.
		Assert.Equal("../Data/a.txt", PathUtil.RelativePathTo("/game/x", "/GAME/Data/a.txt"));
		// With no shared root, the target comes back unchanged.
		Assert.Equal("other/a.txt", PathUtil.RelativePathTo("game", "other/a.txt"));
	}

	[Fact]
	public void PatchManager_AsLocal_RefusesAPathOutsideTheFolder()
	{
		using (TempFolder folder = new TempFolder())
		{
			PatchManager manager = new PatchManager(folder.Path + "game/", false, () => true);
			MethodInfo asLocal = typeof(PatchManager).GetMethod("AsLocal", BindingFlags.Instance | BindingFlags.NonPublic);
			Assert.Equal(folder.Path + "game/Data/a.txt", asLocal.Invoke(manager, new object[] { "Data/a.txt" }));
			// "../game2" shares the text prefix "game", so the check must compare whole folders,
			// not string prefixes.
			foreach (string outside in new[] { "../a.txt", "../game2/a.txt" })
			{
				Assert.IsType<IOException>(Assert.Throws<TargetInvocationException>(() => asLocal.Invoke(manager, new object[] { outside })).InnerException);
			}
		}
	}

	[Fact]
	public void UpdatePatcher_SkipsAnEntryOutsideTheFolder_AndReplacesALeftOldCopy()
	{
		using (TempFolder folder = new TempFolder())
		{
			Directory.CreateDirectory("game");
			// UpdatePatcher works in the current directory, so the test moves into game first.
			Environment.CurrentDirectory = folder.Path + "game";
			File.WriteAllLines("HexPatch.txt.new", new[] { "../outside.txt,1", "/inside.txt,2", "sub/inside.txt,3" });
			// A .new file exists outside, so only the skip keeps ../outside.txt from appearing.
			File.WriteAllText("../outside.txt.new", "new");
			Directory.CreateDirectory("sub");
			foreach (string inside in new[] { "inside.txt", "sub/inside.txt" })
			{
				File.WriteAllText(inside + ".new", "new");
				File.WriteAllText(inside, "old");
			}
			// The cleanup removes .old files from the top folder only: one in a subfolder is left from an earlier update.
			File.WriteAllText("sub/inside.txt.old", "older");
			// Each listed file gets its old copy moved to .old and its .new moved into place. The
			// leading "/" on "/inside.txt" is dropped.
			typeof(StartupScreen).GetMethod("UpdatePatcher", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
			Assert.False(File.Exists("../outside.txt"));
			Assert.Equal(new[] { "new", "old" }, new[] { File.ReadAllText("inside.txt"), File.ReadAllText("inside.txt.old") });
			Assert.Equal(new[] { "new", "old" }, new[] { File.ReadAllText("sub/inside.txt"), File.ReadAllText("sub/inside.txt.old") });
			Assert.True(File.Exists("HexPatch.txt"));
		}
	}

	[Fact]
	public void FTPClient_DownloadFile_FailsOnAFileLargerThanTheBuffer()
	{
		using (Game game = new Game())
		{
			game.Serve();
			byte[] buffer = FTPClient.inBuf;
			// The buffer is static and shared, so it is put back in finally even if an assert
			// fails.
			FTPClient.inBuf = new byte[16];
			try
			{
				string error;
				// The published base.card has 17 bytes.
				Assert.False(new FTPClient().DownloadFile("/patch/v1/Data/base.card", game.In("base.card"), out error, "http://127.0.0.1:8765", null));
				// A failed download leaves no partial file behind.
				Assert.False(File.Exists(game.In("base.card")));
			}
			finally
			{
				FTPClient.inBuf = buffer;
			}
		}
	}
}
