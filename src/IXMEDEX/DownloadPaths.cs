using System.IO;
using Microsoft.Win32;

namespace IXMEDEX;

public static class DownloadPaths
{
	/// Where to put a download — or null when the user cancelled the prompt.
	public static string? Choose(string suggested)
	{
		var s = Storage.Settings;
		// A saved folder is used only if it still exists; otherwise the suggested path's own
		// folder is used.
		var folder = s.DownloadFolder is { Length: > 0 } f && Directory.Exists(f)
			? f
			: Path.GetDirectoryName(suggested) ?? "";
		var name = Path.GetFileName(suggested);

		// Without the prompt an existing file is never overwritten; with it, the dialog's choice
		// stands as given.
		if (!s.AskWhereToSave)
			return Free(Path.Combine(folder, name));

		var dialog = new SaveFileDialog { InitialDirectory = folder, FileName = name, Filter = $"{L.T("Todos os ficheiros")}|*.*" };
		return dialog.ShowDialog() == true ? dialog.FileName : null;
	}

	/// "file (1).ext", "file (2).ext", … until the name is free.
	public static string Free(string path)
	{
		if (!File.Exists(path)) return path;
		var folder = Path.GetDirectoryName(path) ?? "";
		var stem = Path.GetFileNameWithoutExtension(path);
		var ext = Path.GetExtension(path);
		// No upper bound: this counts up until a name is free.
		for (var n = 1; ; n++)
		{
			var candidate = Path.Combine(folder, $"{stem} ({n}){ext}");
			if (!File.Exists(candidate)) return candidate;
		}
	}
}
