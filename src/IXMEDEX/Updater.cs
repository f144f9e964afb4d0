using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IXMEDEX;

/// <summary>
/// Self-update, like the built-in apps: IXMEDEX fetches a small version file from the update server and,
/// when a newer one exists, downloads the new single-file executable in the background and swaps it in
/// once the app exits. No installer, no service, nothing running when the app is closed.
/// </summary>
public static class Updater
{
    const string Base = "https://repos.example/Apps/IXMEDEX/";
    static string OldExe => Installer.Exe + ".old";
    static string NewExe => Installer.Exe + ".new";

    /// <summary>Version that has been downloaded and will take effect on the next launch.</summary>
    public static string? Pending { get; private set; }

    /// <summary>Start the new build again right after the swap.</summary>
    public static bool Relaunch { get; set; }
    /// <summary>Command line of the window being replaced, carried over so a profile (--profile) or a
    /// private window stays that window.</summary>
    public static List<string> RelaunchArgs { get; set; } = [];

    public static async Task<string> LatestAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        return (await http.GetStringAsync(Base + "version.txt")).Trim();
    }

    /// <summary>Checks and, if there is a newer version, downloads it to the .new file. Returns the version
    /// the file is waiting for, or null if already up to date. Meant to be called from a background timer.</summary>
    public static async Task<string?> CheckAsync()
    {
        // The .old file is cleared only when no update is pending this run.
        if (Pending is null)
            try { File.Delete(OldExe); } catch { }
        // Portable copies never self-update, and only one download happens per run.
        if (!Installer.IsInstalledCopy || Pending is not null)
            return null;

        string latest = await LatestAsync();
        if (!IsNewer(latest, App.Version))
            return null;

        // the whole asset as one stream — HttpClient's default 100 s limit cuts it short mid-transfer
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        string expected = (await http.GetStringAsync(Base + "IXMEDEX.exe.sha256")).Trim().ToLowerInvariant();
        string tmp = NewExe + ".part";
        using (var src = await http.GetStreamAsync(Base + "IXMEDEX.exe.gz"))
        using (var gz = new GZipStream(src, CompressionMode.Decompress))
        using (var dst = File.Create(tmp))
            await gz.CopyToAsync(dst);

        // The size and MZ checks catch an HTML error page before the hash is compared. The
        // published hash is lower-cased to match Sha256Async.
        if (!LooksLikeExe(tmp) || await Sha256Async(tmp) != expected)
        {
            File.Delete(tmp);
            throw new InvalidDataException($"A versão {latest} descarregada não corresponde ao SHA-256 publicado; não foi instalada.");
        }

        // the rename is the last step, so a half-written file is never picked up on the next start
        File.Move(tmp, NewExe, overwrite: true);
        Pending = latest;
        return latest;
    }

    /// <summary>Starts a hidden PowerShell that waits for this process to end, then moves the downloaded
    /// build over the installed one and, if <see cref="Relaunch"/> is set, starts it again.</summary>
    public static void ApplyOnExit()
    {
        // Nothing is swapped unless a complete .new file exists, which only the final rename
        // creates.
        if (!Installer.IsInstalledCopy || !File.Exists(NewExe))
            return;

        Process.Start(new ProcessStartInfo("powershell.exe", SwapArgs(Environment.ProcessId, NewExe, Installer.Exe,
            Relaunch, RelaunchArgs))
        { CreateNoWindow = true, UseShellExecute = false });
    }

    public static string SwapArgs(int pid, string from, string to,
        bool relaunch = false, IEnumerable<string>? args = null)
    {
        // run the new build the way it was started, not as a bare process
        IEnumerable<string> launches = (args?.ToList() is {Count: > 0} list ? list : [""]).Select(a =>
            a.Length == 0 ? $"Start-Process -FilePath {Quote(to)}" : $"Start-Process -FilePath {Quote(to)} -ArgumentList {Quote(a)}");
        // a 60 s wait, then retry the move for 90 s: covers the file still being locked by an antivirus scan
        string script = ($"Wait-Process -Id {pid} -Timeout 60 -ErrorAction SilentlyContinue; " +
                         $"for ($i = 0; $i -lt 180; $i++) {{ if (-not (Test-Path -LiteralPath {Quote(from)})) {{ break }}; " +
                         $"try {{ Move-Item -LiteralPath {Quote(from)} -Destination {Quote(to)} -Force -ErrorAction Stop; break }} " +
                         "catch { Start-Sleep -Milliseconds 500 } }" +
                         (relaunch ? "; " + string.Join("; Start-Sleep -Seconds 1; ", launches) : ""));

        // encoded, so quotes in the paths and arguments can't end the command line's string
        return "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " +
               Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

        // The text goes in single quotes, and any quote-like character is doubled, as PowerShell
        // escapes them. For example, O'Neil becomes 'O''Neil'.
        static string Quote(string p) => "'" + Regex.Replace(p, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
    }

    /// <summary>Numeric comparison, so 2.5.10 counts as newer than 2.5.9.</summary>
    public static bool IsNewer(string latest, string current) =>
        Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;

    public static async Task<string> Sha256Async(string path)
    {
        using var f = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(f)).ToLowerInvariant();
    }

    static bool LooksLikeExe(string path)
    {
        var info = new FileInfo(path);
        // Files under 1,000,000 bytes are rejected, since a real single-file build is far larger.
        if (info.Length < 1_000_000) return false;
        using var f = info.OpenRead();
        return f.ReadByte() == 0x4D && f.ReadByte() == 0x5A; // "MZ"
    }
}
