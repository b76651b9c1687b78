/*
 * Runs the launcher end to end: each test builds a fresh Game folder and changes the served copy
 * or the game files before Start, so the first run sees them. It then types input lines and waits
 * for printed widget states. WaitFor moves past each match, so a test's waits must appear in that
 * order unless anywhere is set. Start clears the printed lines, so a second Start waits only on
 * the new run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>
/// One test a job: the launcher run as a process in a game folder made from the sample, against the
/// patch server's stand-in, read through its printed screen.
/// </summary>
public class JobTests
{
	[Fact]
	public void Start_Patching_Play_ThroughTheStartScript()
	{
		using (Game game = new Game())
		{
			// The final assert expects only Volume=5 kept from these lines, with a Language=en-US
			// line added.
			File.WriteAllText(game.In("player.ini"), "Volume=5\nSubtitleLanguage=fr\nlanguage=fr\n");
			try
			{
				// No Serve here: bash runs the start script with the game folder, and the first
				// wait allows 60 seconds.
				game.Start("bash", $"'{Game.Root}/stubs/start' '{game.Folder}'");
				game.WaitFor("^InfoTextUpper: Starting up...$", 60);
				game.WaitFor("^InfoTextUpper: Downloading: +[0-7] of +8 ");
				game.WaitFor("^InfoTextLower: Patching complete. Ready to play.$");
				game.WaitFor("^PlayButton: takes clicks$");
				game.WaitFor("^RepairInstallationButton: takes clicks$");
				// Searched from the first line, as the notes may print before the waits above; the
				// doubled backslashes match the literal \n that Print writes for a line break.
				game.WaitFor("^PatchNotesLabel: Patch notes for the sample game\\\\nVersion v1", 5, true);
				game.Type("click PlayButton");
				game.Exits();
			}
			finally
			{
				// Dispose kills only the processes Game started, so any http.server left on port
				// 8765 is killed here; || true keeps a no-match status from failing Shell.
				Game.Shell("pkill -f 'http[.]server 8765' || true");
			}
			Assert.Equal(new[] { "Volume=5", "Language=en-US" }, File.ReadAllLines(game.In("player.ini")));
			Assert.Equal("HEX.exe ran with: ", File.ReadAllText(game.In("ran.log")).TrimEnd('\n'));
			Assert.True(File.Exists(game.In("UpToDate.txt")));
		}
	}

	[Fact]
	public void PatchNotes_ShowTheErrorWhenTheAnnounceTextFails()
	{
		using (Game game = new Game())
		{
			// With the announce text gone, http.server answers 404, and the label must show that
			// code.
			File.Delete(Path.Combine(game.Served, "announce/en-US.txt"));
			game.Serve().Start();
			game.WaitFor("^PatchNotesLabel: .*404");
		}
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void GamePatching_FetchesWhatDiffers_GzFallback_IgnoreMe_DeletesObsolete(bool trueMd5)
	{
		using (Game game = new Game())
		{
			string published = Path.Combine(game.Served, "patch/v1/");
			// Run twice: without md5 the published list keeps its hashes; with md5=true each line
			// becomes the name plus TrueMd5's hex.
			if (trueMd5)
			{
				File.AppendAllText(game.In("patch.ini"), "md5=true\n");
				File.WriteAllLines(published + "filelist.txt", File.ReadAllLines(published + "filelist.txt").Select(l => l.Split(',')[0]).Select(name => name + "," + TrueMd5(published + name)));
			}
			// keep.txt is listed in IgnoreMe.txt, so it must keep its own text and is left out of
			// the locallist check.
			Directory.CreateDirectory(game.In("Data/Keeps"));
			File.WriteAllText(game.In("Data/Keeps/keep.txt"), "my own keep");
			File.WriteAllText(game.In("IgnoreMe.txt"), "Data/Keeps/keep.txt\n");
			// An exact copy with an old write time; the unchanged time shows that a file whose
			// content matches is not fetched again.
			File.Copy(published + "Data/base.card", game.In("Data/base.card"));
			File.SetLastWriteTime(game.In("Data/base.card"), new DateTime(2001, 1, 1));
			game.Serve().Start();
			game.WaitFor("^InfoTextLower: Patching complete");
			Assert.Equal("my own keep", File.ReadAllText(game.In("Data/Keeps/keep.txt")));
			Assert.Equal(new DateTime(2001, 1, 1), File.GetLastWriteTime(game.In("Data/base.card")));
			// en.xml must be the published .gz unzipped, with no .gz left.
			Assert.Equal(Unzipped(published + "Data/Localization/en.xml.gz"), File.ReadAllText(game.In("Data/Localization/en.xml")));
			Assert.False(File.Exists(game.In("Data/Localization/en.xml.gz")));
			Assert.False(File.Exists(game.In("Data/old.card")));
			string[] publishedList = File.ReadAllLines(published + "filelist.txt");
			Assert.Empty(publishedList.Where(l => !l.StartsWith("Data/Keeps/")).Except(File.ReadAllLines(game.In("locallist.txt"))));
		}
	}

	[Fact]
	public void Progress_ShowsMethodCountsBarsPercentAndTimeLeft()
	{
		using (Game game = new Game())
		{
			string published = Path.Combine(game.Served, "patch/v1/");
			// 150 extra files, hashed with MD5Manager.CalcMD5, bring the 8 downloads of the sample
			// list to 158.
			for (int i = 0; i < 150; i++)
			{
				File.WriteAllText(published + $"Data/Keeps/k{i}.txt", $"keep {i}");
				File.AppendAllText(published + "filelist.txt", $"Data/Keeps/k{i}.txt,{MD5Manager.CalcMD5(published + $"Data/Keeps/k{i}.txt", false)}\n");
			}
			game.Serve().Start();
			// Counts 1 to 149 of 158 with a percent, as in "Downloading:  42 of 158  ( 26.6 %)".
			game.WaitFor("^InfoTextUpper: Downloading: +([1-9]|[1-9][0-9]|1[0-4][0-9]) of +158  \\( *[0-9.]+ ?%\\)$");
			game.WaitFor("^ProgressBar: 0\\.[0-9]+$");
			// As in "12.34% time left 00:05 ", trailing space included; anywhere is set since this
			// may print before the bar line.
			game.WaitFor("^FileProgText: [0-9]+\\.[0-9]{2}% time left [0-9]{2}:[0-9]{2} $", 5, true);
			game.WaitFor("^InfoTextLower: Patching complete", 60);
			game.WaitFor("^PlayButton: takes clicks$");
		}
	}

	[Fact]
	public void Failure_ShowsUpdateFailedWithTheReason_ThenTriesAgain()
	{
		using (Game game = new Game())
		{
			// No Serve, so nothing answers on the port and the file list cannot be downloaded.
			File.AppendAllText(game.In("patch.ini"), "selfpatch=false\n");
			game.Start();
			game.WaitFor("^InfoTextUpper: Update failed$", 90);
			// Times the gap between the failure line and the restart line.
			System.Diagnostics.Stopwatch shown = System.Diagnostics.Stopwatch.StartNew();
			game.WaitFor("^InfoTextLower: The file list could not be downloaded.$");
			game.WaitFor("^InfoTextUpper: Starting up...$");
			// The failure stays readable for a while before the new try.
			Assert.True(shown.Elapsed.TotalSeconds > 4);
			game.WaitFor("^InfoTextLower: filelist.txt");
		}
	}

	[Fact]
	public void DiskFull_ShowsTheMessageWhenADownloadFailsForWantOfSpace()
	{
		using (Game game = new Game())
		{
			// A full filesystem for the game's data; mounting needs root, as CI has.
			Game.Shell($"mount -t tmpfs -o size=16k tmpfs '{game.In("Data")}' && (dd if=/dev/zero of='{game.In("Data/fill")}' bs=1k 2>/dev/null || true)");
			try
			{
				game.Serve().Start();
				game.WaitFor("^DiskFullMessage: hidden$");
				game.WaitFor("^DiskFullMessage: shown$", 30);
			}
			finally
			{
				// A lazy unmount detaches the tmpfs even while busy, so Dispose can delete the
				// folder.
				Game.Shell($"umount -l '{game.In("Data")}'");
			}
		}
	}

	[Fact]
	public void RepairInstallation_FetchesADamagedFileAgain_AndAFailedRepairShowsTheFailure()
	{
		using (Game game = new Game())
		{
			game.Serve().Start();
			game.WaitFor("^RepairInstallationButton: takes clicks$");
			// Damaged only after Repair takes clicks, so it is the repair that must fetch it
			// again.
			File.WriteAllText(game.In("Data/base.card"), "damaged");
			game.Type("click RepairInstallationButton");
			string served = Path.Combine(game.Served, "patch/v1/Data/base.card");
			string published = File.ReadAllText(served);
			Assert.True(game.Eventually(() => File.ReadAllText(game.In("Data/base.card")) == published));
			// Play and Repair take no clicks while a repair runs, and a repair that fails is not shown as complete.
			game.WaitFor("^RepairInstallationButton: takes no clicks$");
			game.WaitFor("^RepairInstallationButton: takes clicks$");
			File.WriteAllText(game.In("Data/base.card"), "damaged");
			// With the served file deleted, the second repair's fetch gets a 404.
			File.Delete(served);
			game.Type("click RepairInstallationButton");
			game.WaitFor("^PlayButton: takes no clicks$");
			game.WaitFor("^InfoTextUpper: Update failed$", 60);
		}
	}

	[Fact]
	public void PatchDetails_OpensTheNotesPageForTheLanguage_AndClose_Quits()
	{
		using (Game game = new Game())
		{
			game.Serve().Start();
			game.WaitFor("^Language_Label: English$");
			game.Type("click PatchDetailsButton");
			game.WaitFor("^OpenURL: http://127.0.0.1:8765/notes/en-US.html$");
			// select skips the collider check and sets the popup value, which sends
			// OnLanguageChange; the next URL must use de-DE.
			game.Type("select Deutsch");
			game.Type("click PatchDetailsButton");
			game.WaitFor("^OpenURL: http://127.0.0.1:8765/notes/de-DE.html$");
			game.Type("click CloseButton");
			game.Exits();
		}
	}

	[Fact]
	public void LanguageChange_RelabelsReloadsNotes_AndTheNextStartRestoresIt()
	{
		using (Game game = new Game())
		{
			game.Serve().Start();
			game.WaitFor("^PatchNotesLabel: Patch notes for the sample game");
			game.Type("select Deutsch");
			game.WaitFor("^PlayButtonText: Spielen$");
			game.WaitFor("^Language_Label: Deutsch$");
			game.WaitFor("^PatchNotesLabel: Patch-Notizen zum Beispielspiel");
			game.Type("click CloseButton");
			game.Exits();
			// A second run in the same folder must bring German back with no select typed.
			game.Start();
			game.WaitFor("^PlayButtonText: Spielen$");
			game.WaitFor("^Language_Label: Deutsch$");
			game.WaitFor("^InfoTextLower: Aktualisierung abgeschlossen");
		}
	}

	[Fact]
	public void Scrolling_StepsWithinBounds_AndRepeatsWhileHeld()
	{
		using (Game game = new Game())
		{
			game.Serve().Start();
			game.WaitFor("^PatchNotesLabel: Patch notes");
			game.Type("press ScrollDownButton");
			// One press down moves the label by 0.0575; one press up returns it to 0.0000.
			game.WaitFor("^PatchNotesLabel y: 0.0575$");
			game.Type("press ScrollUpButton");
			game.WaitFor("^PatchNotesLabel y: 0.0000$");
			game.Type("press ScrollUpButton");
			for (int i = 0; i < 10; i++)
			{
				game.Type("press ScrollDownButton");
			}
			Thread.Sleep(500);
			// 13 lines, 6 of them shown: at most 7 steps down, and never above the start.
			float bottom = game.NotesPositions().Max();
			// 7 steps of 0.0575 give 0.4025, the top of the range; 6 give 0.345, just above 0.34.
			Assert.InRange(bottom, 0.34f, 0.4026f);
			// Held, one press goes on stepping up, back to the start at most.
			game.Type("press ScrollButton");
			// ScrollButton's amount is negated in the scene, so holding it steps up until the
			// release.
			Thread.Sleep(1500);
			game.Type("release ScrollButton");
			Thread.Sleep(200);
			Assert.InRange(game.NotesPositions().Last(), 0f, 0.0576f);
			Assert.True(game.NotesPositions().Min() >= 0f);
		}
	}

	[Fact]
	public void PatcherSelfUpdate_InstallsPatcherFilesAndRestarts_ThenTheNextStartCleansUp()
	{
		using (Game game = new Game())
		{
			string patcher = Path.Combine(game.Served, "patch/patcher/");
			File.Delete(game.In("HexPatch.txt"));
			// A patcher file that cannot be downloaded fails the update, with no restart; the new try gets it.
			File.Move(patcher + "patcher-notes.txt", patcher + "patcher-notes.away");
			game.Serve().Start();
			game.WaitFor("^InfoTextLower: The patcher could not be updated.$", 60);
			Assert.False(File.Exists(game.In("ran.log")));
			File.Move(patcher + "patcher-notes.away", patcher + "patcher-notes.txt");
			// No click is typed: once the file is back, the new try must install the patcher files
			// and quit by itself.
			game.Exits();
			Assert.Equal(File.ReadAllText(patcher + "HexPatch.txt"), File.ReadAllText(game.In("HexPatch.txt")));
			Assert.Equal(File.ReadAllText(patcher + "patcher-notes.txt"), File.ReadAllText(game.In("patcher-notes.txt")));
			Assert.True(File.Exists(game.In("patcher.cfg.old")));
			Assert.Equal("HexPatch.exe ran with: -popupwindow wait\n", File.ReadAllText(game.In("ran.log")));
			// The next start must remove every *.old file and, with ran.log unchanged, not run the
			// patcher again.
			game.Start();
			game.WaitFor("^InfoTextLower: Patching complete");
			Assert.Empty(Directory.GetFiles(game.Folder, "*.old"));
			Assert.Equal("HexPatch.exe ran with: -popupwindow wait\n", File.ReadAllText(game.In("ran.log")));
		}
	}

	[Fact]
	public void RenderToTexture_DrawsIntoANewTextureOfTheSize_AndRestoresTheTarget()
	{
		// A known target is made active, so Assert.Same can show that Do puts it back.
		RenderTexture previous = new RenderTexture();
		RenderTexture.active = previous;
		Texture2D texture = RenderToTexture.Do(new Material { passCount = 2 }, 64);
		Assert.Equal(new[] { 64, 64, 1 }, new[] { texture.width, texture.height, texture.anisoLevel });
		Assert.Equal(FilterMode.Bilinear, texture.filterMode);
		Assert.Equal(TextureWrapMode.Clamp, texture.wrapMode);
		Assert.Same(previous, RenderTexture.active);
	}

	/// <summary>
	/// Lowercase hex MD5 of the file or, where only the .gz is published, of the UTF-8 bytes of its
	/// unzipped text.
	/// </summary>
	private static string TrueMd5(string file)
	{
		using (var md5 = System.Security.Cryptography.MD5.Create())
		{
			byte[] data = File.Exists(file) ? File.ReadAllBytes(file) : System.Text.Encoding.UTF8.GetBytes(Unzipped(file + ".gz"));
			return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
		}
	}

	private static string Unzipped(string file)
	{
		// The framework's GZipStream from System.IO.Compression, read to the end as text.
		using (StreamReader reader = new StreamReader(new GZipStream(File.OpenRead(file), CompressionMode.Decompress)))
		{
			return reader.ReadToEnd();
		}
	}
}
