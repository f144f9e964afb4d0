using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace IXMEDEX;

/// <summary>Make IXMEDEX appear in Windows' list of default browsers.</summary>
public static class DefaultBrowser
{
    const string Name = "IXMEDEX";
    const string ProgId = "GWBURL";
    const string ClientKey = @"Software\Clients\StartMenuInternet\IXMEDEX";

    /// <summary>Register IXMEDEX as a browser. <paramref name="exe"/> defaults to the running executable.</summary>
    public static void Register(string? exe = null, bool openSettings = true)
    {
        // The ProgID and Capabilities keys must name the same executable, so a null path falls
        // back to the running one. Installer passes its installed path to repoint the
        // registration.
        exe ??= Environment.ProcessPath!;
        // The quoted %1 is where Windows puts the link or file path, so paths with spaces reach
        // the app as one argument.
        string open = $"\"{exe}\" \"%1\"";
        // If the icon cannot be written, the ProgID falls back to the executable's first icon.
        string? docIcon = WriteDocIcon(exe);

        // ProgID: handles http and https links
        using (var prog = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId)!)
        {
            prog.SetValue("", "Página IXMEDEX");
            // The empty URL Protocol value marks the ProgID as able to handle URL schemes, not
            // just file types.
            prog.SetValue("URL Protocol", "");
            using (var icon = prog.CreateSubKey("DefaultIcon")!) icon.SetValue("", docIcon ?? exe + ",0");
            using (var command = prog.CreateSubKey(@"shell\open\command")!) command.SetValue("", open);
        }

        // browser identity + which protocols and file types it claims
        using (var client = Registry.CurrentUser.CreateSubKey(ClientKey)!)
        {
            client.SetValue("", Name);
            using (var icon = client.CreateSubKey("DefaultIcon")!) icon.SetValue("", exe + ",0");
            using (var command = client.CreateSubKey(@"shell\open\command")!) command.SetValue("", $"\"{exe}\"");

            // Windows reads Capabilities through the RegisteredApplications value below, so this
            // path and that string must stay in step.
            using var cap = client.CreateSubKey("Capabilities")!;
            cap.SetValue("ApplicationName", Name);
            cap.SetValue("ApplicationDescription", "Browser IXMEDEX");
            cap.SetValue("ApplicationIcon", exe + ",0");
            using (var url = cap.CreateSubKey("URLAssociations")!)
            {
                url.SetValue("http", ProgId);
                url.SetValue("https", ProgId);
            }
            using var fileAssoc = cap.CreateSubKey("FileAssociations")!;
            foreach (var ext in new[] { ".htm", ".html", ".pdf", ".svg" })
                fileAssoc.SetValue(ext, ProgId);
        }

        // listing the app under RegisteredApplications is what puts it in the Default Apps picker
        using (var apps = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")!)
            apps.SetValue(Name, @"Software\Clients\StartMenuInternet\IXMEDEX\Capabilities");

        // Windows leaves the actual default to the user's choice; all IXMEDEX can do is open the picker at its entry.
        if (openSettings)
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=IXMEDEX") { UseShellExecute = true });
    }

    /// <summary>Writes the doc.ico embedded in the app next to the executable, for use as the document icon.
    /// Returns its path, or null if it could not be written.</summary>
    static string? WriteDocIcon(string exe)
    {
        try
        {
            string path = Path.Combine(Path.GetDirectoryName(exe)!, "doc.ico");
            using var src = typeof(DefaultBrowser).Assembly.GetManifestResourceStream("IXMEDEX.doc.ico")!;
            using var dst = File.Create(path);
            src.CopyTo(dst);
            return path;
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            return null;
        }
    }

    /// <summary>
    /// Only the client key is checked, so a partial registration that lost this key counts as
    /// unregistered.
    /// </summary>
    public static bool IsRegistered { get { using var key = Registry.CurrentUser.OpenSubKey(ClientKey); return key is not null; } }

    public static void Unregister()
    {
        // Passing false means missing keys or values are ignored, so Unregister can run on a
        // machine that never registered.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false);
        Registry.CurrentUser.DeleteSubKeyTree(ClientKey, false);
        using var apps = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true);
        apps?.DeleteValue(Name, false);
    }
}
