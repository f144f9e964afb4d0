/*
 * Installs and uninstalls the program for the current user. Install first asks for confirmation.
 * It then copies the running executable to Exe, and only after that copy succeeds does it add the
 * shortcuts and the uninstall registry entry, since both point at Exe and read its size. Next it
 * re-points an existing browser registration and starts the installed copy. Uninstall removes the
 * shortcuts, the uninstall key and the browser registration, then leaves deleting the folder to a
 * separate shell.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace IXMEDEX;

/// <summary>
/// Per-user installer, no admin rights needed: copies the executable to %LOCALAPPDATA%\Programs\IXMEDEX, adds
/// Start-menu and desktop shortcuts and an entry in Windows' uninstall list.
/// </summary>
public static class Installer
{
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IXMEDEX");
    public static readonly string Exe = Path.Combine(Dir, "IXMEDEX.exe");
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IXMEDEX";

    static string StartMenuLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "IXMEDEX.lnk");
    static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "IXMEDEX.lnk");

    /// <summary>
    /// True only when the running process is the exe at Exe, compared without regard to case.
    /// </summary>
    public static bool IsInstalledCopy =>
        string.Equals(Environment.ProcessPath, Exe, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, "IXMEDEX-Setup.exe" run from a downloads folder returns true, while a copy
    /// named "IXMEDEX.exe" elsewhere installs only when given --install.
    /// </summary>
    public static bool ShouldInstall(string[] args) =>
        args.Contains("--install") || (!IsInstalledCopy &&
            Path.GetFileName(Environment.ProcessPath ?? "").Contains("setup", StringComparison.OrdinalIgnoreCase));

    public static bool Install()
    {
        // On Cancel it returns false before anything is written to disk or the registry.
        if (MessageBox.Show(L.T("Instalar a IXMEDEX {0} em\n{1}?", App.Version, Dir),
                L.T("Instalar a IXMEDEX"), MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK)
            return false;

        try
        {
            Directory.CreateDirectory(Dir);
            // Overwriting lets a reinstall replace an older copy. The message shown for an
            // IOException assumes the installed exe is locked by a running window.
            File.Copy(Environment.ProcessPath!, Exe, true);
        }
        catch (IOException)
        {
            MessageBox.Show(L.T("Feche a IXMEDEX que está aberta e volte a correr o instalador."), L.T("Instalar a IXMEDEX"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // CreateShortcut swallows its own errors, so a failed shortcut never stops the install.
        CreateShortcut(StartMenuLink);
        CreateShortcut(DesktopLink);

        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!)
        {
            key.SetValue("DisplayName", "IXMEDEX");
            key.SetValue("DisplayVersion", App.Version);
            key.SetValue("Publisher", "Rui Tavares");
            key.SetValue("DisplayIcon", Exe + ",0");
            key.SetValue("InstallLocation", Dir);
            key.SetValue("UninstallString", $"\"{Exe}\" --uninstall");
            key.SetValue("URLInfoAbout", "https://repos.example/#ixmedex");
            // The size is stored in kilobytes, so a 150,000,000-byte exe gives 146,484. It must
            // run after the copy, because it reads the installed file.
            key.SetValue("EstimatedSize", (int)(new FileInfo(Exe).Length / 1024), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        // point the registration at the installed copy, but only if IXMEDEX was already registered as a browser
        if (DefaultBrowser.IsRegistered)
        {
            // A failure here is only logged, and the install still counts as successful.
            try { DefaultBrowser.Register(Exe, openSettings: false); }
            catch (Exception ex) { App.LogError(ex); }
        }

        Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = true });
        return true;
    }

    public static void Uninstall()
    {
        // Only program files and registry entries are removed; the data under Storage.Root stays.
        if (MessageBox.Show(L.T("Desinstalar a IXMEDEX?\n\nOs favoritos, o histórico e as definições ficam guardados em {0}, caso volte a instalar.",
                    Storage.Root),
                L.T("Desinstalar a IXMEDEX"), MessageBoxButton.OKCancel, MessageBoxImage.Question)
            != MessageBoxResult.OK)
            return;

        foreach (var link in new[] { StartMenuLink, DesktopLink })
        {
            // A shortcut that is missing or can't be deleted is ignored.
            try { File.Delete(link); } catch { }
        }
        // Passing false means an absent key throws no exception.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        DefaultBrowser.Unregister();
        MessageBox.Show(L.T("A IXMEDEX foi desinstalada."), L.T("Desinstalar a IXMEDEX"));

        // the exe can't delete itself, so a detached shell removes the folder after it exits
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{Dir}\"")
        {
            CreateNoWindow = true, UseShellExecute = false,
        });
    }

    // no native Shell Link COM interop in .NET — WScript.Shell late-binding is the standard workaround
    static void CreateShortcut(string path)
    {
        // Any COM or scripting failure is swallowed, leaving the app without that shortcut.
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = Exe;
            link.WorkingDirectory = Dir;
            link.Description = "Browser IXMEDEX";
            link.Save();
        }
        catch { }
    }
}
