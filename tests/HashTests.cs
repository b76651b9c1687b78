using System.IO;
using Xunit;

public class HashTests
{
	[Fact]
	public void MD5Util_FileHash_IsTheFilesMd5AsLowercaseHex()
	{
		string file = Path.GetTempFileName();
		File.WriteAllText(file, "abc");
		Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Util.FileHash(file));
		File.Delete(file);
	}
}
