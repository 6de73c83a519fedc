/*
 * Saves text by writing a uniquely named temp file beside the target and then replacing or moving
 * it over the target. On failure it tries to delete the temp file and rethrows.
 */
using System.IO;

namespace IdleHub.Infrastructure;

public static class AtomicFileWriter
{
	public static void WriteAllText(string path, string content)
	{
		var directory = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
		var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
		File.WriteAllText(temp, content);
		try
		{
			if (File.Exists(path)) File.Replace(temp, path, null);
			else File.Move(temp, path);
		}
		catch
		{
			try { /* best-effort */ File.Delete(temp); } catch { }
			throw;
		}
	}
}
