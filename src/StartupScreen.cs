/*
 * Runs a Unity launcher screen that brings an install up to date on a worker thread and only then
 * lets the user start the game or repair it. Awake reads language pairs and two URL templates from
 * patch.ini in the root folder, and Start binds the UI, greys the buttons and begins loading patch
 * notes. OnGUI queues a run when the thread is unstarted, Update starts it, and DoPatching on the
 * worker thread creates a PatchManager, tries a self-update, then polls CreateDiffs and Advance.
 * The two threads share only static fields (PatchManager, bPatchingComplete, bForceStop, Reason,
 * bNeedsHEXRestart), which the main thread reads every frame to draw progress, show errors or
 * restart the patcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using UnityEngine;

using Debug = UnityEngine.Debug;	// Because we're using two namespaces, we have to be explicit on which we want to use

public class StartupScreen : UnityEngine.MonoBehaviour
{
	/// <summary>
	/// Localization key for the latest failure, written by the worker before it stops; OnGUI and
	/// ReinitializeText show it below the Update_Failed heading.
	/// </summary>
	private static		 string					Reason;
	public static		 string					PatchingPath	= string.Empty;					// The path in which we want to use patching (usually the temp folder)
	public static		 bool					isDebugBuild	= false;						// Is this a debug build?
	public static		 string					AppName			= "Hex.app";					// name of the app to execute depending on platform and build type
	private static		 PatchManager			PatchManager	= null;							// Current Patch Manager
	/// <summary>
	/// A Thread can be started only once, so Update swaps in a new instance after each run ends;
	/// DoPatching receives fullCheck as its boxed parameter.
	/// </summary>
	private              Thread					PatchThread		= new Thread(new ParameterizedThreadStart(DoPatching));	// Next Patching thread to use
	private static       bool					bPatchingComplete = false;						// All patching is complete, or there was nothing to do
	private static       bool					bForceStop  	= false;						// Forcefully stop execution
	private static       bool					bNeedsHEXRestart= false;						// Hex needs to be relaunched in order to properly register new files, etc
	/// <summary>
	/// Set by OnGUI or the repair button and consumed by the next Update, which is where the thread
	/// is actually started.
	/// </summary>
	private				 bool					startThread		= false;					    
	/// <summary>
	/// True only for runs queued by OnRepairInstallationClick; the worker copies it into
	/// bForceConsistencyCheck, and Update resets it once handed over.
	/// </summary>
	private				 bool					fullCheck		= false;
	private				 float					RetryTime		= 0f;						// A failed run is tried again from this time on, so that its message can be read
	/// <summary>
	/// Holds the code half of a language pair; OnPlayHex writes it to player.ini and
	/// OnLanguageChange pushes it into Localization.
	/// </summary>
	public static		 string					m_Language		= "en-US";
	/// <summary>
	/// Maps lowercased display names to language codes; for example the line
	/// "languagepair=English:en-US" adds key "english" with value "en-US" and popup item "English".
	/// </summary>
	public static		 Dictionary<string,string> languagePairs = new Dictionary<string,string>();
	/// <summary>
	/// Set at the end of Start; OnLanguageChange saves the choice to PlayerPrefs only after this,
	/// so calls during setup leave the stored Selected_Language alone.
	/// </summary>
	private				 bool					isInitialized	= false;
	
	// GUI Labels, etc
	
	public UILabel  m_InfoTextUpper;
	public UILabel  m_InfoTextLower;
	public UILabel	m_FileProgText;
	public UISlider m_ProgressBar;
	public UISlider m_ProgressBarFile;
	public GameObject m_PlayButton;
	public GameObject m_RepairInstallationButton;
	public UILabel	m_PlayButtonText;
	public UILabel	m_RepairInstallationButtonText;
	public UILabel	m_PatchNotesButtonText;
	public UITextList 	m_PatchNotesText;
	public UIPopupList 	m_LanguagePopup;
	public UILabel 		m_LanguageLabel;
	public UILabel 		m_GameReleaseStatusLabel;
	/// <summary>
	/// Hidden in Awake and shown by Update once PatchManager reports DiskFull; nothing in this
	/// class hides it again.
	/// </summary>
	public GameObject 	m_DiskFull;
	
	// URLS
	private string m_PatchAnnounceURL = null;
	/// <summary>
	/// Both URLs are format strings whose {0} becomes Localization.language; they stay null unless
	/// patch.ini supplies them.
	/// </summary>
	private string m_PatchNotesPageURL = null;
	
	// Awake to validate data is proper
	private void Awake()
	{
		// Make sure DiskFullMessage isn't up
		m_DiskFull.SetActive(false);
        
		// Check for a configuration on how to patch
		if (File.Exists(CalcRootFolder() + "patch.ini"))
		{
			// The dictionary is static and Add throws on repeated keys, so it is emptied before
			// each read.
			languagePairs.Clear();
			using(StreamReader FileReader = new StreamReader(CalcRootFolder() + "patch.ini"))
			{
				while (!FileReader.EndOfStream)
				{
					string theLine = FileReader.ReadLine();
					// Keys are matched as case-insensitive prefixes; the value is the text between
					// the first '=' and any second '='.
					if (theLine.ToLower().StartsWith("languagepair"))
					{
						// A line without '=' or ':', or a repeated name, throws and is skipped;
						// because the dictionary Add comes first, a skipped pair never reaches the
						// popup.
						try
						{
							theLine = theLine.Split(new char[] { '=' })[1];
							string[] parts = theLine.Split(new char[] { ':' });
							languagePairs.Add(parts[0].ToLower(),parts[1]);
							m_LanguagePopup.items.Add(parts[0]);
						}
						catch (Exception)
						{
						}
					}
					else if (theLine.ToLower().StartsWith("patchannounce"))
					{
						// Not wrapped like language pairs: a patchannounce line with no '=' throws
						// out of Awake.
						m_PatchAnnounceURL = theLine.Split(new char[] { '=' })[1];
					}
					else if (theLine.ToLower().StartsWith("patchnotes"))
					{
						m_PatchNotesPageURL = theLine.Split(new char[] { '=' })[1];
					}
				}
				
				// The first popup item becomes the default and must have a matching pair; Start
				// may then replace it with the saved choice. Awake runs before Start, so
				// m_LanguagePopup must already be assigned here.
				m_LanguagePopup.value = m_LanguagePopup.items[0];
				m_Language = languagePairs[m_LanguagePopup.value.ToLower()];
			}
		}
	}
	
	
	
	
	
    // Use this for initialization
    private void Start()
    {
		// The launcher always runs windowed at 1024x512.
		Screen.SetResolution(1024,512,false);
        isDebugBuild = Debug.isDebugBuild;
        if ( isDebugBuild )
        {
            AppName = "HexQA.app";
        }
        // Set before any run can begin, since the first run is only queued from OnGUI.
        PatchingPath = CalcRootFolder();
        
		// Each reference left empty is found by its GameObject name; if the object is missing,
		// Find returns null and the GetComponent call throws.
		if (m_InfoTextUpper == null)
		{
			m_InfoTextUpper = GameObject.Find("InfoTextUpper").GetComponent<UILabel>();
		}
		if (m_InfoTextLower == null)
		{
			m_InfoTextLower = GameObject.Find("InfoTextLower").GetComponent<UILabel>();
		}
		if (m_ProgressBar == null)
		{
			m_ProgressBar = GameObject.Find("ProgressBar").GetComponent<UISlider>();
		}
		if (m_ProgressBarFile == null)
		{
			m_ProgressBarFile = GameObject.Find("ProgressBarFile").GetComponent<UISlider>();
		}
		if (m_FileProgText == null)
		{
			m_FileProgText = GameObject.Find("FileProgText").GetComponent<UILabel>();
		}
		if (m_PlayButton == null)
		{
			m_PlayButton = GameObject.Find("PlayButton");
		}
		if (m_RepairInstallationButton == null)
		{
			m_RepairInstallationButton = GameObject.Find("RepairInstallationButton");
		}
		if (m_PlayButtonText == null)
		{
			m_PlayButtonText = GameObject.Find("PlayButtonText").GetComponent<UILabel>();
		}
		if (m_PatchNotesButtonText == null)
		{
			m_PatchNotesButtonText = GameObject.Find("Label_Patch_Details").GetComponent<UILabel>();
		}
		if (m_RepairInstallationButtonText == null)
		{
			m_RepairInstallationButtonText = GameObject.Find("RepairInstallationButtonText").GetComponent<UILabel>();
		}
		if (m_LanguagePopup == null)
		{
			m_LanguagePopup = GameObject.Find("Language_Dropdown").GetComponent<UIPopupList>();
		}
		if (m_LanguageLabel == null)
		{
			m_LanguageLabel = GameObject.Find("Language_Label").GetComponent<UILabel>();
		}
		if (m_GameReleaseStatusLabel == null)
		{
			m_GameReleaseStatusLabel = GameObject.Find("Label_Closed_Beta").GetComponent<UILabel>();
		}
        
        m_InfoTextUpper.text = string.Empty;
        m_InfoTextLower.text = string.Empty;
        SetProgress( 0 );
		
		// Both buttons stay grey and unclickable until OnGUI sees bPatchingComplete.
		DisablePlayButton();
		DisableRepairInstallationButton();
		
		//Load Patch notes into the display
		StartCoroutine(LoadPatchNotes());
		
		// Was it set to something before?
		if (PlayerPrefs.HasKey("Selected_Language") && m_LanguagePopup.items.Contains(PlayerPrefs.GetString("Selected_Language")))
		{
			m_LanguagePopup.value = PlayerPrefs.GetString("Selected_Language");
			m_Language = languagePairs[m_LanguagePopup.value.ToLower()];
		}
		
		isInitialized = true;
    }
    
    // Update is called once per frame
    private void Update()
    {
        if (startThread)
        {
            startThread = false;
            bForceStop = false;
            // A run, a repair too, starts over: Play and Repair take clicks again only once it completes.
            bPatchingComplete = false;
            DisablePlayButton();
            DisableRepairInstallationButton();
            // The bool is boxed here and unboxed in DoPatching; fullCheck is cleared right after
            // so a later automatic retry does a normal run.
            PatchThread.Start(fullCheck);
			fullCheck = false;
        }
        // Any run that ends without setting bPatchingComplete, including a failed one, leaves a
        // fresh Unstarted thread here. OnGUI queues another run once 5 seconds have passed.
        if ( PatchThread.ThreadState == System.Threading.ThreadState.Aborted || PatchThread.ThreadState == System.Threading.ThreadState.Stopped )
        {
            PatchThread = new Thread(new ParameterizedThreadStart(DoPatching));
            // Clearing the manager sends OnGUI into the branch that can queue the next run.
            PatchManager = null;
            RetryTime = Time.time + 5f;
        }
        
        // Launches HexPatch.exe and quits. The flag is cleared first, so that the patcher starts
        // once even where quitting is deferred.
        if ( bNeedsHEXRestart )
        {
            bNeedsHEXRestart = false;
            StartHEXForRestart();
        }
        
        // Check to see if disk is full
		if (PatchManager != null && PatchManager.DiskFull)
		{
			m_DiskFull.SetActive(true);
		}

    }
    
    private void Quit()
    {
        Application.Quit();
    }
    
    // Unity's equivalent of the window proc?
    private void OnGUI()
    {
        PatchManager PatchManager = StartupScreen.PatchManager;	// Read once: the worker may clear it meanwhile
        if ( PatchManager != null )
        {
            m_InfoTextLower.text = PatchManager.CurrentFile;
            if ( PatchManager.FilesToGo > 0 )
            {
                // P1 multiplies by 100; with FilesHandled 3 and FilesToGo 12 the line reads
                // "<method>:      3 <of>     12  (25.0%)", and the bar is set to 0.25.
                m_InfoTextUpper.text = string.Format("{0}: {1,6:d} {4} {2,6:d}  ({3,5:P1})", Localization.Get(PatchManager.CurrentFileMethod), PatchManager.FilesHandled, PatchManager.FilesToGo, (float)PatchManager.FilesHandled / (float)PatchManager.FilesToGo, Localization.Get("file_of")); 
                SetProgress((float)PatchManager.FilesHandled / (float)PatchManager.FilesToGo);
				
				SetFileProgress(PatchManager.LastFileProgress);
				// Splits the remaining seconds into minutes and seconds; for example 125 gives
				// minutes 2 and seconds 5, shown as "02:05".
				float minutes = (float)System.Math.Floor(PatchManager.LastFileEstDoneSec / 60.0f);
				float seconds = PatchManager.LastFileEstDoneSec - ( minutes * 60.0f );
				m_FileProgText.text = string.Format("{0:0.00}% {3} {1:#00}:{2:00} ",PatchManager.LastFileProgress * 100.0f,minutes,(int)seconds,Localization.Get("estimated_time"));
				
				
            }
            else
            {
				m_FileProgText.text = string.Empty;
				SetFileProgress(0.0f);
            }
        }
        else
        {
			// Start the patch thread if it has not been started yet, or again after a failed run
            if ( PatchThread.ThreadState == System.Threading.ThreadState.Unstarted && !bPatchingComplete && Time.time >= RetryTime )
            {
				fullCheck = false;
                startThread = true;
            }
            // bPatchingComplete stays true until Update starts another run, so the buttons are
            // enabled again every frame until then.
            if (bPatchingComplete)
            {
                m_InfoTextUpper.text = string.Empty;
                m_InfoTextLower.text = Localization.Get("Patching_Complete");
                m_ProgressBar.value = 1;
				m_FileProgText.text = string.Empty;
				m_ProgressBarFile.value = 1;
                // display play button here
				EnablePlayButton();
				EnableRepairInstallationButton();
            }
            else if ( bForceStop )
            {
                m_InfoTextUpper.text = Localization.Get("Update_Failed");
                m_InfoTextLower.text = Localization.Get(Reason);
            }
            else if(PatchManager != null && !String.IsNullOrEmpty(PatchManager.CurrentState))
            {
                m_InfoTextUpper.text = Localization.Get(PatchManager.CurrentState);
            }
            else
            {
                m_InfoTextUpper.text = Localization.Get("Starting_Up");
            }
        }
    }
    
    /// <summary>
    /// Returns the install root, which is the parent of the data folder on standalone players, the
    /// data folder itself on the macOS player, and a build output folder in the editors. Every path
    /// passed in ends with '/', and callers append file names directly to the result.
    /// </summary>
    public static string CalcRootFolder()
    {
        string RootFolder = Path.GetFullPath(Application.dataPath + "/../");
        if ( Application.platform == RuntimePlatform.OSXPlayer )
        {
            RootFolder = Path.GetFullPath (Application.dataPath + "/./");
        }
        
        else if ( Application.platform == RuntimePlatform.OSXEditor )
        {
            RootFolder = Path.GetFullPath ( Application.dataPath + "/../../../Build/OSX/Hex.app/Contents/" );
        }
        
        else if ( Application.platform == RuntimePlatform.WindowsEditor )
        {
            
            RootFolder = Path.GetFullPath ( Application.dataPath + "/../../../../Build/Win32/" );
        }
        
        return RootFolder;
    }
    
    /// <summary>
    /// Nothing in this class sets it to false; PatchManager gets EditorRunning as a callback, and
    /// the worker loops check it each pass.
    /// </summary>
    private static bool _EditorIsRunning = true;
    
    private static bool EditorRunning() { return _EditorIsRunning; }
    
    
    /// <summary>
    /// Runs on the worker thread and reports only through static fields; param is the boxed
    /// fullCheck. Every exit leaves the thread Stopped, and Update then prepares the next thread.
    /// </summary>
    static void DoPatching(System.Object param)
    {
        #region DoPatching
        // Published at once, so OnGUI starts drawing this manager's progress on the next frame.
        PatchManager = new PatchManager(PatchingPath, isDebugBuild, EditorRunning);
        
        PatchManager.SelfUpdate TryUpdateStatus = PatchManager.SelfUpdate.Uninitilized;
        PatchManager.bForceConsistencyCheck = (bool)param;
        // Check for old patcher files and just go ahead and remove them
        CleanupOldPatcher();
        
        // Check for patcher updates
        TryUpdateStatus = PatchManager.TryUpdateSelf();
        
        if ( TryUpdateStatus == PatchManager.SelfUpdate.Error )
        {
            bForceStop = true;
            Reason = "Error Updating HEXPatch";
            
            return;
        }
        // If we just downloaded, update the patchers files
        else if ( TryUpdateStatus == PatchManager.SelfUpdate.DownloadSuccess )
        {
            try
            {
                UpdatePatcher();
            }
            catch (Exception ex)
            {
                Debug.LogException( ex );
            }
            
            bNeedsHEXRestart = true;
            return;
        }
        
        int i;
        // CreateDiffs is polled until it stops returning a negative value. StatusError means error,
        // StatusUpToDate that there is nothing to patch, and a positive value goes on to the Advance
        // loop. After a StatusError break, bForceStop is already true, so the Advance loop and the
        // completion block below are both skipped.
        while ( (i = PatchManager.CreateDiffs()) < 0 && EditorRunning() )
        {
            if ( i == PatchManager.StatusError )
            {
                bForceStop = true;
                Reason = PatchManager.CurrentState;
                break;
            }
        }
        // Up to date: completion is reported and the manager cleared without running Advance.
        if ( i == PatchManager.StatusUpToDate )
        {
            bPatchingComplete = true;
            PatchManager = null;
            return;
        }
        PatchManager.UpdateStatus status = PatchManager.UpdateStatus.Start;
        while (!bForceStop && status != PatchManager.UpdateStatus.Done && EditorRunning())
        {
            status = PatchManager.Advance();
            
            if ( status == PatchManager.UpdateStatus.Error )
            {
                bForceStop = true;
                Reason = PatchManager.CurrentState;
                break;
            }
            // Finished updating
            else if ( status == PatchManager.UpdateStatus.Done )
            {
                break;
            }
        }
        // Reached after Done, or when EditorRunning turns false; clearing the manager lets OnGUI
        // show completion and enable the buttons.
        if ( !bForceStop )
        {
            bPatchingComplete = true;
			PatchManager = null;
        }
        #endregion
    }
    
    /// <summary>
    /// Swaps a downloaded patcher into place. HexPatch.txt.new has one "path,value" line per file,
    /// and only the path is used; for example "/Data/a.dll,x" moves root/Data/a.dll.new onto
    /// root/Data/a.dll. A line without exactly one comma, or a repeated path, throws before any
    /// file is moved. The list file itself is added last, so it is replaced after the files it
    /// names.
    /// </summary>
    static void UpdatePatcher()
    {
        if ( !File.Exists(CalcRootFolder() + "HexPatch.txt.new") )
        {
            return;
        }
        
        Dictionary<string, string> patcherListDict = new Dictionary<string, string>();
        
        TextReader reader = new StreamReader(File.OpenRead(CalcRootFolder() + "HexPatch.txt.new"));
        string line;

        while((line = reader.ReadLine()) != null)
        {
            string[] split = line.Split(',');
            if(split.Length != 2)
            {
                throw new UnityException("Line format failed");
            }
            if (split[0].StartsWith("/"))
            {
                split[0] = split[0].Remove(0, 1);
            }
            patcherListDict.Add(split[0], split[1]);
        }
        reader.Close();
        List<string> patcherList = new List<string>(patcherListDict.Keys);
        patcherList.Add("HexPatch.txt");
        foreach(string file in patcherList)
        {
            string src = CalcRootFolder() + file + ".new";
            string dst = CalcRootFolder() + file;
            // Rooted entries and any entry that resolves outside the root, such as "../x", are
            // skipped.
            if(Path.IsPathRooted(file) || !IsInsideFolder(CalcRootFolder(), src) || !IsInsideFolder(CalcRootFolder(), dst))
            {
                continue;
            }
            // A current file is renamed to .old rather than deleted. CleanupOldPatcher removes
            // it on the next run. An entry with no current file is moved in as it is.
            if(File.Exists(src))
            {
                if(File.Exists(dst))
                {
                    // Attributes such as read-only are cleared before the rename.
                    File.SetAttributes(dst, FileAttributes.Normal);
                    // A copy left by an earlier update is replaced: the cleanup does not reach subfolders.
                    File.Delete(dst + ".old");
                    File.Move(dst, dst + ".old");
                }
                // IsFileLocked also reports true for a missing file, so this waits until src
                // exists and can be opened exclusively.
                WaitUntilFileUnlocked(new FileInfo(src));
                File.Move(src, dst);
            }
        }
    }
    
    /// <summary>
    /// Resolves both paths and compares them as case-insensitive prefixes. A separator is appended
    /// to the folder first, so with folder C:\Game a path in C:\Game2 does not match.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path)
    {
        string fullFolder = Path.GetFullPath(folder);
        if (!fullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) && !fullFolder.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
        {
            fullFolder += Path.DirectorySeparatorChar;
        }
        string fullPath = Path.GetFullPath(path);
        return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
    }
    
    // Look for .old files in root folder
    static void CleanupOldPatcher()
    {
        // Only the top level is scanned. Each file is waited on, then deleted, and a delete
        // failure is ignored. This includes .new files, so a download that was never swapped in is
        // discarded.
        DirectoryInfo d = new DirectoryInfo(CalcRootFolder());
        FileInfo[] infos = d.GetFiles("*.old", SearchOption.TopDirectoryOnly);
        foreach (FileInfo f in infos)
        {
            WaitUntilFileUnlocked (f);
            
            try
            {
                f.Attributes = FileAttributes.Normal;
                File.Delete(f.FullName);
            }
            catch {
            }
            
        }
        
        infos = d.GetFiles("*.new", SearchOption.TopDirectoryOnly);
        foreach (FileInfo f in infos)
        {
            WaitUntilFileUnlocked (f);
            
            try
            {
                f.Attributes = FileAttributes.Normal;
                File.Delete(f.FullName);
            }
            catch {
            }
            
        }
    }
    
    /// <summary>
    /// Polls every 100 ms with no time limit; Refresh drops the FileInfo's cached state before the
    /// next check.
    /// </summary>
    public static void WaitUntilFileUnlocked(FileInfo file) {
        while (IsFileLocked(file)) {
            Thread.Sleep(100);
			file.Refresh();
        }
    }
    /// <summary>
    /// Treats the file as locked when an exclusive read-write open throws IOException, which also
    /// covers a missing file or folder. Other exceptions, such as UnauthorizedAccessException,
    /// propagate to the caller.
    /// </summary>
    public static bool IsFileLocked(FileInfo file)
    {
        FileStream stream = null;
        try
        {
            stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            //the file is unavailable because it is:
            //still being written to
            //or being processed by another thread
            //or does not exist (has already been processed)
            return true;
        }
        finally
        {
            if (stream != null)
                stream.Close();
        }
        //file is not locked
        return false;
    }
    
    /// <summary>
    /// A button is made unclickable by turning off its BoxCollider and greyed through its label
    /// colour; either step is skipped if that component is absent.
    /// </summary>
    private void DisablePlayButton()
    {
        BoxCollider collider = m_PlayButton.GetComponent<BoxCollider>();
        if(collider)
        {
            collider.enabled = false;
        }
        
        if(m_PlayButtonText)
        {
            m_PlayButtonText.color = Color.gray;
        }
    }
    
    private void EnablePlayButton()
    {
        BoxCollider collider = m_PlayButton.GetComponent<BoxCollider>();
        if(collider)
        {
            collider.enabled = true;
        }
        
        if(m_PlayButtonText)
        {
            m_PlayButtonText.color = Color.white;
        }
    }
    
    private void DisableRepairInstallationButton()
    {
        BoxCollider collider = m_RepairInstallationButton.GetComponent<BoxCollider>();
        if(collider)
        {
            collider.enabled = false;
        }
        
        if(m_RepairInstallationButtonText)
        {
            m_RepairInstallationButtonText.color = Color.gray;
        }
    }
    
    private void EnableRepairInstallationButton()
    {
        BoxCollider collider = m_RepairInstallationButton.GetComponent<BoxCollider>();
        if(collider)
        {
            collider.enabled = true;
        }
        
        if(m_RepairInstallationButtonText)
        {
            m_RepairInstallationButtonText.color = Color.white;
        }
    }
    
    /// <summary>
    /// Clamped to 0..1 before being applied; the bar is skipped if unassigned.
    /// </summary>
    private void SetProgress(float progress)
    {
        float x = Mathf.Clamp (progress,0f,1f);
        if(m_ProgressBar)
        {
            m_ProgressBar.value = x;
        }
    }
    
    private void SetFileProgress(float progress)
    {
        float x = Mathf.Clamp (progress,0f,1f);
        if(m_ProgressBarFile)
        {
            m_ProgressBarFile.value = x;
        }
    }
    
    /// <summary>
    /// Starts the patcher executable by a relative name, so it is looked up from the working
    /// directory, then quits the launcher.
    /// </summary>
    private void StartHEXForRestart()
    {
        string process = "HexPatch.exe";
        Process.Start (process,"-popupwindow wait");
        Quit();
    }
    
    /// <summary>
    /// Coroutine that fetches the announcement for the current localization language and shows
    /// either the response body or the error text in the notes list. It depends on patch.ini having
    /// supplied patchannounce.
    /// </summary>
    public System.Collections.IEnumerator LoadPatchNotes()
	{
        WWW www = new WWW(string.Format(m_PatchAnnounceURL,Localization.language));
        
        // Yielding the WWW suspends the coroutine until the download ends.
        yield return www;
        
        if(m_PatchNotesText)
        {
            m_PatchNotesText.Clear();
            if(www.error == null || www.error == string.Empty)
            {
                m_PatchNotesText.Add(www.text);
            }
            else
            {
                m_PatchNotesText.Add(www.error);
            }
        }
	}
    
    /// <summary>
    /// Marks the install with an empty UpToDate.txt, rewrites player.ini with the chosen language,
    /// starts the game executable by relative name and quits.
    /// </summary>
    public void OnPlayHex()
	{
		FileStream fStream = File.Create(CalcRootFolder() + "UpToDate.txt");
		fStream.Close();
		
		string process = "HEX.exe";
		
		// Create File
		if (!File.Exists(CalcRootFolder()+ "player.ini"))
		{
			FileStream fs = File.Create(CalcRootFolder()+"player.ini");
			fs.Close();
		}
		// Replace Language if exists
		if (File.Exists(CalcRootFolder()+"player.ini"))
		{
			List<string> lines = new List<string>();
			using(StreamReader FileReader = new StreamReader(CalcRootFolder() + "player.ini"))
			{
				while (!FileReader.EndOfStream)
				{
					string theLine = FileReader.ReadLine();
					// Any line containing "language" in any case is dropped; for example
					// "Language=de-DE" is removed, "Fullscreen=1" is kept, and "Language=en-US" is
					// then appended.
					if (!theLine.ToLower().Contains("language"))
					{
						lines.Add(theLine);
					}
				}
			}
			
			using (StreamWriter FileWriter = new StreamWriter(CalcRootFolder() + "player.ini"))
			{
				foreach (string s in lines)
				{
					FileWriter.WriteLine(s);
				}
				FileWriter.WriteLine(string.Format("Language={0}",m_Language));
			}
		}
		
		Process.Start(process,string.Empty);
		Quit();
	}
	
	/// <summary>
	/// Only clickable after a run completes, when Update has already put a fresh unstarted thread
	/// in place; the run starts on the next frame with a forced consistency check.
	/// </summary>
	public void OnRepairInstallationClick()
	{
		startThread = true;
		fullCheck = true;
	}
	
	public void OnPatchDetailsClick()
	{
		if(!string.IsNullOrEmpty(m_PatchNotesPageURL))
		{
			Application.OpenURL(string.Format(m_PatchNotesPageURL,Localization.language));
		}
	}
	
	/// <summary>
	/// val is the popup's display text, so it must match a language pair after lowercasing, or the
	/// lookup throws.
	/// </summary>
	public void OnLanguageChange(string val)
	{
		if (isInitialized)
		{
			PlayerPrefs.SetString("Selected_Language", val);
		}
		m_LanguageLabel.text = val;
		m_Language = languagePairs[val.ToLower()];
		
		// Update localization
		Localization.language = m_Language;
		PlayerPrefs.SetString("Language",m_Language);
		ReinitializeText();
	}
	
	public void OnCloseClick()
	{
		Application.Quit();
	}
	
	/// <summary>
	/// Relabels every UILocalize label by its key, reloads the patch notes in the new language, and
	/// redraws the status lines the way OnGUI does, so no text stays in the old language.
	/// </summary>
	private void ReinitializeText()
	{
		m_PlayButtonText.text = Localization.Get(m_PlayButtonText.GetComponent<UILocalize>().key);
		m_RepairInstallationButtonText.text = Localization.Get(m_RepairInstallationButtonText.GetComponent<UILocalize>().key);
		m_PatchNotesButtonText.text = Localization.Get(m_PatchNotesButtonText.GetComponent<UILocalize>().key);
		m_GameReleaseStatusLabel.text = Localization.Get(m_GameReleaseStatusLabel.GetComponent<UILocalize>().key);
        
        //Reload Patch Notes
        StartCoroutine(LoadPatchNotes());
        
        PatchManager PatchManager = StartupScreen.PatchManager;	// Read once: the worker may clear it meanwhile
        if ( PatchManager != null )
        {
            //Update Infoline upper/lower text
            
            m_InfoTextLower.text = PatchManager.CurrentFile;
            if ( PatchManager.FilesToGo > 0 )
            {
                m_InfoTextUpper.text = string.Format("{0}: {1,6:d} {4} {2,6:d}  ({3,5:P1})", Localization.Get(PatchManager.CurrentFileMethod), PatchManager.FilesHandled, PatchManager.FilesToGo, (float)PatchManager.FilesHandled / (float)PatchManager.FilesToGo, Localization.Get("file_of")); 
            
				float minutes = (float)System.Math.Floor(PatchManager.LastFileEstDoneSec / 60.0f);
				float seconds = PatchManager.LastFileEstDoneSec - ( minutes * 60.0f );
				m_FileProgText.text = string.Format("{0:0.00}% {3} {1:#00}:{2:00} ",PatchManager.LastFileProgress * 100.0f,minutes,(int)seconds,Localization.Get("estimated_time"));
            }
			else
			{
				m_FileProgText.text = string.Empty;
			}

        }
        // check for patching results
        else if (bPatchingComplete)
        {			
            m_InfoTextUpper.text = string.Empty;
            m_InfoTextLower.text = Localization.Get("Patching_Complete");
			m_FileProgText.text = string.Empty;
        }
        else if ( bForceStop )
        {
            
            m_InfoTextUpper.text = Localization.Get("Update_Failed");
            
            m_InfoTextLower.text = Localization.Get(Reason);
        }
        else if(PatchManager != null && !String.IsNullOrEmpty(PatchManager.CurrentState))
        {
            m_InfoTextUpper.text = Localization.Get(PatchManager.CurrentState);
        }
        else
        {
            m_InfoTextUpper.text = Localization.Get("Starting_Up");
        }
	}
}
