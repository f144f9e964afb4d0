using System.IO;
using System.Text.Json;

using WpfImageSource = System.Windows.Media.ImageSource;

namespace IXMEDEX;

/// <summary>
/// Where the installed extensions live, and the little jobs you do with that
/// folder: reading a CRX package back into a plain folder, copying one, and the
/// pages and icons an extension declares.
///
/// Each extension is a folder with a <c>manifest.json</c> in it.
/// </summary>
public static class ExtensionFiles
{
	public static string Dir => Path.Combine(Storage.Dir, "extensions");

	/// <summary>The id the Chrome Web Store has for this page — it is the last
	/// part of the address.</summary>
	public static string? StoreId(string url)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out var u)
			|| u.Host is not ("chromewebstore.google.com" or "chrome.google.com"))
			return null;

		// The item id is a 32-character run of a–p (that spelling is what Chrome
		// uses for its extension ids), and a page is only a store page when that
		// part sits after /detail/.
		var id = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
		// Both the id's shape and the "/detail/" segment must match, or null is returned.
		return id is { Length: 32 } && id.All(c => c is >= 'a' and <= 'p')
			&& u.AbsolutePath.Contains("/detail/") ? id : null;
	}

	/// <summary>A CRX is a small header around an ordinary ZIP, and the
	/// extension itself starts after that. Version 3 gives one header length;
	/// version 2 gives the lengths of the key and of the signature. The
	/// signature is not checked.</summary>
	public static byte[] CrxToZip(byte[] crx)
	{
		// Sixteen bytes is the smallest header that can be read, as the length fields end at
		// offset 16.
		if (crx.Length < 16 || crx[0] != 'C' || crx[1] != 'r' || crx[2] != '2' || crx[3] != '4')
			throw new InvalidDataException(L.T("A loja não devolveu uma extensão (pode não estar disponível)."));

		var version = BitConverter.ToInt32(crx, 4);
		// Version 3: 4 magic + 4 version + 4 length, then the header. Any other version is read as
		// version 2: 16 fixed bytes, then key and signature. For example, a v3 header length of
		// 100 puts the ZIP at 112.
		long zipStart = version == 3
			? 12L + BitConverter.ToUInt32(crx, 8)
			: 16L + BitConverter.ToUInt32(crx, 8) + BitConverter.ToUInt32(crx, 12);
		// A length pointing past the end means this is no package, so it is rejected instead of
		// being sliced.
		if (zipStart > crx.Length)
			throw new InvalidDataException(L.T("A loja não devolveu uma extensão (pode não estar disponível)."));
		return crx[(int)zipStart..];
	}

	/// <summary>The folder that holds <c>manifest.json</c> — an archive often has
	/// one folder wrapping everything, and the manifest is not always at the top
	/// of that. Subfolders are searched in order, each one all the way down,
	/// and null means there is none.</summary>
	public static string ManifestRoot(string dir)
	{
		if (File.Exists(Path.Combine(dir, "manifest.json"))) return dir;
		// Depth-first: the first subfolder that has a manifest anywhere below it wins.
		return Directory.GetDirectories(dir)
			.Select(ManifestRoot)
			.FirstOrDefault(r => r is not null)!;
	}

	public static void CopyDirectory(string from, string to)
	{
		// Paths are rewritten by replacing the source prefix, so the tree keeps its shape under
		// the target; existing files are overwritten.
		foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
			Directory.CreateDirectory(d.Replace(from, to));
		Directory.CreateDirectory(to);
		foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
			File.Copy(f, f.Replace(from, to), overwrite: true);
	}

	// A small registry maps each extension id to the folder holding it.
	private static string IdsFile => Path.Combine(Dir, "ids.json");

	private static Dictionary<string, string> LoadIds()
	{
		if (!File.Exists(IdsFile)) return new();
		// A missing or unreadable registry counts as empty, so one bad file cannot stop lookups.
		try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(IdsFile)) ?? new(); }
		catch { return new(); }
	}

	public static void Remember(string id, string folder)
	{
		Directory.CreateDirectory(Dir);
		var m = LoadIds();
		m[id] = folder;
		File.WriteAllText(IdsFile, JsonSerializer.Serialize(m));
	}

	/// <summary>Removes what <see cref="Remember"/> recorded, and the folder
	/// inside <see cref="Dir"/> that held it.</summary>
	public static void Forget(string id)
	{
		var m = LoadIds();
		// An unknown id changes nothing.
		if (!m.Remove(id, out var folder)) return;
		try { File.WriteAllText(IdsFile, JsonSerializer.Serialize(m)); } catch { }
		// only this install's folder, never whatever a tampered ids.json points at
		var root = Path.GetFullPath(Dir) + Path.DirectorySeparatorChar;
		var resolved = Path.GetFullPath(folder);
		// The trailing separator stops a sibling such as "extensions2" from passing this check.
		if (!resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
		// The whole top-level folder under Dir is deleted, even if the registry pointed deeper
		// inside it.
		var own = Path.Combine(root, resolved.Substring(root.Length).Split(Path.DirectorySeparatorChar)[0]);
		try { Directory.Delete(own, true); } catch { }
	}

	/// <summary>The file the toolbar button should open, relative to the
	/// extension's own folder — Chrome's Manifest V3 <c>action</c>, or V2's
	/// <c>browser_action</c>. null when the manifest names none.</summary>
	public static string? PopupPage(string id)
	{
		if (!LoadIds().TryGetValue(id, out var folder)) return null;
		try
		{
			using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
			// "action" is tried first, so a manifest with both takes the V3 entry.
			foreach (var key in new[] { "action", "browser_action" })
				if (manifest.RootElement.TryGetProperty(key, out var action)
					&& action.TryGetProperty("default_popup", out var popup))
					return popup.GetString();
		}
		catch { }
		return null;
	}

	/// <summary>The page a sidePanel extension keeps in the browser's side
	/// column.</summary>
	public static string? SidePanelPage(string id)
	{
		if (!LoadIds().TryGetValue(id, out var folder)) return null;
		try
		{
			using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
			var root = manifest.RootElement;
			// the manifest can point at one; otherwise an extension with the
			// sidePanel permission may ship the usual sidepanel.html
			if (root.TryGetProperty("side_panel", out var sp) && sp.TryGetProperty("default_path", out var path)
				&& path.GetString() is { Length: > 0 } p)
				return p;
			// This fallback applies only when the permission is declared and the file really
			// exists.
			return root.TryGetProperty("permissions", out var perms) && perms.ValueKind == JsonValueKind.Array
				&& perms.EnumerateArray().Any(x => x.GetString() == "sidePanel")
				&& File.Exists(Path.Combine(folder, "sidepanel.html")) ? "sidepanel.html" : null;
		}
		catch { return null; }
	}

	/// <summary>The largest icon up to 128 pixels the extension declares (or
	/// the largest of the bigger ones when there is none), drawn for a
	/// toolbar — null when there is none at all.</summary>
	public static WpfImageSource? Icon(string id)
	{
		if (!LoadIds().TryGetValue(id, out var folder)) return null;
		try
		{
			using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
			if (!manifest.RootElement.TryGetProperty("icons", out var icons) || icons.ValueKind != JsonValueKind.Object) return null;
			// SVG is what newer extensions ship for the toolbar, and nothing in
			// the framework this runs in decodes it — so such an icon would make
			// the creator throw. Only raster sizes are taken, and the files are
			// checked to be there before one is drawn.
			var path = icons.EnumerateObject()
				.Select(p => (size: int.TryParse(p.Name, out var s) ? s : 0, file: p.Value.GetString()!))
				.Where(p => p.file is not null && !p.file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
				.OrderBy(p => p.size > 128)
				.ThenByDescending(p => p.size)
				.Select(p => Path.Combine(folder, p.file.TrimStart('/')))
				.FirstOrDefault(File.Exists);
			if (path is null) return null;
			var img = new System.Windows.Media.Imaging.BitmapImage();
			// A file URI taken from the full path; decoding at 48 wide keeps memory small.
			img.BeginInit(); img.UriSource = new Uri(path); img.DecodePixelWidth = 48;
			// OnLoad reads the file at once, so it is not held open; freezing lets other threads
			// use the image.
			img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; img.EndInit();
			img.Freeze();
			return img;
		}
		catch { return null; }
	}

}
