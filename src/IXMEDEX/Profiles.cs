using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IXMEDEX;

/// <summary>One profile: a person or a work identity.</summary>
public sealed class Profile
{
    /// <summary>The name shown: the profile's name, or the translated "personal" when it has none.</summary>
    [JsonIgnore]
    public string Display => Name is { Length: > 0 } ? Name : L.T("Pessoal");

    /// <summary>
    /// Id is kept separate from Name, so renaming a profile does not change its Id.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>Name given by the user. Empty = generic.</summary>
    public string Name { get; set; } = "";
    /// <summary>Colour of the profile.</summary>
    public string Color { get; set; } = "#3B82C4";
    /// <summary>The avatar: a figure ("1"–"5"), "" for the initial, or ProfileAvatars.Photo for the photo.</summary>
    public string Avatar { get; set; } = "";
}

/// <summary>
/// Result of the profile dialog's OK: name, colour, avatar and, optionally, the
/// bytes of a new photo.
/// </summary>
public sealed record ProfileEdit(string? Name, string Color, string Avatar, byte[]? Photo = null);

public sealed class ProfileList
{
    public List<Profile> Profiles { get; set; } = [];
    /// <summary>The last profile used.</summary>
    public string Last { get; set; } = "principal";
    /// <summary>
    /// Ids of profiles still waiting to be deleted; kept in the list so they survive a restart.
    /// </summary>
    public List<string> PendingDelete { get; set; } = [];

    /// <summary>UI language.</summary>
    public string? Language { get; set; }
    /// <summary>
    /// Saved alongside Language; set and read outside this class.
    /// </summary>
    public bool LanguageMoved { get; set; }
}

/// <summary>
/// The profiles, kept in one list shared by every profile and every process (profiles.json in
/// Storage.Root). One process runs one profile: opening another profile starts the program again
/// with --profile and its id.
///
/// The main profile "principal" is always in the list and can never be deleted: its data is
/// Storage.Root itself and its browsing data is WebView2's default profile. Every other profile
/// keeps its data in Root\profiles\&lt;id&gt; and its browsing data in the WebView2 profile named by
/// its id.
/// </summary>
public static class Profiles
{
    const string Main = "principal";

    /// <summary>The palette offered for a profile; the first is Profile.Color's default.</summary>
    public static readonly string[] Colors =
        ["#3B82C4", "#2E9E6B", "#D6455D", "#E08A1E", "#8A5CC7", "#1F9FAE", "#C2527F", "#6B7785"];

    static string ListFile => Path.Combine(Storage.Root, "profiles.json");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    static readonly object Lock = new();
    static ProfileList? _data;
    static Profile? _current;

    /// <summary>
    /// Loaded on first use, which may come from L on any thread before any profile is chosen:
    /// nothing here may call L.T.
    /// </summary>
    public static ProfileList Data { get { lock (Lock) return _data ??= Load(); } }

    /// <summary>Reads the list again, with what other windows or processes changed.</summary>
    public static void Reload() { var data = Load(); lock (Lock) _data = data; }

    /// <summary>The profile with this id (or, failing that, this name); null if none.</summary>
    public static Profile? Find(string? id) => id is not { Length: > 0 } ? null
        : Data.Profiles.Find(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
          ?? Data.Profiles.Find(p => string.Equals(p.Name, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The last profile used; the main one when that is gone.</summary>
    public static Profile Last => Find(Data.Last) ?? Find(Main)!;

    public static bool Many => Data.Profiles.Count > 1;

    /// <summary>The profile of this process, as the list now has it, so an edit shows at once.</summary>
    public static Profile Current => Find(_current?.Id) ?? _current ?? Last;

    /// <summary>This process runs profile p: its folder becomes Storage.Dir.</summary>
    public static void Use(Profile p)
    {
        _current = p;
        Storage.UseDir(DirOf(p));
        Change(d => d.Last = p.Id);
    }

    /// <summary>The profile's data folder (its Storage.Dir); the same spelling every time, since
    /// SingleInstance names its mutex after it.</summary>
    public static string DirOf(Profile p) => p.Id == Main ? Storage.Root : Path.Combine(Storage.Root, "profiles", p.Id);

    /// <summary>The WebView2 profile name; null for the main profile, which uses WebView2's default.</summary>
    public static string? EngineName(Profile p) => p.Id == Main ? null : p.Id;

    /// <summary>The folder WebView2 keeps the profile in, under Root\EBWebView.</summary>
    public static string EngineFolder(Profile p) => EngineName(p) ?? "Default";

    /// <summary>Whether some process runs this profile: its single-instance mutex exists.</summary>
    public static bool IsOpen(Profile p)
    {
        if (!Mutex.TryOpenExisting(SingleInstance.NameFor(DirOf(p)), out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// Starts the program on profile p; if p is already open, the new process hands the request
    /// to its window and exits.
    /// </summary>
    public static void Open(Profile p, string? url = null)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!) { ArgumentList = { "--profile", p.Id } };
        if (url != null) start.ArgumentList.Add(url);
        Process.Start(start);
    }

    /// <summary>Adds a profile, saved before returning so a process opened on it finds it.</summary>
    public static Profile Add(ProfileEdit edit)
    {
        var p = new Profile { Name = edit.Name ?? "", Color = edit.Color, Avatar = edit.Avatar };
        Change(d => { p.Id = NewId(d); d.Profiles.Add(p); });
        if (edit.Photo != null) ProfileAvatars.SavePhoto(p, edit.Photo);
        return p;
    }

    public static void Update(Profile p, ProfileEdit edit)
    {
        Change(d =>
        {
            if (d.Profiles.Find(x => x.Id == p.Id) is not { } saved) return;
            saved.Name = edit.Name ?? "";
            saved.Color = edit.Color;
            saved.Avatar = edit.Avatar;
        });
        if (edit.Photo != null) ProfileAvatars.SavePhoto(p, edit.Photo);
    }

    /// <summary>
    /// Takes the profile out of the list and deletes its folders. What cannot be deleted yet (a
    /// file still held) stays in PendingDelete and is tried again at the next start.
    /// </summary>
    public static void Delete(Profile p)
    {
        if (p.Id == Main || p.Id == Current.Id) return;
        Change(d =>
        {
            d.Profiles.RemoveAll(x => x.Id == p.Id);
            d.PendingDelete.Add(p.Id);
            if (d.Last == p.Id) d.Last = Main;
        });
        RetryPendingDeletes();
    }

    public static void RetryPendingDeletes()
    {
        // An id back in the list or still open is left for later; the main profile's folder is
        // Root itself and is never deleted.
        var done = Data.PendingDelete.Where(id => id != Main && !Data.Profiles.Exists(p => p.Id == id)
            && !IsOpen(new Profile { Id = id }) && DeleteFolders(new Profile { Id = id })).ToList();
        if (done.Count > 0) Change(d => d.PendingDelete.RemoveAll(done.Contains));
    }

    static bool DeleteFolders(Profile p)
    {
        try
        {
            foreach (var dir in new[] { DirOf(p), Path.Combine(Storage.Root, "EBWebView", EngineFolder(p)) })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            return true;
        }
        catch (Exception ex) { App.LogError(ex); return false; }
    }

    /// <summary>UI language, shared by every profile; null = follow the system.</summary>
    public static string? Language
    {
        get => Data.Language;
        set => Change(d => d.Language = value is "auto" or "" ? null : value);
    }

    // Short, lower case and digits only: it goes unquoted on a command line and names a folder
    // and a WebView2 profile. An id still pending deletion is never reused.
    static string NewId(ProfileList d)
    {
        while (true)
        {
            var id = string.Concat(Enumerable.Range(0, 8).Select(_ => "abcdefghijklmnopqrstuvwxyz0123456789"[Random.Shared.Next(36)]));
            if (!d.Profiles.Exists(p => p.Id == id) && !d.PendingDelete.Contains(id)) return id;
        }
    }

    // Every change starts from the file as it is now, since other processes write it too.
    static void Change(Action<ProfileList> change)
    {
        Reload();
        change(Data);
        Save(Data);
    }

    /// <summary>Reads the list; if the file is lost, the .bak (as Storage does).</summary>
    static ProfileList Load()
    {
        var list = Storage.Load(ListFile, new ProfileList());
        if (!list.Profiles.Exists(p => p.Id == Main)) list.Profiles.Insert(0, new Profile { Id = Main });
        // The language used to be kept in the main profile's settings.json; it is taken from there
        // once, and saved with the next change (Use, at every start).
        if (!list.LanguageMoved)
        {
            var old = Storage.Load(Path.Combine(Storage.Root, "settings.json"), new Settings()).Language;
            if (old.Length > 0) list.Language = old;
            list.LanguageMoved = true;
        }
        return list;
    }

    // Written as Storage writes its own files: a .tmp first, the old one kept as .bak.
    static void Save(ProfileList list) => Storage.Write(ListFile, JsonSerializer.Serialize(list, Json));
}
