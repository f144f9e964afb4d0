namespace IXMEDEX;

// Pure list-to-list rearrangements of bookmarks, kept out of the UI so
// they stay testable. Every edit mutates `list` in place - Bookmark is a
// record, so "edit" means swap an entry for a new record.
public static class BookmarkEdits {
    // null means the mark predates folders - treat it as unfiled
    public static string[] PathOf(Bookmark b) => b.Folder ?? Array.Empty<string>();

    // A zero-URL entry holds a folder open so empty ones can exist.
    public static bool IsFolderMarker(Bookmark b) => b.Url.Length == 0;

    public static bool StartsWith(string[] path, string[] prefix) =>
        path.Length >= prefix.Length && path.Take(prefix.Length).SequenceEqual(prefix);

    // Every folder that exists, parents first.
    public static List<string[]> AllFolders(List<Bookmark> list) {
        // The root (empty path) is always listed first, even with no bookmarks.
        var folders = new List<string[]> { Array.Empty<string>() };
        foreach (var b in list)
            for (var n = 1; n <= PathOf(b).Length; n++) {
                // Each prefix of a path is added, so a deep folder also produces its parents in
                // order.
                var p = PathOf(b)[..n];
                if (!folders.Any(x => x.SequenceEqual(p))) folders.Add(p);
            }
        return folders;
    }

    // One past the last bookmark inside a folder - where a bookmark moved
    // into it should land (or the end of the list when it's empty).
    private static int EndOf(List<Bookmark> list, string[] folder) {
        var last = list.FindLastIndex(b => StartsWith(PathOf(b), folder));
        return last < 0 ? list.Count : last + 1;
    }

    public static void Move(List<Bookmark> list, Bookmark bm, string[] folder, Bookmark? before = null) {
        var from = list.IndexOf(bm);
        if (from < 0) return;
        list.RemoveAt(from);
        // A before-mark is looked up after removal, so its index already accounts for the gap; if
        // it isn't in the list the mark lands at the folder's end.
        var to = before != null ? list.IndexOf(before) : -1;
        list.Insert(to >= 0 ? to : EndOf(list, folder), bm with { Folder = folder });
    }

    public static void RenameFolder(List<Bookmark> list, string[] path, string name) {
        for (var i = 0; i < list.Count; i++) {
            if (!StartsWith(PathOf(list[i]), path)) continue;
            var p = (string[])PathOf(list[i]).Clone();
            // Replaces only the folder's own segment at depth path.Length-1; deeper segments of
            // subfolders are kept.
            p[path.Length - 1] = name;
            list[i] = list[i] with { Folder = p };
        }
    }

    public static void MoveFolderBefore(List<Bookmark> list, string[] path, Bookmark? before) {
        // Moving a folder before one of its own bookmarks is refused, since that bookmark is taken
        // out with it.
        if (path.Length == 0 || before != null && StartsWith(PathOf(before), path)) return;
        var moved = list.Where(b => StartsWith(PathOf(b), path)).ToList();
        list.RemoveAll(b => StartsWith(PathOf(b), path));
        var to = before != null ? list.IndexOf(before) : -1;
        list.InsertRange(to >= 0 ? to : list.Count, moved);
    }

    public static void MoveFolder(List<Bookmark> list, string[] path, string[] into) {
        // Refuses moving the root or moving a folder into itself or its own subfolder.
        if (path.Length == 0 || StartsWith(into, path)) return;   // not into itself
        var moved = list.Where(b => StartsWith(PathOf(b), path)).ToList();
        list.RemoveAll(b => StartsWith(PathOf(b), path));
        list.InsertRange(EndOf(list, into),
            moved.Select(b => b with { Folder = into.Append(path[^1]).Concat(PathOf(b)[path.Length..]).ToArray() }));
    }
}
