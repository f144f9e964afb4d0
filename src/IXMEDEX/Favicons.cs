using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IXMEDEX;

/// <summary>
/// The icon of each site (/favicon.ico of the host), shared by every profile and kept on disk.
///
/// Only modern sites already have an icon (a link rel="icon" declared in the HTML) and the
/// browser picks it up by itself. Older sites — the ERP and similar — do not declare an icon,
/// but usually have a /favicon.ico at the root, and that is what we fetch here: in the
/// background, the first time the site is visited, on demand and with no window. Once
/// downloaded it is not downloaded again. The bytes are kept on disk exactly as downloaded;
/// they are only decoded for display.
/// </summary>
public static class Favicons
{
    private static string Dir => Path.Combine(Storage.Dir, "favicons");

    // The cache is kept for the whole session: the host tabs share the same icons.
    private static readonly ConcurrentDictionary<string, Task<ImageSource?>> Cache = new();

    // No window is visibly "downloading", but it is still polite to keep just a few
    // requests in flight at a time.
    private static readonly SemaphoreSlim Downloads = new(4);

    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };
        // Sites do block clients without an identification.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) IXMEDEX");
        return http;
    }

    /// <summary>
    /// A site got its first icon (host, image). Raised when an icon is stored for a host that
    /// had none yet, so that the tabs do not stay with no icon.
    /// </summary>
    public static event Action<string, ImageSource>? Added;

    /// <summary>Where the bytes of the host's icon are (they are not necessarily an image).</summary>
    public static string FileFor(string host) => Path.Combine(Dir, host + ".img");

    /// <summary>
    /// The icon of a site, or null when it does not have one.
    /// With download the icon is downloaded when it is not on disk yet; without it, only what
    /// is already there is used (so that a tab does not start a network request just by existing).
    /// </summary>
    public static Task<ImageSource?> GetAsync(string url, bool download = true)
    {
        string? host = UrlHelper.Host(url);
        // Only http and https addresses get an icon; about:, file: and similar pages always get
        // null, and nothing is cached for them.
        if (host is not { Length: > 0 } || !url.StartsWith("http")) return Task.FromResult<ImageSource?>(null);
        // Lower-case: "ERP.Site.EXAMPLE" and "erp.site.example" are the same site and must not
        // download the icon twice (nor write the same file two different ways).
        host = host.ToLowerInvariant();
        // Without download, a host is looked up only when it is already cached or has a non-empty
        // file, so a tab never starts a request just by being shown.
        if (!download && !Cache.ContainsKey(host) && !Has(host))
            return Task.FromResult<ImageSource?>(null);
        // An empty result is cached too: a site with no icon is not asked about again.
        return Cache.GetOrAdd(host, h => Task.Run(() => Load(h)));
    }

    /// <summary>
    /// Saves the downloaded favicon of a page.
    /// The host of the address is decoded by us, not the page's claim: a site cannot plant
    /// someone else's icon under another domain.
    /// </summary>
    public static void Save(string url, byte[] png)
    {
        string? host = UrlHelper.Host(url);
        if (host is not { Length: > 0 } || !url.StartsWith("http")) return;
        Store(host.ToLowerInvariant(), png);
    }

    /// <summary>Is there already a downloaded icon for this host?</summary>
    public static bool Has(string host)
    {
        try { return new FileInfo(FileFor(host)).Length > 0; }
        catch { return false; }
    }

    /// <summary>Presents a downloaded icon (of a newly visited site). False if the bytes are not an image.</summary>
    public static bool Store(string host, byte[] bytes)
    {
        ImageSource? img = Decode(bytes);
        if (img == null) return false;
        // Only notifies when the site had nothing before: if it already had one, quietly replaces it.
        bool had = Cache.TryGetValue(host, out var old) && old.IsCompletedSuccessfully && old.Result != null;
        // Overwrites any pending Load task, so a later Load result for this host is dropped from
        // the cache.
        Cache[host] = Task.FromResult<ImageSource?>(img);
        if (!had) Added?.Invoke(host, img);
        try
        {
            Directory.CreateDirectory(Dir);
            // Written after the cache update: a disk failure still leaves the icon shown for the
            // session.
            File.WriteAllBytes(FileFor(host), bytes);
        }
        catch { /* presented anyway, just will not stay on disk */ }
        return true;
    }

    // null when the host does not have an icon: kept in the cache too, so as not to ask again.
    private static async Task<ImageSource?> Load(string host)
    {
        string path = FileFor(host);
        try
        {
            // A file on disk is used as it is; an empty one (the site had no icon) only for
            // a week, after which the site is asked again.
            if (File.Exists(path)
                && (new FileInfo(path).Length > 0 || File.GetLastWriteTime(path) > DateTime.Now.AddDays(-7)))
            {
                return Decode(await File.ReadAllBytesAsync(path));
            }
            byte[] bytes = await Download(host);
            Directory.CreateDirectory(Dir);
            // Only an image is saved (even if empty: the "nothing" is remembered), never html; the
            // "nothing" does not overwrite the page's own icon stored while this ran.
            if (Decode(bytes) != null || !Has(host)) await File.WriteAllBytesAsync(path, Decode(bytes) != null ? bytes : []);
            return Decode(bytes);
        }
        catch { return null; }
    }

    /// <summary>
    /// Downloads /favicon.ico as-is, without interpreting its content: a page can answer
    /// 200 with "&lt;html&gt;..." or with an empty body, and that is not an icon.
    /// Empty when it is not available.
    /// </summary>
    private static async Task<byte[]> Download(string host)
    {
        // At most four downloads run at once; the rest wait here, and the finally below releases
        // the slot even when the request throws.
        await Downloads.WaitAsync();
        try
        {
            // Always HTTPS and always the root of the host, whatever path the page had.
            string url = "https://" + host + "/favicon.ico";
            using HttpResponseMessage r = await Http.GetAsync(url);
            // Some pages answer 200 with an html error page instead of the image.
            if (!r.IsSuccessStatusCode || (r.Content.Headers.ContentType?.MediaType?.StartsWith("text") ?? false))
                return [];
            return await r.Content.ReadAsByteArrayAsync();
        }
        catch { return []; }
        finally { Downloads.Release(); }
    }

    /// <summary>
    /// Decodes the bytes into the image shown in the tabs; null when they are not an image.
    /// </summary>
    private static ImageSource? Decode(byte[] bytes)
    {
        if (bytes.Length == 0) return null;
        try
        {
            // Decoded to 32px wide: the tab's 16px is drawn from it.
            BitmapImage bmp = new();
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // Only the width is set, so the height follows the image's shape; a 64x64 icon decodes
            // to 32x32.
            bmp.DecodePixelWidth = 32;
            bmp.StreamSource = new MemoryStream(bytes);
            bmp.EndInit();
            // Load runs on a pool thread, so the image must be frozen before the UI thread can use
            // it.
            bmp.Freeze();  // usable across threads
            return bmp;
        }
        catch { return null; }
    }
}
