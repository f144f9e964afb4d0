using System.Text.Json;

namespace IXMEDEX;

/* Tudo é JSON — fácil de ler e de guardar. */
public sealed class Settings
{
    public string HomePage { get; set; } = "https://www.google.com";
    public bool VerticalTabs { get; set; }
    public string DownloadFolder { get; set; } = "";
    public bool AskWhereToSave { get; set; }
    public bool AdBlock { get; set; } = true;
    public bool ShowBookmarksBar { get; set; } = true;
    public string OnStartup { get; set; } = "continue"; // continue | home
    public bool SaveHistory { get; set; } = true;
    public bool OfferPasswords { get; set; } = true;
    public int HistoryDays { get; set; }               // 0 = para sempre
    public bool RecordShowClicks { get; set; } = true;
    public bool? DarkTheme { get; set; }               // null = seguir o sistema
    public string Language { get; set; } = "";        // "" = seguir o sistema; "pt", "en", "es", ...
    public string SearchUrl { get; set; } = "https://www.google.com/search?q=";
    public bool Maximized { get; set; }
    public string LastVersion { get; set; } = "";      // para mostrar "o que há de novo" ao actualizar
    public List<string> AdBlockAllowed { get; set; } = new();
    public List<string> HiddenExtensions { get; set; } = new();
    public double DevToolsWidth { get; set; } = 520;
    public double ExtensionPanelWidth { get; set; } = 420;
    public string CookieBanners { get; set; } = "reject"; // reject | accept | off
    public double[]? WindowBounds { get; set; }        // x, y, largura, altura
    public Dictionary<string, double> SiteZoom { get; set; } = new();
    public bool SystemPanel { get; set; } = true;      // barra ☰ do lado esquerdo
    public bool Weather { get; set; } = true;          // meteorologia no painel ☰
    public string WeatherCity { get; set; } = "";      // "" = localização automática
    public bool MonoFolders { get; set; }              // pastas do painel em monocromático
    public int? SleepMinutes { get; set; }             // none | automático | n minutos
    public int? DiscardMinutes { get; set; }           // none | automático | n minutos
}

/// <summary>Sessão guardada: um separador (URL + nome + se está fixo).</summary>
public sealed record SessionTab(string Url, string? Title, bool Pinned = false);
public sealed record Bookmark(string Url, string Title, string[]? Folder = null);
/// <summary>Entrada do histórico.</summary>
public sealed record HistoryEntry(string Url, string Title, DateTime Visited);

public static class Storage
{
    public static readonly string Root =   // do utilizador: todos os perfis e os dados do motor (extensões, etc.) — fixa
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXMEDEX");

    /// <summary>Respeita a localização escolhida no arranque.</summary>
    public static string Dir { get; private set; } = "";
    public static void UseDir(string dir) => Dir = dir;

    public static Settings Settings { get; private set; } = new();

    /// <summary>Repõe as preferências — sem tocar no estado da janela, na versão nem nas larguras dos painéis.</summary>
    public static void ResetSettings()
    {
        var fresh = new Settings();
        // These names must match Settings property names exactly; a renamed property would drop
        // out of the kept set and be reset.
        string[] keep = ["WindowBounds", "Maximized", "LastVersion", "DevToolsWidth", "ExtensionPanelWidth"];
        // Each value is copied over in place rather than replacing the Settings object, so code
        // that holds a reference to Settings still sees the change.
        foreach (var p in typeof(Settings).GetProperties().Where(p => p.CanWrite && !keep.Contains(p.Name)))
            p.SetValue(Settings, p.GetValue(fresh));
        SaveSettings();
    }

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
    };

    const int MaxHistory = 5000;

    static Task<List<HistoryEntry>>? _historyLoad;     // o histórico pode ser grande — lê-se em paralelo
    static List<HistoryEntry>? _history;

    /// <summary>Quantos dias o histórico recente guarda antes de passar para o arquivo antigo.</summary>
    public const int ArchiveDays = 15;
    const int MaxArchive = 50_000;                     // tecto do que é guardado de tudo o que passou

    static List<HistoryEntry>? _archive;
    static bool _archiveDirty;

    /// <summary>Histórico recente (até 15 dias) — o que aparece por defeito e no ecrã do histórico.</summary>
    public static List<HistoryEntry> History
    {
        // Blocks on the background read started by LoadAll the first time History is used; before
        // LoadAll has run it yields an empty list, and later reads never touch the task again.
        get => _history ??= _historyLoad?.Result ?? [];
    }

    /// <summary>O que passou da janela de 15 dias. Só se carrega quando é preciso (a busca ou o separador de antigos).</summary>
    public static List<HistoryEntry> HistoryArchive => _archive ??= Load("history-archive.json", new List<HistoryEntry>());
    public static List<Bookmark> Bookmarks { get; private set; } = new();
    public static Dictionary<string, bool> Permissions { get; private set; } = new();

    static string P(string name)
        => Path.Combine(Dir, name);


    /// <summary>Lê um JSON; se o ficheiro principal se perder (disco cheio a meio da escrita…), usa o de recuperação.</summary>
    public static T Load<T>(string name, T fallback)
    {
        // The main file is tried first and the .bak second. A file that exists but deserializes to
        // null, or fails to parse, falls through to the next one.
        foreach (var path in new[] { P(name), P(name) + ".bak" })
        {
            try { if (File.Exists(path) && JsonSerializer.Deserialize<T>(File.ReadAllText(path)) is { } value) return value; }
            catch (Exception ex) { CoreHooks.LogError(new IOException(path + " ilegível", ex)); }
        }
        return fallback;
    }

    /// <summary>Chamado se gravar der erro — avisa o utilizador em vez de perder o que se mudou.</summary>
    public static event Action<string>? Failed;

    /// <summary>Grava com escrita segura: primeiro um .tmp, depois troca — nunca fica a meio.</summary>
    public static void Write(string name, string text)
    {
        var path = P(name);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The text goes fully to .tmp before the target is touched, so a failure here leaves
            // the old file as it was.
            File.WriteAllText(path + ".tmp", text);
            // File.Replace needs the destination to exist; on the first save there is nothing to
            // back up, so a plain move is used.
            if (File.Exists(path))
                File.Replace(path + ".tmp", path, path + ".bak");   // guarda o anterior como recuperação
            else File.Move(path + ".tmp", path);
        }
        catch (Exception ex) { CoreHooks.LogError(ex); Failed?.Invoke(L.T("Não foi possível gravar {0}: {1}", name, ex.Message)); }
    }

    static void Save<T>(string name, T value)
        => Write(name, JsonSerializer.Serialize(value, Json));

    public static void LoadAll()
    {
        Settings = Load("settings.json", new Settings());
        _history = null;
        _archive = null;
        // Only the history read runs off the calling thread; the other files load synchronously.
        // The archive is cleared to null here and loads again lazily when first used.
        _historyLoad = Task.Run(() => Load("history.json", new List<HistoryEntry>()));
        Bookmarks = Load("bookmarks.json", new List<Bookmark>())
            .Select(b => b with { Url = UrlHelper.Clean(b.Url) }).ToList();   // reescreve o que vier de versões antigas
        Permissions = Load("permissions.json", new Dictionary<string, bool>());
    }

    public static void SaveSettings() => Save("settings.json", Settings);
    public static void SaveBookmarks() => Save("bookmarks.json", Bookmarks);
    public static void SavePermissions() => Save("permissions.json", Permissions);
    public static void SaveHistory()
    {
        ArchiveOld();                           // o que passou dos 15 dias vai para o arquivo antigo
        Save("history.json", History);
        // The archive is written only if it was loaded and changed; if it was never loaded there
        // is nothing in memory to overwrite the file with.
        if (_archiveDirty && _archive is not null) { Save("history-archive.json", _archive); _archiveDirty = false; }
        HistoryDirty = false;
    }

    /// <summary>Passa para o arquivo antigo o que já é mais velho que a janela de 15 dias (ou que o tecto do histórico).
    /// Como a lista está ordenada do mais recente para o mais antigo, o corte é um único ponto — logo os dois ficheiros
    /// não se sobrepõem e nada deixa de aparecer entre eles.</summary>
    public static void ArchiveOld()
    {
        var limit = DateTime.Now.AddDays(-ArchiveDays);
        // History is kept newest first, so the first entry older than the window marks where
        // everything after it is older too; -1 means nothing has passed the window.
        int cut = History.FindIndex(h => h.Visited < limit);
        // When the list is over the cap but the age cut falls beyond it or is missing, the cut
        // moves to MaxHistory. With 5200 entries all recent, entries 5000..5199 go to the archive.
        if (History.Count > MaxHistory && (cut < 0 || cut > MaxHistory)) cut = MaxHistory;
        if (cut < 0) return;                                // nada a passar para o arquivo
        var old = History.GetRange(cut, History.Count - cut);
        History.RemoveRange(cut, old.Count);
        // Moved entries are older than the recent list, yet they may be newer than some archived
        // ones, so a sort follows the insert.
        HistoryArchive.InsertRange(0, old);
        HistoryArchive.Sort((a, b) => b.Visited.CompareTo(a.Visited));      // os passados podem vir fora de ordem
        // Trims the oldest entries past 50,000; those are lost for good, not moved anywhere.
        if (HistoryArchive.Count > MaxArchive) HistoryArchive.RemoveRange(MaxArchive, HistoryArchive.Count - MaxArchive);
        _archiveDirty = true;
        HistoryDirty = true;
    }

    /// <summary>Apaga do recente e do arquivo o que corresponde ao predicado. Devolve quantos foram.</summary>
    public static int RemoveHistory(Predicate<HistoryEntry> match)
    {
        int fromRecent = History.RemoveAll(match);
        int fromArchive = HistoryArchive.RemoveAll(match);
        if (fromArchive > 0) _archiveDirty = true;
        // Saving runs only when something was actually removed, and it also archives old entries
        // as part of the save.
        if (fromRecent + fromArchive > 0) SaveHistory();
        return fromRecent + fromArchive;
    }

    /// <summary>Apaga o histórico todo — recente e arquivo.</summary>
    public static void ClearHistory()
    {
        History.Clear();
        // A new empty list replaces the archive without reading it from disk, so the file gets
        // overwritten with an empty list.
        _archive = [];
        _archiveDirty = true;
        SaveHistory();
    }

    /// <summary>Guarda uma visita (a de cima repetida não duplica). O disco é escrito pelo tick ao fim do minuto.</summary>
    public static void AddHistory(string url, string title)
    {
        if (!Settings.SaveHistory || !url.StartsWith("http") || UrlHelper.IsNewTab(url)) return;
        // Removing every earlier copy keeps each URL at most once in the recent list, with the
        // newest visit on top.
        History.RemoveAll(h => h.Url == url);   // o mesmo endereço sobe ao topo
        History.Insert(0, new HistoryEntry(url, title, DateTime.Now));
        // The full archive pass runs only when the cap is exceeded or the last (oldest) entry is
        // past the window, so a normal visit stays cheap.
        if (History.Count > MaxHistory || History[^1].Visited < DateTime.Now.AddDays(-ArchiveDays)) ArchiveOld();
        PruneHistory();
        HistoryDirty = true;
    }

    /// <summary>Só o que foi escrito na tabela mas ainda não gravado — o tick ao fim do minuto grava só se algo mudou.</summary>
    public static bool HistoryDirty { get; private set; }

    public static void PruneHistory()
    {
        // A value of zero or below means history is kept forever, so nothing is pruned.
        if (Settings.HistoryDays <= 0) return;
        var limit = DateTime.Now.AddDays(-Settings.HistoryDays);
        if (History.RemoveAll(h => h.Visited < limit) > 0) HistoryDirty = true;
        // Pruning by age loads the archive if it was not loaded yet.
        if (HistoryArchive.RemoveAll(h => h.Visited < limit) > 0) { _archiveDirty = true; HistoryDirty = true; }
    }

    // --- Sessão: URLs + títulos + se está fixo, para restaurar separadores fixos

    public static List<SessionTab> LoadSession()
        => Load("session.json", new List<JsonElement>())
            .Select(e => e.ValueKind == JsonValueKind.String
                ? new SessionTab(e.GetString() ?? "", null)
                : new SessionTab(e.TryGetProperty("Url", out var u) ? u.GetString() ?? "" : "",
                                 e.TryGetProperty("Title", out var t) ? t.GetString() : null,
                                 e.TryGetProperty("Pinned", out var p) && p.ValueKind == JsonValueKind.True))
            .Where(s => s.Url.Length > 0).ToList();  // aceita os dois formatos

    public static void SaveSession(List<SessionTab> tabs) => Save("session.json", tabs);

    // --- Outras janelas: os separadores de cada uma

    public static List<List<SessionTab>> LoadOtherWindows()
        => Load<List<List<SessionTab>>>("janelas.json", []);

    public static void SaveOtherWindows(List<List<SessionTab>> windows)
        => Save("janelas.json", windows);

    // --- Níveis de zoom por site

    public static double ZoomFor(string url)
        => UrlHelper.Host(url) is { } h && Settings.SiteZoom.TryGetValue(h, out var z) ? z : 1.0;

    public static void SetZoom(string url, double zoom)
    {
        // URLs with no host, or an empty one, get no zoom entry.
        if (UrlHelper.Host(url) is not { Length: > 0 } h) return;
        // A zoom within 1% of 100% removes the site's entry, so the map only holds non-default
        // values. Others are rounded to three decimals. Nothing is saved here; SaveSettings must
        // be called afterwards.
        if (Math.Abs(zoom - 1.0) < .01) Settings.SiteZoom.Remove(h);        // 100% não se guarda
        else Settings.SiteZoom[h] = Math.Round(zoom, 3);
    }

    // --- Bloco de notas (notas.md)

    /// <summary>Nulo (e registado) quando o ficheiro existe mas não se lê — quem chama não grava por cima.</summary>
    public static string? LoadNotes()
    {
        try { return File.Exists(P("notas.md")) ? File.ReadAllText(P("notas.md")) : ""; }
        catch (Exception ex) { CoreHooks.LogError(ex); return null; }
    }

    public static void SaveNotes(string text) => Write("notas.md", text);

    /// <summary>Página inicial gerada — toda em HTML/CSS, para ser fácil de editar.</summary>
    public static string NewTabDir => Path.Combine(Dir, "newtab");

    /// <summary>Guarda a página inicial editada no Storage (newtab/newtab.html).</summary>
    public static void SaveNewTabPage(string html) => Write(Path.Combine("newtab", "newtab.html"), html);

    /// <summary>Sites mais visitados (a partir do histórico).</summary>
    public static IEnumerable<(string Url, string Label)> TopSites(int count)
        => History.Where(h => UrlHelper.Host(h.Url) is not null)
                  .GroupBy(h => UrlHelper.Host(h.Url)!)
                  .OrderByDescending(g => g.Count())
                  .Take(count)
                  .Select(g => ("https://" + g.Key + "/", g.Key.StartsWith("www.") ? g.Key[4..] : g.Key));

    /// <summary>Sugestões para a barra de endereços — nas entradas de agora: favoritos e histórico recente.</summary>
    public static IEnumerable<(string Url, string Title)> Suggest(string text)
    {
        // Inputs shorter than two characters return no suggestions.
        if (text.Length < 2) return [];
        bool matches(string u, string t) => u.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                                         t.Contains(text, StringComparison.OrdinalIgnoreCase);
        return Bookmarks.Where(b => matches(b.Url, b.Title)).Select(b => (b.Url, "★ " + b.Title))
               .Concat(History.Where(h => matches(h.Url, h.Title)).Select(h => (h.Url, h.Title)))
               .DistinctBy(s => s.Url).Take(8);
    }
}
