// Stand-in for the DotNetZip library's GZipStream (see README.md): only the members that
// PatchManager.Unzip calls, handing the work to the framework's GZipStream.
using System;
using System.IO;

namespace Ionic.Zlib
{
	public class GZipStream : IDisposable
	{
		private readonly System.IO.Compression.GZipStream stream;

		public GZipStream(Stream stream, CompressionMode mode)
		{
			this.stream = new System.IO.Compression.GZipStream(stream, mode == CompressionMode.Compress ? System.IO.Compression.CompressionMode.Compress : System.IO.Compression.CompressionMode.Decompress);
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			return stream.Read(buffer, offset, count);
		}

		public void Dispose()
		{
			stream.Dispose();
		}
	}
}
