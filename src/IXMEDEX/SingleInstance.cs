using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace IXMEDEX;

/// <summary>One running window per profile, so links opened from other apps land in the existing window
/// rather than new ones (the way every other browser behaves). Each profile — the installed
/// copy and each portable copy pointed at with <c>--profile</c> — keeps its own window, like
/// other browsers' profiles: competing launchers never signal a window they don't own.</summary>
public static class SingleInstance
{
    static Mutex? _mutex;

    /// <summary>
    /// Each data folder maps to its own mutex and pipe name, and that is what gives one window per
    /// profile.
    /// </summary>
    static string Name => NameFor(Storage.Dir);

    public static string NameFor(string dir)
    {
        // The path is lower-cased first, since Windows paths differ only by case. The hex is cut
        // to 16 chars, so for example a 40-hex SHA-1 becomes IXMEDEX-plus-16.
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes(dir.ToLowerInvariant()));
        return "IXMEDEX-" + Convert.ToHexString(hash)[..16];
    }

    /// <summary>True for the first instance. Otherwise the URLs are handed to the running window and
    /// this process should exit.</summary>
    public static bool Claim(IEnumerable<string> urls)
    {
        // The mutex is kept in a static field so it stays owned for the life of the process.
        _mutex = new Mutex(true, Name, out bool first);
        // If the first instance is there but unreachable, this process carries on as the first
        // instance rather than losing the URLs.
        return first || !Send(Storage.Dir, urls);
    }

    public const string UpdateCloseArg = "ixmedex:update-close";
    public const string PrivateArg = "ixmedex:private";
    public const string NewWindowArg = "ixmedex:new-window";

    // lets the window it hands the link to come to the foreground, which Windows forbids for a background process
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int processId);

    public static bool Send(string dir, IEnumerable<string> lines)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", NameFor(dir), PipeDirection.Out);
            // wait up to 3 s for the profile's running window to accept the connection
            pipe.Connect(3000);
            // -1 is ASFW_ANY: any process may take the foreground, including the receiving window.
            AllowSetForegroundWindow(-1);
            // Lines are joined with newlines. The receiver reads to end of stream and splits on
            // newlines, dropping blanks, so a URL must not contain a newline.
            pipe.Write(Encoding.UTF8.GetBytes(string.Join('\n', lines)));
            return true;
        }
        catch { return false; }
    }

    public static void Listen(Action<string[]> received)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // Only one instance of the pipe exists at a time. A new server is made after
                    // each client, so senders arriving at once wait out the 3 s connect timeout.
                    using var pipe = new NamedPipeServerStream(
                        Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    // If the callback throws, the loop logs nothing, waits 200 ms, and listens
                    // again.
                    received((await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries));
                }
                catch { await Task.Delay(200); }
            }
        });
    }

    /// <summary>Flags (installer switches, etc.) are dropped, so IXMEDEX never tries to open
    /// "ixmedex.exe --uninstall" as a site; only <c>--private</c> and <c>--new-window</c> are passed on.
    /// Existing files become file URLs.</summary>
    public static List<string> UrlArgs(IEnumerable<string> args) =>
        args.Where(a => !a.StartsWith('-') || a is "--private" or "--new-window")
            .Select(a => a switch
            {
                "--private" => PrivateArg,
                "--new-window" => NewWindowArg,
                _ => File.Exists(a) ? new Uri(Path.GetFullPath(a)).AbsoluteUri : a,
            }).ToList();
}
