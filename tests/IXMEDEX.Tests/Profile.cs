global using Xunit;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // o núcleo é estático

namespace IXMEDEX.Tests;

/// <summary>Each test gets a fresh profile folder in the temp dir, with the weather off (no network) and Portuguese pinned.</summary>
public abstract class InProfile : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("ixmedex-").FullName;
    protected readonly List<Exception> Errors = [];

    protected InProfile()
    {
        CoreHooks.PreferredLanguage = () => "pt";
        CoreHooks.LogError = Errors.Add;
        L.Reset();
        Storage.UseDir(Dir);
        Reload();
    }

    /// <summary>Starts the program again on the same folder, as the app does (Storage.LoadAll).</summary>
    protected static void Reload()
    {
        Storage.LoadAll();
        Storage.Settings.Weather = false;
    }

    protected void Put(string name, object value) => File.WriteAllText(Path.Combine(Dir, name), JsonSerializer.Serialize(value));

    protected T Read<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Dir, name)))!;

    protected static HistoryEntry Visit(string url, double daysAgo) => new(url, url, DateTime.Now.AddDays(-daysAgo));

    public void Dispose()
    {
        CoreHooks.LogError = _ => { };
        CoreHooks.FaviconFile = _ => null;
        Directory.Delete(Dir, true);
    }
}
