/*
 * Stream formats; DEFLATE and GZIP take the next values after ZLIB, which are 1951 and 1952.
 */
namespace Ionic.Zlib
{
	internal enum ZlibStreamFlavor
	{
		ZLIB = 1950,
		DEFLATE,
		GZIP
	}
}
