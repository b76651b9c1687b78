/*
 * Keeps a local install in step with a remote FTP tree by comparing checksum lists. The
 * constructor reads patch.ini from the base directory. TryUpdateSelf and GetPatcherFiles then
 * fetch the patcher's own changed files as .new copies listed in HexPatch.txt. The main update is
 * driven by repeated calls: CreateDiffs advances one step per call until it returns a file count,
 * then Advance downloads or deletes one file per call until Done. Every transfer goes through Get,
 * which retries, falls back to a gzip copy and feeds OnProgress for the time estimate.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Ionic.Zlib;

public class PatchManager
{
	/// <summary>
	/// Progress counters: FilesToGo is set to the number of pending downloads and FilesHandled
	/// counts the ones finished; CreateDiffs and GetPatcherFiles reset both.
	/// </summary>
	public int FilesToGo = 0;
	public int FilesHandled = 0;
	
    // Set when a download fails because the disk is full.
    public static bool DiskFull = false;
    /// <summary>
    /// Upper bound on download attempts per file in Get; the loop also stops early when the app
    /// stops running or an exit is requested.
    /// </summary>
    private const int cMaxRetries = 10;
	private const string RemoteListFilename = "filelist.txt";
	private const string LocalListFilename = "locallist.txt";
    private const string LocalIgnoreFilename = "IgnoreMe.txt";
	/// <summary>
	/// Local holds checksums of installed files (locallist.txt) and Remote those of the server list
	/// (filelist.txt); Remote.Compare(Local, ...) yields what to download and
	/// Remote.GenerateDeleteList what to remove.
	/// </summary>
	private MD5Manager Local = new MD5Manager();
	private MD5Manager Remote = new MD5Manager();
	private FTPClient Ftp = new FTPClient();
	/// <summary>
	/// Pending downloads keyed by relative path, with the expected checksum as value; Advance
	/// removes an entry only after its download succeeds.
	/// </summary>
	private Dictionary<string, string> DownloadList = new Dictionary<string, string>();
	private List<string> DownloadIgnore = new List<string>();
	private List<string> DeleteIgnore = new List<string>();
	
	
	private enum FileDiffState
	{
		None,
		GetRemoteList,
		UpdateLocalList,
		CompareLocalToRemote
	}
	/// <summary>
	/// Step of the CreateDiffs state machine; it is not reset after the compare step, so later
	/// calls repeat the compare.
	/// </summary>
	private FileDiffState DiffState = FileDiffState.None;
	
	/// <summary>
	/// Set after each failed attempt in Get so the next EnsureConnection logs out and in again.
	/// </summary>
	private bool ForceReconnect = false;
	/// <summary>
	/// Null until all downloads are done; Advance fills it once and then drains one entry per call.
	/// </summary>
	private Queue<string> DeleteList = null;
	private string LocalBuffer = null;
	private string RemoteBuffer = null;
	
    private string RemoteHexPatchDirectory = string.Empty;
    private bool PatchSelf = true;
    private const string LocalPatcherListFilename = "HexPatch.txt";
    private const string TmpFileExt = ".new";
    /// <summary>
    /// Base and subdirectory are joined as they stand, so base "/game/" and patch "hex" give
    /// "/game/hex/"; base needs its leading slash because Get rejects remote paths that do not
    /// start with '/'.
    /// </summary>
    private string RemoteHexPatchURL { get { return string.Format("{0}{1}/", FTPRemoteBaseDirectory, RemoteHexPatchDirectory); } }

    /// <summary>
    /// Root of the versioned file tree; AsRemote appends a relative path, e.g. "/game/" + "v2" +
    /// "/" + "filelist.txt".
    /// </summary>
    private string RemoteHexURL { get { return string.Format("{0}{1}/", FTPRemoteBaseDirectory, FTPRemoteVersionDirectory); } }
	private string FTPRemoteBaseDirectory = string.Empty;
	private string FTPRemoteVersionDirectory = string.Empty;
	
    private bool bExitRequested = false;
    private string BaseDirectory;

    /// <summary>
    /// Status tokens updated at each step; on a final download failure CurrentState receives the
    /// FTP error text instead.
    /// </summary>
    public string CurrentState = string.Empty;
    public string CurrentFile = string.Empty;
    public string CurrentFileMethod = string.Empty;

    /// <summary>
    /// When true, CreateDiffs rebuilds locallist.txt by scanning the install even if the file
    /// already exists.
    /// </summary>
    public bool bForceConsistencyCheck = false;

    /// <summary>
    /// Return codes of CreateDiffs; a non-negative return is a file count, so StatusUpToDate is
    /// simply a count of zero.
    /// </summary>
    public const int StatusError = -2;
    public const int StatusNormal = -1;
    public const int StatusUpToDate = 0;

    /// <summary>
    /// Polled before every download attempt; a false result ends the retry loop in Get.
    /// </summary>
    private Func<bool> _appIsRunning;

    /// <summary>
    /// Both are set from patch.ini: UseTrueMD5 is passed to MD5Manager.CalcMD5 and OriginRedirect
    /// to every FTP download.
    /// </summary>
    public bool UseTrueMD5 = false;
    public string OriginRedirect = null;

    public float LastFileProgress = 0f;
    public float LastFileEstDoneSec = 0f;
    /// <summary>
    /// lastStart is the tick count at which the current sampling window began, lastCur the last
    /// reported byte offset, and perSecAccum the bytes counted in this window.
    /// </summary>
    private long lastStart = 0L;
    private long lastCur = 0L;
    private long perSecAccum = 0L;
    private const long SAMPLE_SIZE = 1; // how many seconds to bucket

    /// <summary>
    /// Maximum number of window totals kept in _accums; the oldest is dropped first.
    /// </summary>
    private const long ACCUM_SZ = 45;
    private List<long> _accums = new List<long>(10);

    public enum SelfUpdate
	{
	    Error = 0,
	    UpToDate = 1,
	    DownloadSuccess = 2,
		Uninitilized = 3
	}
	
	public enum UpdateStatus
	{
		Start = 0, 
		DeletingFiles = 1, 
		DownloadingFiles = 2, 
		Error = 3, 
		Done = 4
	}

    /// <summary>
    /// Reads patch.ini before returning, so the remote directories and flags are set before the
    /// first call; baseDir is joined directly to file names and so needs a trailing separator.
    /// </summary>
    public PatchManager( string baseDir, bool isDebugBuild, Func<bool> AppIsRunning )
    {
        BaseDirectory = baseDir;
        DiffState = FileDiffState.None;
        ForceReconnect = false;
        bForceConsistencyCheck = false;
        _appIsRunning = AppIsRunning;

        ReadConfig();
    }

    public bool ExitRequested()
    {
        return bExitRequested;
    }
    
    private void ReadConfig()
    {
        string filename = BaseDirectory + "patch.ini";
        if (File.Exists(filename))
        {
            using (StreamReader reader = new StreamReader(filename))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    if (line.Contains("#")) // # is how to put comments in ini
                    {
                        // Everything after the first '#' is dropped, so "md5 = yes # fast" keeps
                        // "md5 = yes ".
                        line = line.Split('#')[0];
                    }
                    var split = line.Split('=');
                    string key = split[0].Trim().ToLower();
                    // A line without '=' gives a null value, and text after a second '=' is
                    // dropped; keys match case-insensitively, while unknown keys and blank lines
                    // fall through.
                    string value = (split.Length > 1 ? split[1].Trim() : null);
                    if (key == "md5")
                    {
                        value = value?.ToLower();
                        // md5 is opt-in: only these four values enable it, and anything else
                        // leaves it false.
                        if (value == "true" || value == "yes" || value == "on" || value == "1")
                        {
                            UseTrueMD5 = true;
                        }
                    } 
                    else if (key == "origin")
                    {
                        if (value != null && value.Length > 0)
                        {
                            OriginRedirect = value;
                        }
                    }
                    else if (key == "selfpatch")
                    {
                        value = value?.ToLower();
                        // selfpatch is opt-out: only these four values disable it.
                        if (value == "false" || value == "no" || value == "off" || value == "0")
                        {
                            PatchSelf = false;
                        }
                    }
                    else if (key == "base")
                    {
                        // Assigned even when null, and string.Format then renders it as empty in
                        // the URL properties.
                        FTPRemoteBaseDirectory = value;
                    }
                    else if (key == "version")
                    {
                        FTPRemoteVersionDirectory = value;
                    }
                    else if (key == "patch")
                    {
                        RemoteHexPatchDirectory = value;
                    }
                    
                    line = reader.ReadLine();
                }
            }
        }
    }

    ~PatchManager()
    {
        Cleanup();
    }

    private void ClearProgress()
    {
        lastStart = 0L;
        lastCur = 0L;
        perSecAccum = 0L;
        LastFileProgress = 0f;
        LastFileEstDoneSec = 0f;
        _accums.Clear();
    }

    // progress in [0,1]
    // cur is byte we're "on"
    // total is total byte count
    private void OnProgress( long cur, long total, float pct )
    {
        LastFileProgress = pct;

        // A finished file reports zero progress rather than full.
        if (pct == 1f)
        {
            LastFileProgress = 0f;
        }

        // figure out estimated time remaining
        long now = DateTime.Now.Ticks;
        // Ticks are 100 ns, so dividing by 10,000,000 gives whole seconds; because of integer
        // truncation a new window opens on the first call or once at least two whole seconds have
        // passed since lastStart.
        if (lastStart == 0L || (((now - lastStart) / 10000000L) > SAMPLE_SIZE))
        {
            // effectively resetting the seconds counter
            lastStart = now;
            // Only a window that counted bytes adds a sample; bytes reported on the call that
            // opens a window are not added here.
            if (perSecAccum > 0L)
            {
                while( _accums.Count >= ACCUM_SZ )
                {
                    _accums.RemoveAt(0);
                }
                _accums.Add(perSecAccum);
                long avgsize = 0L;
                for( int i = 0; i < _accums.Count; ++i )
                {
                    // Repeated halving weights newer samples more: samples 100, 200 and 400 give
                    // 50, then 125, then 262.
                    avgsize = (_accums[i] + avgsize) / 2;
                }

                // Remaining bytes divided by the weighted window total; e.g. 2,620 bytes left at
                // an average of 262 gives 10 seconds.
                LastFileEstDoneSec = (float)(total - cur) / (float)(avgsize / SAMPLE_SIZE);
                perSecAccum = 0L;
            }
        }
        else
        {
            // A lower offset than before means the transfer restarted, so all rate history is
            // dropped.
            if (lastCur > cur)
            {
                // must mean we're getting a fresh copy of the buffer
                // we've either started over, or some other thing
                // just reset it.
                ClearProgress();
            }
            // lastCur only advances here, so the first delta after a window opens also covers the
            // bytes reported on the opening call.
            perSecAccum += cur - lastCur;
            lastCur = cur;
        }
    }

    /// <summary>
    /// Returns UpToDate without any network access when selfpatch is off. Otherwise it fetches a
    /// fresh HexPatch.txt.new and compares its hash with the installed HexPatch.txt; only when they
    /// differ, or when no local list exists, are the changed patcher files downloaded.
    /// </summary>
    public SelfUpdate TryUpdateSelf()
	{
        CurrentState = "Checking_Patcher";
        if (!PatchSelf)
        {
            CurrentState = "Up_to_date";
            return SelfUpdate.UpToDate;
        }
        if (System.IO.File.Exists(BaseDirectory + LocalPatcherListFilename))
        {
            // File exists, see if there's an update
            string LocalMd5 = MD5Manager.CalcMD5(BaseDirectory + LocalPatcherListFilename, UseTrueMD5);
            string RemoteFileNew = AsLocal(BaseDirectory + LocalPatcherListFilename + ".new");
            if (File.Exists(RemoteFileNew))
            {
                // Removes a leftover copy, clearing read-only first; if the copy still exists
                // afterwards the method throws rather than continue.
                File.SetAttributes(RemoteFileNew, FileAttributes.Normal);
                File.Delete(RemoteFileNew);
            }
            if (File.Exists(RemoteFileNew))
            {
                Debug.LogError("Old HexPatch.txt.new file cannot be cleaned up.");
                throw new Exception("Old HexPatch.txt.new file cannot be cleaned up.");
            }
            CurrentState = "Get_Remote_Patcher";
            if (!Get(RemoteHexPatchURL + LocalPatcherListFilename, RemoteFileNew, OriginRedirect, OnProgress))
            {
                return SelfUpdate.Error;
            }
            
            string RemoteMd5 = MD5Manager.CalcMD5(BaseDirectory + LocalPatcherListFilename + ".new", UseTrueMD5);
            // Equal hashes mean the published list is the installed one; the .new list is left on
            // disk.
            if (RemoteMd5.CompareTo(LocalMd5) == 0)
            {
                CurrentState = "Up_to_date";
                return SelfUpdate.UpToDate; // No changes
            }
            
            // GetPatcherFiles finds HexPatch.txt.new present and reuses it instead of downloading
            // it again.
            return GetPatcherFiles();
        }
        else
        {
            return GetPatcherFiles();
        }
	}
    
    /// <summary>
    /// Downloads every file whose entry in HexPatch.txt.new differs from the installed
    /// HexPatch.txt, or all of them when none is installed, and saves each beside its target with a
    /// .new suffix. The first failure returns Error and leaves the later files unfetched; the
    /// target files themselves are not replaced here.
    /// </summary>
    public SelfUpdate GetPatcherFiles()
    {
        CurrentState = "Updating_Patcher_Files";
        CurrentFileMethod = "Current_File";
        if (!System.IO.File.Exists(BaseDirectory + LocalPatcherListFilename + ".new"))
        {
            if (!Get(RemoteHexPatchURL + LocalPatcherListFilename, AsLocal(BaseDirectory + LocalPatcherListFilename + ".new"), OriginRedirect, OnProgress))
            {
                return SelfUpdate.Error;
            }
        }
        
        MD5Manager RemoteMd5 = new MD5Manager();
        RemoteMd5.SetFile(BaseDirectory + LocalPatcherListFilename + ".new");
        MD5Manager LocalMd5 = new MD5Manager();
        if (System.IO.File.Exists(BaseDirectory + LocalPatcherListFilename))
        {
            LocalMd5.SetFile(BaseDirectory + LocalPatcherListFilename);
        }
        // Passing an empty ignore list means no patcher file is skipped.
        var files = RemoteMd5.Compare(LocalMd5, new List<string>()).Keys.ToList();
        
        FilesHandled = 0;
        FilesToGo = files.Count;
        foreach (string file in files)
        {
            // file is a relative path, used both for the remote URL and, through AsLocal, under
            // BaseDirectory.
            if (!Get(RemoteHexPatchURL + file, AsLocal(file) + TmpFileExt, OriginRedirect, OnProgress))
            {
                return SelfUpdate.Error;
            }
            FilesHandled++;
        }
        
        return SelfUpdate.DownloadSuccess;
    }
	
	// Return FilesToGo that can be modified after download during 'Advance'
	public int CreateDiffs()
	{
        CurrentState = "Checking_Files";
		// Each call performs one step and returns StatusNormal, so a caller loops until it gets
		// StatusError or a count of zero or more; a failed step keeps its state and is retried on
		// the next call.
		switch (DiffState)
		{
			case FileDiffState.None:
				DiffState = FileDiffState.GetRemoteList;
				break;
			case FileDiffState.GetRemoteList:
                if (Get(AsRemote(RemoteListFilename), AsLocal(RemoteListFilename), OriginRedirect, OnProgress))
				{
					Remote.SetFile(BaseDirectory + RemoteListFilename);
					DiffState = FileDiffState.UpdateLocalList;
				}
				else
				{
                    CurrentState = "Error_Downloading_Remote_List";
                    return StatusError;
				}
				break;
			case FileDiffState.UpdateLocalList:
				// The local list is rebuilt by scanning the install when it is missing or a
				// consistency check is forced, then saved for later runs; otherwise the saved list
				// is used as it stands.
				if (!System.IO.File.Exists(BaseDirectory + LocalListFilename) || bForceConsistencyCheck)
				{
                    CurrentState = "Checking_Existing_Files";
                    CurrentFileMethod = "Checking";
					if (Local.Create(BaseDirectory, this))
					{
						Local.Write(BaseDirectory + LocalListFilename);
						DiffState = FileDiffState.CompareLocalToRemote;
					}
					else
					{
                        return StatusError;
					}
				}
				else
				{
					Local.SetFile(BaseDirectory + LocalListFilename);
					DiffState = FileDiffState.CompareLocalToRemote;
				}
				break;
			case FileDiffState.CompareLocalToRemote:
                FilesHandled = 0;
                FilesToGo = 0;
                // Ignore entries are appended, so running this step again adds the same lines a
                // second time.
                LoadIgnoreLists();
				CompareLocalToRemote();
				FilesHandled = 0;
				// Compare replaces DownloadList, and its size becomes the returned count; zero
				// means nothing to fetch.
				FilesToGo = DownloadList.Count;
				return FilesToGo;
		}

        return StatusNormal;
	}

    private void LoadIgnoreLists()
    {
        string path = Path.Combine( BaseDirectory, LocalIgnoreFilename );

        if( File.Exists( path ) )
        {
            TextReader reader = new StreamReader( File.OpenRead( path ) );

            string line;
            while( ( line = reader.ReadLine() ) != null )
            {
                // Each trimmed line becomes an entry passed to Remote.Compare; blank lines add
                // empty entries.
                DownloadIgnore.Add( line.Trim() );
            }
            reader.Close();
        }
    }
	
	private void CompareLocalToRemote()
	{
		DownloadList = Remote.Compare(Local, DownloadIgnore);
	}
	
    
    /// <summary>
    /// Does one unit of work per call: one download while any remain, then one call that builds the
    /// delete queue, then one deletion per call, then Done. A failed download returns Error and
    /// keeps its entry, so the next call retries the same file.
    /// </summary>
    public UpdateStatus Advance()
    {
        CurrentState = "Updating_Files";
        if (DownloadList.Count > 0)
        {
            CurrentFileMethod = "Downloading";
            // Dictionary key order is not specified, so files are fetched in no guaranteed order.
            string key = DownloadList.Keys.First();
            string checksum;
            DownloadList.TryGetValue(key, out checksum);
            // Download file, record it.
            if (!Get(AsRemote(key), AsLocal(key), OriginRedirect, OnProgress))
            {
                return UpdateStatus.Error;
            }
			DownloadList.Remove(key);
			FilesHandled++;
			ClearProgress();
            // Records the file with its expected checksum against locallist.txt after each
            // success, so a later run's compare does not fetch it again.
            Local.Update(key, checksum, BaseDirectory + LocalListFilename);
            // Returning DeletingFiles here lets the caller switch phase; the delete queue is built
            // on the next call.
            if (DownloadList.Count == 0)
            {
                CurrentState = "Cleaning_Up_Old_Files";
                CurrentFileMethod = "Cleaning_Up_Old_Files";
                return UpdateStatus.DeletingFiles;
            }
            return UpdateStatus.DownloadingFiles;
        }

        if (DeleteList == null)
        {
            DeleteList = Remote.GenerateDeleteList();
            CurrentFileMethod = "Cleaning_Up_Old_Files";
            return UpdateStatus.DeletingFiles;
        }

        if (DeleteList.Count > 0)
        {
            // Delete file that's in queue.
            var next = DeleteList.Dequeue();
            if (System.IO.File.Exists(next)) // Not a directory, nor a file queued twice and gone
            {
                File.SetAttributes(next, FileAttributes.Normal); // Could be ReadOnly
                System.IO.File.Delete(next);
            }
            return UpdateStatus.DeletingFiles;
        }
		
		return UpdateStatus.Done;
    }
    
	/// <summary>
	/// Decompresses the gzip file directory+zipFilename into directory+destinationFilename; any
	/// exception, including a missing source, yields false.
	/// </summary>
	public static bool Unzip(string zipFilename, string destinationFilename, string directory)
	{
		try
		{
			using (FileStream fs = File.Open(directory + zipFilename, FileMode.Open))
			{
				using (var unzipper = new GZipStream(fs, Ionic.Zlib.CompressionMode.Decompress))
				using (FileStream destination = File.Create(directory + destinationFilename))
				{
					
					// Simple Read Bytes
    				byte[] buffer = new byte[fs.Length];
    				int read = 0;
    				// The buffer is sized to the compressed file and reused, and reading continues
    				// until the stream reports no more data.
    				while ((read = unzipper.Read(buffer, 0, buffer.Length)) > 0)
    				{
        				destination.Write(buffer, 0, read);
    				}
    				
        			// Close the files.
        			fs.Close();
        			destination.Close();
				}
			
				// Success
				return true;
			}
		}
		catch(Exception)
		{
			return false;
		}
	}
	
    public void RequestExit()
    {
        bExitRequested = true;
    }

    public void Cleanup()
    {
    }

    // DownloadFile, with retry and sleep
    private bool Get(string remote, string local, string originOverride, Action<long,long,float> progress)
    {
		try
		{
			// Remote paths must be absolute on the server; anything else fails without an attempt.
			if (remote[0] != '/')
	        {
	            return false;
	        }
			string Error = string.Empty;
			CurrentFileMethod = "Downloading";
            CurrentFile = Path.GetFileName(local);
	        // There are at most cMaxRetries attempts while the app runs: attempts 4 to 6 first
	        // wait 2 s, and attempts 7 to 10 wait 2 s plus 3 s.
	        for (int i = 0; i < cMaxRetries && _appIsRunning(); i++)
	        {
                if (i > 2)
                {
                    Thread.Sleep(2000);
                }
                if (i > 5)
                {
                    Thread.Sleep(3000);
                }
	            if (System.IO.File.Exists(local))
				{
    	            File.SetAttributes(local, FileAttributes.Normal);
	                File.Delete(local); // Cleanup before recursive create so no partial files are in the way.
				}
				
	            RecursiveCreate(local);
				
	            if (EnsureConnection())
	            {
	                // The plain file is tried first; if that fails, a .gz copy beside it is
	                // fetched and unpacked in its place.
	                if (Ftp.DownloadFile(remote, local, out Error, originOverride, progress))
	                {
	                    return true;
	                }
	                else if (Ftp.DownloadFile(remote + ".gz", local + ".gz", out Error, originOverride, progress))
	                {
						string tmp = local + ".gz";
						// An empty directory argument makes Unzip use both paths exactly as given.
						if (!Unzip(local + ".gz", local, string.Empty))
						{
                            CurrentState = Error;
							return false;
						}
						if (System.IO.File.Exists(tmp))
						{
							File.SetAttributes(tmp, FileAttributes.Normal);
		                    File.Delete(tmp); // Cleanup here so partial files don't confuse patcher for updating.
						}
	                    return true;
	                }
	                
	                // Error text is published only when no further attempt will follow.
	                if (i == cMaxRetries - 1 || bExitRequested)
	                {
                        CurrentState = Error;
	                }
	            }

	            if (bExitRequested)
	            {
	                break;
	            }
				
				CurrentFileMethod = "Retrying";
				CurrentFile = Path.GetFileName(local) + " (" + (i+1) + ")";
	            // Each failed attempt forces a fresh login before the next one.
	            ForceReconnect = true;
	        }
	        return false;
		}
		catch(Exception ex)
		{
			// Reads the exception's HResult through its private field; if the field is absent,
			// DiskFull stays unchanged.
			var field = typeof(Exception).GetField( "_HResult", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic );
			object hResult = (field != null) ? field.GetValue( ex ) : null;
			if (hResult is int)
			{
				// Only the low 16 bits are compared, and a match with either code sets the static
				// DiskFull flag shared by all instances.
				long ResMask = (long)(int)hResult & 0xFFFFL;
	            if(ResMask == 39L || ResMask == 112L)
	            {
	                DiskFull = true;
	            }
			}
			return false;
		}
    }

    /// <summary>
    /// Maps a relative path under BaseDirectory, turning '/' into '\' on Windows, and throws
    /// IOException when the resolved full path falls outside it; e.g. "../x" under base "C:\Game\"
    /// resolves to "C:\x" and is rejected. Callers evaluate it before calling Get, so Get's catch
    /// does not handle this exception.
    /// </summary>
    private string AsLocal(string str)
    {
        string path;
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            path = System.IO.Path.Combine(BaseDirectory, str.Replace('/', '\\'));
        }
        else
        {
            path = System.IO.Path.Combine(BaseDirectory, str);
        }

        string root = Path.GetFullPath(string.IsNullOrEmpty(BaseDirectory) ? "." : BaseDirectory);
        // The trailing separator stops a sibling such as "GameOld" from passing as inside "Game".
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        {
            root += Path.DirectorySeparatorChar;
        }
        if (!Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal))
        {
            throw new IOException("File path lies outside the base directory: " + str);
        }
        return path;
    }

    private string AsRemote(string str)
    {
        return RemoteHexURL + str;
    }

    /// <summary>
    /// Creates the file's parent directory chain; directories that already exist are left as they
    /// are.
    /// </summary>
    private void RecursiveCreate(string str)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(str));
    }

    /// <summary>
    /// A forced reconnect logs out and in; if that login fails, control falls through to the
    /// connection check and one more logout and login, so up to two login attempts occur.
    /// </summary>
    private bool EnsureConnection()
    {
        if (ForceReconnect)
        {
            ForceReconnect = false;

            Ftp.Logout();

            if (Ftp.Login())
            {
                return true;
            }
        }

        if (Ftp.IsConnected())
        {
            return true;
        }

        Ftp.Logout();

        return Ftp.Login();
    }
}
