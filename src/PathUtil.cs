/*
 * Computes a relative path by splitting both paths on the platform separator and matching their
 * leading segments case-insensitively. It then adds ".." for each remaining non-empty segment of
 * fromDirectory and appends the rest of toPath. For example, "C:\A\B" to "C:\A\C\x" gives "..\C\x"
 * on Windows.
 */
using System;
using System.Collections.Specialized;
using System.IO;

public class PathUtil
{
	public static string RelativePathTo(string fromDirectory, string toPath)
	{
		if (fromDirectory == null)
		{
			throw new ArgumentNullException("fromDirectory");
		}
		if (toPath == null)
		{
			throw new ArgumentNullException("toPath");
		}
		bool bothRooted = Path.IsPathRooted(fromDirectory) && Path.IsPathRooted(toPath);
		// If the roots differ, such as different drive letters, toPath is returned unchanged.
		if (bothRooted && string.Compare(Path.GetPathRoot(fromDirectory), Path.GetPathRoot(toPath), ignoreCase: true) != 0)
		{
			return toPath;
		}
		StringCollection relativePath = new StringCollection();
		string[] fromParts = fromDirectory.Split(Path.DirectorySeparatorChar);
		string[] toParts = toPath.Split(Path.DirectorySeparatorChar);
		int length = Math.Min(fromParts.Length, toParts.Length);
		int lastCommonRoot = -1;
		for (int i = 0; i < length; i++)
		{
			if (string.Compare(fromParts[i], toParts[i], ignoreCase: true) != 0)
			{
				break;
			}
			lastCommonRoot = i;
		}
		if (lastCommonRoot == -1)
		{
			return toPath;
		}
		for (int j = lastCommonRoot + 1; j < fromParts.Length; j++)
		{
			// Skipping empty segments means a trailing separator on fromDirectory adds no extra
			// "..".
			if (fromParts[j].Length > 0)
			{
				relativePath.Add("..");
			}
		}
		for (int k = lastCommonRoot + 1; k < toParts.Length; k++)
		{
			relativePath.Add(toParts[k]);
		}
		string[] parts = new string[relativePath.Count];
		relativePath.CopyTo(parts, 0);
		return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
	}
}
