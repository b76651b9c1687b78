/*
 * Downloads a remote file over HTTP(S) into one large in-memory buffer, then writes it to a local
 * path in a single write. The host is the constant, replaced by the caller's override if given,
 * and replaced again by the first line of redirect.txt if that file exists. Most failures turn
 * into a false return with an error message. Exceptions whose low 16 HResult bits are 39 or 112
 * are rethrown instead. Login, Logout and IsConnected do no network work.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Security;

public class FTPClient {
	private const string	ftpHost = "https://origin.dl.example";
	private const bool		bUseCredentials = false;
		
	private WebClient	request = null;
			
	/// <summary>
	/// Static, so every instance shares this 512 MiB buffer, which is also the largest file
	/// DownloadFile accepts.
	/// </summary>
	public static byte[]			inBuf = new byte[512 * 1024 * 1024];
	
	public FTPClient() { }

    public bool Login() {
		return true;
	} 

	public bool Logout() {
		request = null;
		return true;
	}
	
	public bool IsConnected() {
		return true;
	}
	
    public bool DownloadFile(string remote, string local, out string error, string originOverride, System.Action<long, long, float> progress) {
		
		error = null;
		bool success = true;
		

		try {
			// Any existing local copy is removed first, so after a failed download no file remains
			// at that path.
			if (File.Exists(local)) {
				File.SetAttributes(local, FileAttributes.Normal);
				File.Delete(local);
			}
			
			string override_host = ftpHost;
			if (originOverride != null) {
				override_host = originOverride;
			}
						
			// Can override host for testing
			if (File.Exists("redirect.txt")){
				using (StreamReader reader = new StreamReader("redirect.txt")){
					override_host = reader.ReadLine();
				}
			}
						
			var policy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
			var req = WebRequest.Create(override_host+remote);
			req.CachePolicy = policy;
			var response=(HttpWebResponse)req.GetResponse();

			long fileSize = response.ContentLength;
			var st = response.GetResponseStream();
			
			int toRead = inBuf.Length;
			int offset = 0;
			
			while (toRead > 0) {
				var read = st.Read(inBuf, offset, toRead); // may block here until we have at least part of the file to write
				if(read == 0) break; // End here since we probably got everything
				
				offset+=read;
				toRead-=read;
				
				// The fraction is bytes read so far over ContentLength, so 256 MiB of 512 MiB
				// gives 0.5.
				progress?.Invoke(offset, fileSize, (float)offset/(float)fileSize);
			}
			// A file that does not fit in the buffer fails rather than being written cut short.
			if (toRead == 0 && st.ReadByte() != -1) {
				throw new IOException("The file is larger than the download buffer: " + remote);
			}
			
			// The file is created only after the whole body is in memory, so it is never written
			// piece by piece from the network.
			using (var fileStream = new FileStream(local, FileMode.Create, FileAccess.Write)) {
				fileStream.Write(inBuf, 0, offset);
			}
			
			st.Close();
		}
		catch (Exception e) {
			var hr = (long)(int)e.GetType().GetField("_HResult", System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(e);
			// Only the low 16 bits of the HResult are compared.
			var win32_error = hr & 65535;
			if (win32_error == 39 || win32_error == 112)
				throw e;
			
			success = false;
			error = e.Message;
			if (e.InnerException != null) {
				error += "\n" + e.InnerException.Message;
			}

			// Removes any file left by a write that failed partway.
			if (File.Exists(local)) {
				File.SetAttributes(local, FileAttributes.Normal);
				File.Delete(local);
			}
		}

		return success;
	} 

}
