/*
 * Chooses whether a stream compresses or decompresses its data.
 */
namespace Ionic.Zlib
{
	public enum CompressionMode
	{
		Compress = 0,
		Decompress = 1
	}
}
