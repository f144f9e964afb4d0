using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Threading;

namespace IXMEDEX;

// Ciclo de vida da aplicação: ponto de entrada, escolha de perfil, instância única
// e exceções globais.
public partial class App : Application
{
    public static readonly string Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public App()
    {
        // Hooks are set here, before OnStartup, so shared code can log and translate from its very
        // first call.
        CoreHooks.LogError = LogError;
        CoreHooks.PreferredLanguage = () => Profiles.Language;
        CoreHooks.FaviconFile = h => Favicons.Has(h) ? Favicons.FileFor(h) : null;
        CoreHooks.NewTabAssistHtml = NewTabAssist.Html;

        // Exceções não tratadas: ficam registadas e, na interface, avisa-se sem fechar a aplicação.
        DispatcherUnhandledException += (_, e) =>
        {
            LogError(e.Exception);
            var message = e.Exception.Message;
            MessageBox.Show(string.IsNullOrEmpty(message) ? e.Exception.GetType().Name : message, L.T("IXMEDEX — erro inesperado"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking it handled keeps the application running after the warning.
            e.Handled = true;
        };
        // This handler cannot stop the process from ending; it only leaves a trace in the log.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) LogError(ex);
        };
    }

    // Entregue pelo Windows ao iniciar logo depois de acordar — para ignorar
    // o erro que naquele instante aparece do nada (página que não se alcança,
    // Wi-Fi ainda a religar, DNS a falhar).
    public static DateTime? LastPowerResume { get; private set; }

    // Sessão em encerramento (desligar/terminar sessão) — as páginas cancelam o navegador cujos processos se preparam para morrer à destra.
    public static bool Ending { get; private set; }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        Ending = true;
        base.OnSessionEnding(e);
    }

    // Regista a exceção em erros.log, para depois de um encerramento inesperado ficar rasto no perfil.
    public static void LogError(Exception ex)
    {
        // Every failure is swallowed, since this runs inside the exception handlers and must not
        // throw again.
        try { File.AppendAllText(Path.Combine(Storage.Dir, "erros.log"), $"{DateTime.Now:s} IXMEDEX {Version}\n{ex}\n\n"); }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // An update failure is only logged, so the exit still completes.
        try { Updater.ApplyOnExit(); }
        catch (Exception ex) { LogError(ex); }
        base.OnExit(e);
    }

    ////////////////////////////////////////////////////////////////////////////////////////////// Arranque

    protected override void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Contains("--uninstall"))
        {
            Installer.Uninstall();
            Shutdown();
            return;
        }

        if (Installer.ShouldInstall(e.Args))
        {
            Installer.Install();
            Shutdown();
            return;
        }

        // --profile NOME escolhe o perfil no arranque; o resto dos argumentos são URLs vindas
        // de outras aplicações, que se abrem num separador.
        var args = e.Args.ToList();
        string? profileId = null;
        var profileAt = args.IndexOf("--profile");
        if (profileAt >= 0)
        {
            profileId = profileAt + 1 < args.Count ? args[profileAt + 1] : null;
            // When --profile is the last argument, only the flag is removed. With ["x",
            // "--profile"], profileAt 1 and Count 2 remove one item.
            args.RemoveRange(profileAt, Math.Min(2, args.Count - profileAt));
        }
        var urlArgs = SingleInstance.UrlArgs(args);

        Profiles.RetryPendingDeletes();

        // An explicit profile wins. With URLs to open or a single profile, the last profile is
        // used, and only otherwise is the chooser shown.
        var profile = Profiles.Find(profileId) ?? (urlArgs.Count > 0 || !Profiles.Many ? Profiles.Last : ChooseProfile());
        if (profile == null) { Shutdown(); return; }
        Profiles.Use(profile);

        if (!SingleInstance.Claim(urlArgs))
        {
            Shutdown();   // no perfil escolhido já há uma janela aberta — entregou-lhe o pedido e saiu
            return;
        }

        // Removed only after Claim, so the marker still reaches a running window but opens no tab
        // here.
        urlArgs.Remove(SingleInstance.NewWindowArg);

        base.OnStartup(e);

        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, p) => { if (p.Mode == Microsoft.Win32.PowerModes.Resume) LastPowerResume = DateTime.Now; };

        var window = new MainWindow(urlArgs, null);
        // WPF windows may only be touched on their own thread, hence the dispatcher; with no
        // active window the request is dropped.
        SingleInstance.Listen(more => Dispatcher.BeginInvoke(() => IXMEDEX.MainWindow.Active?.OpenFromOtherInstance(more)));
        window.Show();
        // ApplicationIdle defers this work until the window is shown and the queue is quiet.
        Dispatcher.BeginInvoke(SetJumpList, DispatcherPriority.ApplicationIdle);
        Dispatcher.BeginInvoke(() => RefreshIconsOnNewVersion(window), DispatcherPriority.ApplicationIdle);
    }

    // Assim que arranca depois de ter sido atualizada, recarrega os ícones "caminho-para-a-app"
    // para que iconam a versão nova. Grava a versão atual sempre (mesmo se já não há nada a
    // fazer) — assim a notificação só dispara na transição real de versões.
    private static void RefreshIconsOnNewVersion(MainWindow window)
    {
        var last = Storage.Settings.LastVersion;
        if (last == Version) return;

        // No toast on a first run (empty last version) or on a downgrade.
        if (!string.IsNullOrEmpty(last) && Updater.IsNewer(Version, last))
            window.ShowToast(L.T("✔ A IXMEDEX foi atualizada para a versão {0}.", Version));

        Storage.Settings.LastVersion = Version;
        Storage.SaveSettings();
        if (Installer.IsInstalledCopy && DefaultBrowser.IsRegistered)
            try { DefaultBrowser.Register(Installer.Exe, false); }
            catch (Exception ex) { LogError(ex); }
        // Tells the shell that associations changed, so it redraws their icons.
        if (Installer.IsInstalledCopy) SHChangeNotify(0x08000000, 0, 0, 0);   // SHCNE_ASSOCCHANGED
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    // A barra de tarefas oferece uma nova janela e um separador privado no perfil atual.
    private void SetJumpList()
    {
        var exe = Environment.ProcessPath ?? "";
        // With a single profile no --profile is passed, since start-up picks the last profile
        // anyway.
        var profileArg = Profiles.Many ? $"--profile {Profiles.Current.Id} " : "";
        var list = new JumpList();
        list.JumpItems.Add(new JumpTask { Title = L.T("Nova janela"), Arguments = profileArg + "--new-window", ApplicationPath = exe, IconResourcePath = exe });
        list.JumpItems.Add(new JumpTask { Title = L.T("Novo separador privado"), Arguments = profileArg + "--private", ApplicationPath = exe, IconResourcePath = exe });
        JumpList.SetJumpList(this, list);
        list.Apply();
    }

    ////////////////////////////////////////////////////////////////////////////////////////////// Perfis

    private Profile? ChooseProfile()
    {
        // Fechar a janela de escolha não encerra a aplicação por si: quem decide é o perfil devolvido.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // No profile is in use yet: the chooser takes the theme of the last one.
        Storage.UseDir(Profiles.DirOf(Profiles.Last));
        Storage.LoadAll();
        IXMEDEX.MainWindow.ApplyAppColors();

        var chosen = ProfileWindows.Choose();
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        return chosen;
    }
}
