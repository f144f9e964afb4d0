using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace IXMEDEX;

/// <summary>
/// Brings in the bookmarks of other browsers, read straight off their disk: Chromium's
/// Bookmarks files and Firefox's places.sqlite. Read-only on their side, which is all
/// this needs: it never writes into another browser's profile.
/// </summary>
public static class BookmarkImport
{
	private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
	private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

	// Everything outside another browser's bookmark bar goes into this folder.
	private const string Others = "Outros favoritos";

	/// <summary>Imports every profile it finds, skipping URLs already in the set.</summary>
	public static List<(string Browser, int Added)> Run()
	{
		// Every URL already in the set, so no URL is added twice, neither across browsers nor
		// across profiles.
		var known = Storage.Bookmarks.Select(b => b.Url).ToHashSet();
		// A URL takes a folder at most once in a run, so a later browser cannot replace the folder
		// an earlier one gave it.
		var retagged = new HashSet<string>();
		var results = new List<(string, int)>();
		foreach (var (name, pick) in (IEnumerable<(string, Func<IEnumerable<Bookmark>>)>)
			[("Edge", () => Chromium(Path.Combine(Local, "Microsoft", "Edge", "User Data"))),
			 ("Chrome", () => Chromium(Path.Combine(Local, "Google", "Chrome", "User Data"))),
			 ("Firefox", Firefox)])
		{
			var added = 0;
			// A failing browser is logged and recorded with zero added; the browsers after it are
			// still read.
			try
			{
				foreach (var bookmark in pick())
					if (bookmark.Url.StartsWith("http"))
						if (known.Add(bookmark.Url))
						{
							Storage.Bookmarks.Add(bookmark); added++;
						}
						else // known already: a bookmark without a folder takes the first one another browser gives it
						{
							var index = Storage.Bookmarks.FindIndex(x => x.Url == bookmark.Url);
							if (bookmark.Folder is { Length: > 0 } && Storage.Bookmarks[index].Folder is not { Length: > 0 } && retagged.Add(bookmark.Url))
								Storage.Bookmarks[index] = Storage.Bookmarks[index] with { Folder = bookmark.Folder };
						}
			}
			catch (Exception ex) { App.LogError(ex); }
			results.Add((name, added));
		}
		// Saved once at the end, after every browser has been read, even if all of them failed.
		Storage.SaveBookmarks();
		return results;
	}

	/// <summary>
	/// Fills in the icons the set has none for, from each Chromium profile's Favicons
	/// database, matched by host.
	/// </summary>
	public static int ImportIcons()
	{
		// The hosts of bookmarks that have no stored icon, in lower case. This set is emptied as
		// icons are found, and once it is empty the remaining profiles are skipped.
		var missing = Storage.Bookmarks.Select(b => UrlHelper.Host(b.Url)?.ToLowerInvariant()).Where(h => h is not null && !Favicons.Has(h)).Select(h => h!).ToHashSet();
		var added = 0;
		foreach (var userData in (IEnumerable<string>)[Path.Combine(Local, "Microsoft", "Edge", "User Data"), Path.Combine(Local, "Google", "Chrome", "User Data")])
		{
			if (missing.Count == 0 || !Directory.Exists(userData)) continue;
			foreach (var path in Directory.GetDirectories(userData).Select(d => Path.Combine(d, "Favicons")).Where(File.Exists))
			{
				// The browser holds this file open; a copy reads like any other file
				var file = Path.Combine(Path.GetTempPath(), $"ixmedex-favicons-{Guid.NewGuid():N}.db");
				try
				{
					File.Copy(path, file);
					// Widths from 16 to 32, largest first, so the first icon stored for a host is
					// the sharpest one in range. Later rows for that host are ignored because the
					// host has already left the set.
					const string sql = "SELECT m.page_url, b.image_data FROM icon_mapping m JOIN favicon_bitmaps b ON b.icon_id = m.icon_id WHERE b.width BETWEEN 16 AND 32 ORDER BY b.width DESC";
					foreach (var (page, bytes) in Sqlite.QueryBlob(file, sql))
					{
						var host = UrlHelper.Host(page)?.ToLowerInvariant();
						if (host is not null && missing.Contains(host) && Favicons.Store(host, bytes))
						{
							// A host leaves the set only when Store accepts the bytes, so a
							// rejected image lets a later row or profile try again.
							missing.Remove(host);
							added++;
						}
					}
				}
				catch (Exception ex) { App.LogError(ex); }
				finally { try { File.Delete(file); } catch { } }
			}
		}
		return added;
	}

	// --- SQLite, read through the copy that ships with Windows

	private static class Sqlite
	{
		private const string Dll = "winsqlite3.dll";
		/// <summary>
		/// SQLITE_ROW. Any other step result, whether done or an error, ends the loop.
		/// </summary>
		private const int Row = 100;

		[DllImport(Dll, CharSet = CharSet.Unicode)] private static extern int sqlite3_open16(string file, out nint db);
		[DllImport(Dll)] private static extern int sqlite3_close(nint db);
		[DllImport(Dll, CharSet = CharSet.Unicode)] private static extern int sqlite3_prepare16_v2(nint db, string sql, int bytes, out nint stmt, nint tail);
		[DllImport(Dll)] private static extern int sqlite3_step(nint stmt);
		[DllImport(Dll)] private static extern nint sqlite3_column_text16(nint stmt, int col);
		[DllImport(Dll)] private static extern int sqlite3_finalize(nint stmt);
		[DllImport(Dll)] private static extern int sqlite3_column_count(nint stmt);
		[DllImport(Dll)] private static extern nint sqlite3_column_blob(nint stmt, int col);
		[DllImport(Dll)] private static extern int sqlite3_column_bytes(nint stmt, int col);

		public static List<(string Url, byte[] Bytes)> QueryBlob(string file, string sql)
		{
			var rows = new List<(string, byte[])>();
			// Open can hand back a handle even when it fails, so the handle is closed on this path
			// as well.
			if (sqlite3_open16(file, out var db) != 0) { sqlite3_close(db); return rows; }
			try
			{
				if (sqlite3_prepare16_v2(db, sql, -1, out var stmt, 0) != 0) return rows;
				try
				{
					while (sqlite3_step(stmt) == Row)
					{
						var text = Marshal.PtrToStringUni(sqlite3_column_text16(stmt, 0)) ?? "";
						var size = sqlite3_column_bytes(stmt, 1);
						var bytes = new byte[size];
						// An empty or NULL blob reports 0 bytes and gives an empty array without
						// reading the pointer.
						if (size > 0) Marshal.Copy(sqlite3_column_blob(stmt, 1), bytes, 0, size);
						rows.Add((text, bytes));
					}
				}
				finally { sqlite3_finalize(stmt); }
			}
			finally { sqlite3_close(db); }
			return rows;
		}

		public static List<string[]> Query(string file, string sql)
		{
			var rows = new List<string[]>();
			if (sqlite3_open16(file, out var db) != 0) { sqlite3_close(db); return rows; }
			try
			{
				if (sqlite3_prepare16_v2(db, sql, -1, out var stmt, 0) != 0) return rows;
				try
				{
					while (sqlite3_step(stmt) == Row)
					{
						var count = sqlite3_column_count(stmt);
						var row = new string[count];
						for (var i = 0; i < count; i++)
							row[i] = Marshal.PtrToStringUni(sqlite3_column_text16(stmt, i)) ?? "";
						rows.Add(row);
					}
				}
				finally { sqlite3_finalize(stmt); }
			}
			finally { sqlite3_close(db); }
			return rows;
		}
	}

	// --- Firefox: one folder per row of moz_bookmarks, one bookmark per joined url row

	private static IEnumerable<Bookmark> Firefox()
	{
		var profiles = Path.Combine(Roaming, "Mozilla", "Firefox", "Profiles");
		if (!Directory.Exists(profiles)) return [];
		var all = new List<Bookmark>();
		foreach (var places in Directory.GetDirectories(profiles).Select(d => Path.Combine(d, "places.sqlite")).Where(File.Exists))
		{
			// The browser holds places.sqlite open: a copy, with its WAL beside it,
			// reads like any other file
			var file = Path.Combine(Path.GetTempPath(), $"ixmedex-places-{Guid.NewGuid():N}.sqlite");
			try
			{
				File.Copy(places, file);
				// Recent changes can still sit in the WAL file, so it is copied beside the
				// database copy under the matching name.
				if (File.Exists(places + "-wal")) File.Copy(places + "-wal", file + "-wal");
				var folders = Sqlite.Query(file, "SELECT id, parent, COALESCE(title, ''), guid FROM moz_bookmarks WHERE type = 2")
					.ToDictionary(r => r[0], r => (Parent: r[1], Title: r[2], Guid: r[3]));
				all.AddRange(Sqlite.Query(file, "SELECT p.url, COALESCE(b.title, p.title, ''), b.parent FROM moz_bookmarks b JOIN moz_places p ON p.id = b.fk WHERE b.type = 1 ORDER BY b.parent, b.position")
					.Select(r => new Bookmark(UrlHelper.Clean(r[0]), r[1], FfPath(r[2]))));

				// The folder path up to the roots: under the toolbar it stands as it is,
				// under any other root it files under Others
				string[] FfPath(string id)
				{
					var path = new List<string>();
					// The depth cap of 50 ends the walk on a parent chain that loops back on
					// itself.
					for (var seen = 0; folders.TryGetValue(id, out var f) && seen++ < 50; id = f.Parent)
					{
						// The toolbar root returns the path alone, so the bar's folders sit at the
						// top level just as they do for Chromium's bookmark_bar.
						if (f.Guid == "toolbar_____") { path.Reverse(); return path.ToArray(); }
						if (f.Guid is "menu________" or "unfiled_____" or "mobile______" or "root________") break;
						path.Add(f.Title);
					}
					path.Reverse();
					return [Others, .. path];
				}
			}
			finally { try { File.Delete(file); File.Delete(file + "-wal"); File.Delete(file + "-shm"); } catch { } }
		}
		return all;
	}

	// --- Chromium: arbitrarily nested folders in one JSON file per profile

	private static IEnumerable<Bookmark> Chromium(string userData)
	{
		if (!Directory.Exists(userData)) yield break;
		foreach (var file in Directory.GetDirectories(userData).Select(d => Path.Combine(d, "Bookmarks")).Where(File.Exists))
			foreach (var b in ParseChromium(File.ReadAllText(file))) yield return b;
	}

	public static List<Bookmark> ParseChromium(string json)
	{
		using var doc = JsonDocument.Parse(json);
		var result = new List<Bookmark>();
		foreach (var root in doc.RootElement.GetProperty("roots").EnumerateObject())
			if (root.Value.ValueKind == JsonValueKind.Object)
				// The bar's contents stay at the top; every other root files under Others.
				result.AddRange(Walk(root.Value, root.Name == "bookmark_bar" ? [] : [Others]));
		return result;
	}

	private static IEnumerable<Bookmark> Walk(JsonElement node, string[] path)
	{
		if (!node.TryGetProperty("children", out var children)) yield break;
		foreach (var child in children.EnumerateArray())
		{
			var name = child.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
			// Any child not typed "url" is treated as a folder; a child without "children"
			// contributes nothing.
			if (child.TryGetProperty("type", out var type) && type.GetString() == "url")
				yield return new Bookmark(UrlHelper.Clean(child.GetProperty("url").GetString() ?? ""), name, path);
			else
				foreach (var b in Walk(child, [.. path, name])) yield return b;
		}
	}
}
