using System.IO;
using System.Runtime.InteropServices;

namespace IXMEDEX;

/// <summary>
/// The text of the pages, indexed by SQLite's full-text search, so that the history
/// search reaches within the pages, not just the addresses.
///
/// Uses the SQLite that ships with Windows (winsqlite3.dll), which has FTS5 compiled in, so
/// no extra library is needed. Where SQLite cannot be opened, nothing is saved and searches
/// find nothing.
/// </summary>
public static class PageText
{
    /// <summary>We do not index pages that are enormous: the search does not gain from them, it just takes up room.</summary>
    private const int MaxChars = 10000;

    /// <summary>Ceiling of the history: nothing lasts more than this.</summary>
    private const int MaxDays = 90;

    private static readonly object Lock = new();
    private static IntPtr _db;
    private static bool _failed, _pruned;
    /// <summary>
    /// -1 is SQLITE_TRANSIENT: SQLite copies each bound string at once, because the managed string
    /// may move after the call returns.
    /// </summary>
    private static readonly IntPtr Transient = new(-1);

    private static string DbFile => Path.Combine(Storage.Dir, "pagetext.db");

    /// <summary>
    /// Records a page whose text has arrived after the navigation. Upsert by URL:
    /// revisiting a page replaces its text and its date.
    /// </summary>
    public static void Save(string url, string title, string body)
    {
        // Cuts to 10000 chars before the lock; a 25000-char body keeps only its first 10000.
        if (body.Length > MaxChars) body = body[..MaxChars];
        lock (Lock)
        {
            if (Open() is not { } db) return;
            // Pruning runs once per session, on the first save, not at startup.
            if (!_pruned) { _pruned = true; Prune(db); }
            // An FTS5 table has no unique key, so the old row is deleted by hand before the
            // insert.
            Run(db, "DELETE FROM pages WHERE url = ?1", url);
            Run(db, "INSERT INTO pages(url, title, body, visited) VALUES (?1, ?2, ?3, ?4)",
                url, title, body, DateTime.Now.ToString("o"));
        }
    }

    /// <summary>
    /// Pages whose text matches the search, best matches first. The last word is a prefix
    /// (the search starts while the word is being typed).
    /// </summary>
    public static List<Hit> Search(string text, int limit = 100)
    {
        // Punctuation in each word becomes a space, as the index splits it: "e-mail" is the phrase
        // "e mail", "c++" becomes "c", and a word made only of symbols is dropped.
        List<string> words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(w => new string(w.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray()).Trim()).Where(w => w.Length > 0).ToList();
        if (words.Count == 0) return [];
        // Words in quotes are treated literally (no operators injected by whoever types).
        string query = string.Join(" ", words.Select((w, i) => i == words.Count - 1 ? "\"" + w + "\"*" : "\"" + w + "\""));
        List<Hit> hits = [];
        lock (Lock)
        {
            if (Open() is not { } db) return hits;
            Query(db,
                "SELECT url, title, visited, snippet(pages, 2, '', '', '…', 14) FROM pages "
                + "WHERE pages MATCH ?1 ORDER BY rank LIMIT " + limit,
                new[] { query }, r =>
                {
                    hits.Add(new Hit(r[0], r[1],
                        DateTime.TryParse(r[2], out var v) ? v : DateTime.MinValue, r[3]));
                });
        }
        return hits;
    }

    /// <summary>Erases all the indexed text (the menu's history and downloads are another thing).</summary>
    public static void Clear()
    {
        lock (Lock) { if (Open() is { } db) Run(db, "DELETE FROM pages"); }
    }

    /// <summary>Erases beyond the window of the setting — at most once per session.</summary>
    private static void Prune(IntPtr db)
    {
        // A setting outside 1..MaxDays-1 (0 included) falls back to the ceiling.
        int keepDays = Storage.Settings.HistoryDays is > 0 and < MaxDays
            ? Storage.Settings.HistoryDays : MaxDays;
        Run(db, "DELETE FROM pages WHERE visited < ?1", DateTime.Now.AddDays(-keepDays).ToString("o"));
    }

    /// <summary>Opens (and creates the table on) the first time. Null if not even SQLite opens.</summary>
    private static IntPtr? Open()
    {
        // Every caller holds Lock, so the handle is opened only once.
        if (_db != IntPtr.Zero) return _db;
        // After one failure SQLite is never tried again this session.
        if (_failed) return null;
        IntPtr db = IntPtr.Zero;
        try
        {
            Directory.CreateDirectory(Storage.Dir);
            if (sqlite3_open16(DbFile, out db) != 0)
            {
                // open16 can return a handle even on error, and it must still be closed.
                sqlite3_close(db);
                _failed = true;
                return null;
            }
            // WAL lets reads go on while a write is in progress.
            Run(db, "PRAGMA journal_mode=WAL");
            // unicode61 = tokenizer that ignores case and accents; title and body are indexed,
            // url and date are only stored to give them back in the search.
            Run(db, "CREATE VIRTUAL TABLE IF NOT EXISTS pages USING fts5("
                + "url UNINDEXED, title, body, visited UNINDEXED, "
                + "tokenize='unicode61 remove_diacritics 2')");
            return _db = db;
        }
        catch (Exception ex)
        {
            // A handle that opened before the failure is closed, so the file is not held.
            if (db != IntPtr.Zero) sqlite3_close(db);
            _failed = true;
            App.LogError(ex);
            return null;
        }
    }

    private static void Run(IntPtr db, string sql, params string[] args) => Query(db, sql, args, null);

    private static void Query(IntPtr db, string sql, string[] args, Action<string[]>? row)
    {
        if (sqlite3_prepare16_v2(db, sql, -1, out IntPtr stmt, IntPtr.Zero) != 0)
            throw new InvalidOperationException("SQLite: " + Marshal.PtrToStringUni(sqlite3_errmsg16(db)));
        try
        {
            for (int i = 0; i < args.Length; i++)
                sqlite3_bind_text16(stmt, i + 1, args[i], args[i].Length * 2, Transient);
            while (true)
            {
                int rc = sqlite3_step(stmt);
                if (rc == 100 && row != null)
                {
                    int cols = sqlite3_column_count(stmt);
                    var cells = new string[cols];
                    for (int c = 0; c < cols; c++)
                        cells[c] = Marshal.PtrToStringUni(sqlite3_column_text16(stmt, c)) ?? "";
                    row(cells);
                }
                else if (rc != 100) // 100 = SQLITE_ROW; anything else (101 = SQLITE_DONE, or an error) ends it
                    break;
            }
        }
        finally { sqlite3_finalize(stmt); }
    }

    public sealed record Hit(string Url, string Title, DateTime Visited, string Snippet);

    // ---- sqlite3 (winsqlite3.dll ships with Windows) ----
    private const string Dll = "winsqlite3.dll";
    [DllImport(Dll, CharSet = CharSet.Unicode)] private static extern int sqlite3_open16(string file, out IntPtr db);
    [DllImport(Dll)] private static extern int sqlite3_close(IntPtr db);
    [DllImport(Dll, CharSet = CharSet.Unicode)] private static extern int sqlite3_prepare16_v2(IntPtr db, string sql, int bytes, out IntPtr stmt, IntPtr tail);
    [DllImport(Dll, CharSet = CharSet.Unicode)] private static extern int sqlite3_bind_text16(IntPtr stmt, int index, string text, int bytes, IntPtr destructor);
    [DllImport(Dll)] private static extern int sqlite3_step(IntPtr stmt);
    [DllImport(Dll)] private static extern int sqlite3_column_count(IntPtr stmt);
    [DllImport(Dll)] private static extern IntPtr sqlite3_column_text16(IntPtr stmt, int col);
    [DllImport(Dll)] private static extern IntPtr sqlite3_errmsg16(IntPtr db);
    [DllImport(Dll)] private static extern int sqlite3_finalize(IntPtr stmt);
}
