using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Interop;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace IXMEDEX;

/// <summary>Ajuda remota: o dono pede um código; quem ajuda vê a janela da IXMEDEX e, se o dono deixar, carrega e escreve nela. Uma instância por sessão: cria o código, transmite, e fecha tudo ao terminar.</summary>
internal sealed class RemoteHelp
{
    private const string Api = "https://api.remotehelp.example/api/remote-help/";
    public const string HelperPage = "https://api.remotehelp.example/ajudar";
    private const int Fps = 8;
    private const int MaxWidth = 1920;
    /// <summary>
    /// A single HttpClient is shared by all sessions. The 15-second timeout limits how long the
    /// code window shows «a pedir…» before an error.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static string? _pageHtml;
    private static string PageHtml => _pageHtml ??=
        new StreamReader(typeof(RemoteHelp).Assembly.GetManifestResourceStream("IXMEDEX.remotehelp.html")!).ReadToEnd();

    public static RemoteHelp? Current { get; private set; }

    private readonly MainWindow _main;
    private readonly IntPtr _mainHwnd;
    private Window? _host;       // janela fora do ecrã que aloja o WebView2
    private Window? _codeWin;    // o código a mostrar (antes e durante)
    private Window? _bar;         // a barra da sua IXMEDEX
    private GlowOverlay? _glow;
    private WebView2? _view;
    private CoreWebView2SharedBuffer? _buffer;
    private int _bufW, _bufH;
    private byte[]? _frame;  // última imagem transmitida, para não repetir igual
    private readonly DispatcherTimer _timer;
    private bool _publishing, _control, _paused, _ended;
    private bool _frameInFlight;            // à espera do ack da página
    private string _helperName = "";
    private byte[]? _spare;  // o buffer da imagem anterior, para não alocar a cada imagem
    private DateTime _lastSent;
    private const int HelperWaitSeconds = 45;
    private DispatcherTimer? _wait;  // à espera que o ajudante volte depois de a ligação cair
    private bool _askPending;
    private bool _reconnecting;
    /// <summary>
    /// One entry for each button the helper can press: 0 left, 1 middle, 2 right. Each is true
    /// while a press sent by the helper has no release yet.
    /// </summary>
    private readonly bool[] _held = new bool[3];
    // A barra em cima da janela da IXMEDEX.
    private TextBlock? _barText;
    private Button? _onlyView;
    private Border? _barBorder;
    /// <summary>
    /// The field is null until focus is first reported, so the first CheckFocus after control
    /// changes always sends the current state.
    /// </summary>
    private bool? _lastFocus;  // o que se lhe tinha dito sobre o foco do dono

    private RemoteHelp(MainWindow main)
    {
        _main = main;
        _mainHwnd = new WindowInteropHelper(main).Handle;
        _timer = new DispatcherTimer(DispatcherPriority.Background, main.Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(1000.0 / Fps) };
        _timer.Tick += (_, _) => Tick();
        main.Closed += (_, _) => End(notify: true);
    }

    /// <summary>Arranca a ajuda remota a pedido do dono.</summary>
    public static async void Start(MainWindow main)
    {
        // Only one session runs at a time. A second request offers to end the current one instead
        // of starting another.
        if (Current is not null)
        {
            if (Dialog.Confirm(L.T("Ajuda remota"), L.T("Já está uma ajuda remota a decorrer. Terminá-la?"), L.T("Terminar")))
                Current.End(notify: true);
            return;
        }
        var help = new RemoteHelp(main);
        Current = help;
        try { await help.Begin(); }
        catch (Exception ex)
        {
            App.LogError(ex);
            // End with notify false is used here because no helper has joined yet.
            help.End(notify: false);
            Dialog.Show(L.T("Ajuda remota"), L.T("Não foi possível pedir ajuda. Confirme a ligação à Internet e tente outra vez."));
        }
    }

    private async Task Begin()
    {
        ShowCodeWindow(null);  // «a pedir…» até o código chegar
        var resp = await Http.PostAsJsonAsync(Api + "sessions", new { host = Environment.UserName });
        resp.EnsureSuccessStatusCode();
        var created = (await resp.Content.ReadFromJsonAsync<CreateResponse>(new JsonSerializerOptions(JsonSerializerDefaults.Web)))!;
        // _ended is checked again after every await, because the owner can close the code window
        // and call End while the request is still running.
        if (_ended) return;  // o dono desistiu enquanto o pedido ia a caminho

        // WebView2 fora do ecrã: a página que liga à sala e envia a imagem.
        _host = new Window
        {
            Width = 1, Height = 1, Left = -32000, Top = -32000, WindowStyle = WindowStyle.None,
            ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize, Title = "IXMEDEX ajuda",
        };
        _view = new WebView2();
        _host.Content = _view;
        _host.Show();

        var env = await BrowserTab.SharedEnvironment;
        await _view.EnsureCoreWebView2Async(env, BrowserTab.ControllerOptions(env, true));
        if (_ended) return;
        var wv = _view.CoreWebView2;
        wv.WebMessageReceived += (_, e) => OnPage(e.WebMessageAsJson);
        var loaded = new TaskCompletionSource();
        wv.NavigationCompleted += (_, _) => loaded.TrySetResult();
        wv.NavigateToString(PageHtml);
        // The page must finish loading before "connect" is posted. Earlier messages would have no
        // script listening for them.
        await loaded.Task;

        if (_ended) return;  // fechou a janela enquanto o browser arrancava
        Post(new { cmd = "connect", url = created.Url, token = created.Token });
        ShowCodeWindow(created.Code);
    }

    /// <summary>Envia à página uma mensagem em JSON.</summary>
    private void Post(object msg)
    {
        try { _view?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(msg)); }
        catch { }  // o browser já morreu: o timer e o teardown lidam com isso
    }

    /// <summary>Mensagens que chegam da página: a sala, o ajudante e o estado da ligação.</summary>
    private void OnPage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var d = doc.RootElement;
        switch (d.GetProperty("t").GetString())
        {
            case "joined":  // o ajudante entrou na sala
                if (_ended) break;
                // A second "joined" while the window is already being shared is taken as the
                // helper coming back, not a new request, so the word check is not shown again.
                if (_publishing) { _main.Dispatcher.BeginInvoke(Returned); break; }  // é o regresso dele
                var helperName = d.TryGetProperty("name", out var hn) ? hn.GetString() ?? "" : "";
                var words = "";
                try
                {
                    // The meta field is a JSON string inside the message. If it is missing or
                    // malformed, the words stay empty and the owner sees an empty box rather than
                    // an error.
                    using var m = JsonDocument.Parse(d.GetProperty("meta").GetString() ?? "{}");
                    words = m.RootElement.TryGetProperty("words", out var w) ? w.GetString() ?? "" : "";
                }
                catch { }
                _main.Dispatcher.BeginInvoke(() => Confirm(helperName, words));
                break;
            // The ack may arrive on any thread. It only clears a flag that Tick reads on the next
            // tick.
            case "ack":  // a página recebeu a imagem pendente: pode ir a próxima
                _frameInFlight = false;
                break;
            case "log":
                App.LogError(new Exception("Ajuda remota: " + d.GetProperty("msg").GetString()));
                break;
            case "left":  // a pessoa da outra ponta saiu da sessão
                if (_ended) break;
                _main.Dispatcher.BeginInvoke(() =>
                {
                    // Once sharing has started, a helper who leaves gets HelperWaitSeconds to come
                    // back. Before sharing starts, leaving ends the session at once.
                    if (_publishing) WaitForHelper();  // o ajudante cai e volta: espera-o um pouco
                    else { End(notify: false); _main.ShowToast(L.T("Quem ia ajudar saiu.")); }
                });
                break;
            case "reconnecting":  // a ligação cortou; a página está a voltar a ligar-se sozinha
                if (_ended) break;
                _main.Dispatcher.BeginInvoke(Reconnecting);
                break;
            case "reconnected":   // a ligação está de volta
                if (_ended) break;
                _main.Dispatcher.BeginInvoke(Reconnected);
                break;
            case "disconnected":  // a página desistiu de voltar a ligar
                if (_ended) break;
                var lostMsg = d.TryGetProperty("msg", out var lm) ? lm.GetString() : "?";
                _main.Dispatcher.BeginInvoke(() =>
                {
                    App.LogError(new Exception("Ajuda remota: ligação caiu (" + lostMsg + ")"));
                    End(notify: false);
                    _main.ShowToast(L.T("A ajuda remota terminou: não foi possível voltar a ligar."));
                });
                break;
            case "error":  // a página não conseguiu ligar ao servidor
                if (_ended) break;
                var errMsg = d.TryGetProperty("msg", out var em) ? em.GetString() : "?";
                _main.Dispatcher.BeginInvoke(() =>
                {
                    App.LogError(new Exception(errMsg));
                    End(notify: false);
                    Dialog.Show(L.T("Ajuda remota"), L.T("Não foi possível ligar ao servidor da ajuda remota."));
                });
                break;
            // The x and y values are fractions of the helper's page. GlowOverlay turns them into
            // window positions.
            case "pointer":  // onde o ajudante está a apontar (fracções da página; o overlay transpõe)
                if (_glow is null)
                    break;  // ainda sem anel: ignora-se
                _glow.ShowPointer(d.GetProperty("x").GetDouble(), d.GetProperty("y").GetDouble(),
                    d.GetProperty("click").GetBoolean());
                break;
            case "remote":  // o ajudante a mexer: rato e teclado
                OnRemote(d.GetProperty("d"));
                break;
            case "pointerOut":  // o ajudante afastou o rato: o anel esconde-se até ele voltar
                _glow?.HidePointer();
                break;
        }
    }

    /// <summary>O ajudante entrou: o dono compara as palavras e decide se a partilha começa.</summary>
    private void Confirm(string name, string words)
    {
        // The field is cleared before Close, so its Closed handler does not take this as the owner
        // cancelling.
        var codeWin = _codeWin;
        _codeWin = null;
        codeWin?.Close();
        _helperName = name;
        bool yes = WordsDialog(name, words);
        // The words dialog is modal, and the session may end while it is open. A late answer then
        // changes nothing.
        if (_ended) return;
        if (!yes)
        {
            // The refusal is sent before End posts "leave", so the helper sees why the session
            // ended.
            Post(new { cmd = "send", m = new { t = "recusado" } });
            End(notify: false);
            return;
        }
        _publishing = true;
        Post(new { cmd = "publish" });
        _glow = new GlowOverlay(_main);
        _glow.Show();
        ShowBar();
        _timer.Start();
    }

    /// <summary>Tick a 8 fps: envia uma nova imagem da IXMEDEX, e pausa enquanto está minimizada.</summary>
    private void Tick()
    {
        if (_ended || !_publishing) return;
        SyncWindows();  // acompanha a janela: mover, ecrã novo, minimizar
        var iconic = Native.IsIconic(_mainHwnd);
        if (iconic != _paused)
        {
            _paused = iconic;
            Post(new { cmd = "send", m = new { t = iconic ? "pausa" : "continua" } });
            if (iconic) _main.ShowToast(L.T("Ajuda remota em pausa enquanto a IXMEDEX está minimizada."));
        }
        CheckFocus();
        // The tick skips its turn while a frame is unacknowledged or a capture is still running.
        // At 8 fps a slow machine therefore sends fewer frames instead of queuing them up.
        if (_paused || _frameInFlight || _capturing || _view?.CoreWebView2 is null) return;

        // Janelas que não entram na imagem: as da própria ajuda, a de uma extensão e as outras janelas principais.
        var skip = new HashSet<IntPtr> { Handle(_host), Handle(_glow), Handle(_bar), Handle(_codeWin), Handle(_main.ExtensionPopupWindow) };
        var hidden = HiddenAreas();
        foreach (var w in Application.Current.Windows.OfType<MainWindow>())
            if (!ReferenceEquals(w, _main))
                skip.Add(new WindowInteropHelper(w).Handle);
        // The flag is set on the UI thread before the capture starts and cleared on the UI thread
        // in the continuation, so only one Capture runs at a time.
        _capturing = true;
        // The capture runs on the thread pool. Send and every WebView2 call stay on the
        // dispatcher, through BeginInvoke.
        _ = Task.Run(() => Capture(skip, hidden)).ContinueWith(t =>
            _main.Dispatcher.BeginInvoke(() =>
            {
                _capturing = false;
                if (t.Result is { } f) Send(f);
            }));
    }

    /// <summary>Passa a imagem à página por um buffer partilhado; uma igual à anterior só se repete passados 2 segundos.</summary>
    private void Send(Frame f)
    {
        if (_ended || _view?.CoreWebView2 is not { } wv) return;
        int bytes = f.W * f.H * 4;
        var now = DateTime.UtcNow;
        // Imagem igual à última: não se envia outra vez tão cedo.
        if (_frame is { Length: var len } && len >= bytes && f.W == _bufW && f.H == _bufH
            && new ReadOnlySpan<byte>(f.Pixels, 0, bytes).SequenceEqual(new ReadOnlySpan<byte>(_frame, 0, bytes))
            && now - _lastSent < TimeSpan.FromSeconds(2))
        {
            // The rejected array becomes the spare so Capture can fill it next time instead of
            // allocating a new one.
            _spare = f.Pixels;
            return;
        }
        try
        {
            // A new shared buffer is created only when the size changes. The page receives it once
            // with its w and h, and later frames just overwrite its contents.
            if (_buffer is null || f.W != _bufW || f.H != _bufH)
            {
                _buffer?.Dispose();
                _buffer = wv.Environment.CreateSharedBuffer((ulong)bytes);
                _bufW = f.W;
                _bufH = f.H;
                wv.PostSharedBufferToScript(_buffer, CoreWebView2SharedBufferAccess.ReadOnly,
                    JsonSerializer.Serialize(new { w = f.W, h = f.H }));
            }
            using (var s = _buffer.OpenStream()) s.Write(f.Pixels, 0, bytes);
            // The previous frame's array becomes the spare, and this frame's array becomes the
            // reference for the next duplicate check.
            _spare = _frame;
            _frame = f.Pixels;
            _lastSent = now;
            // No further capture starts until the page replies with "ack", so at most one frame is
            // waiting in the shared buffer at a time.
            _frameInFlight = true;
            Post(new { cmd = "frame", w = f.W, h = f.H });
        }
        catch (Exception ex) { App.LogError(ex); }
    }

    // ------------------------------------------------------------------ captura
    // Corre fora da thread da interface. Cada janela é copiada com o PrintWindow, de baixo para cima,
    // o que funciona mesmo com a janela tapada ou fora do ecrã.
    private bool _capturing;

    private Frame? Capture(HashSet<IntPtr> skip, List<Hidden> hidden)
    {
        if (Native.DwmGetWindowAttribute(_mainHwnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out var ext,
                Marshal.SizeOf<Native.RECT>()) != 0)
            Native.GetWindowRect(_mainHwnd, out ext);
        int w = ext.Right - ext.Left, h = ext.Bottom - ext.Top;
        if (w < 16 || h < 16) return null;  // minimizada ou quase invisível
        // Janelas mais largas do que MaxWidth são logo reduzidas no DIB: menos CPU, menos bytes.
        double scale = w > MaxWidth ? (double)MaxWidth / w : 1;
        // Masking with ~1 rounds both sides down to an even number. For example, a 3001×1001
        // window scales by 1920/3001 to 1920×640 (640.5 is truncated to 640, and 1920 stays 1920).
        // ToScreen applies the same masking, so the helper's fractions map onto the same grid.
        int W = (int)(w * scale) & ~1, H = (int)(h * scale) & ~1;  // medidas pares
        IntPtr sdc = Native.GetDC(IntPtr.Zero), mem = Native.CreateCompatibleDC(sdc);
        // biSize 40 is the size of BITMAPINFOHEADER. The negative height makes the DIB top-down,
        // so the first row of bytes is the top of the window, which is the order the page reads
        // from the buffer.
        var bmi = new Native.BITMAPINFO { biSize = 40, biWidth = W, biHeight = -H, biPlanes = 1, biBitCount = 32 };
        IntPtr dib = Native.CreateDIBSection(sdc, ref bmi, 0, out IntPtr bits, IntPtr.Zero, 0);
        IntPtr old = Native.SelectObject(mem, dib);
        if (scale < 1)
        {
            Native.SetStretchBltMode(mem, Native.HALFTONE);  // com nitidez (STRETCH_HALFTONE): texto legível
            Native.SetBrushOrgEx(mem, 0, 0, IntPtr.Zero);    // exigido pelo HALFTONE
        }
        try
        {
            // As janelas visíveis deste processo que tocam na da IXMEDEX, na ordem de empilhamento.
            var windows = new List<IntPtr>();
            uint pid = (uint)Environment.ProcessId;
            Native.EnumWindows((hwnd, _) =>
            {
                // The main window is added without the visibility, skip or overlap checks, so
                // IndexOf below always finds it while capture runs.
                if (hwnd == _mainHwnd) { windows.Add(hwnd); return true; }  // a própria janela entra sempre
                if (!Native.IsWindowVisible(hwnd) || skip.Contains(hwnd)) return true;
                Native.GetWindowThreadProcessId(hwnd, out uint p);
                if (p != pid) return true;
                Native.GetWindowRect(hwnd, out var wr);
                if (wr.Right <= ext.Left || wr.Left >= ext.Right || wr.Bottom <= ext.Top || wr.Top >= ext.Bottom)
                    return true;
                windows.Add(hwnd);
                return true;
            }, IntPtr.Zero);
            // Da IXMEDEX para cima, de baixo para o topo: o que está por baixo dela não entra.
            int mainIndex = windows.IndexOf(_mainHwnd);
            // EnumWindows lists top-level windows from topmost to bottom, so walking from the main
            // window's index back to 0 paints it first and then each window above it, leaving the
            // topmost window drawn last and on top. Windows below the main window are never
            // painted.
            for (int i = mainIndex; i >= 0; i--)  // EnumWindows dá a ordem do topo para o fundo
            {
                Native.GetWindowRect(windows[i], out var wr);
                PrintInto(windows[i], mem, wr.Left - ext.Left, wr.Top - ext.Top,
                    wr.Right - wr.Left, wr.Bottom - wr.Top, scale);
            }
            PaintHidden(mem, hidden, ext, scale);
            int bytes = W * H * 4;
            var reuse = _spare;
            // The spare array from an earlier frame is reused when it is large enough. It is
            // cleared here so the same array cannot be handed out twice while this frame is still
            // being used.
            var pixels = reuse is not null && reuse.Length >= bytes ? reuse : new byte[bytes];
            _spare = null;
            // The bits are copied out before the finally block deletes the DIB, because that
            // pointer stops being valid once the section is freed.
            Marshal.Copy(bits, pixels, 0, bytes);
            return new Frame(pixels, W, H);
        }
        finally
        {
            Native.SelectObject(mem, old);
            Native.DeleteObject(dib);
            Native.DeleteDC(mem);
            Native.ReleaseDC(IntPtr.Zero, sdc);
        }
    }

    /// <summary>Copia uma janela com o PrintWindow (mesmo tapada) para o DC de destino, reduzida se for preciso.</summary>
    private static void PrintInto(IntPtr hwnd, IntPtr dest, int x, int y, int w, int h, double scale)
    {
        if (w <= 0 || h <= 0) return;
        IntPtr sdc = Native.GetDC(IntPtr.Zero), wdc = Native.CreateCompatibleDC(sdc),
               bmp = Native.CreateCompatibleBitmap(sdc, w, h), old = Native.SelectObject(wdc, bmp);
        if (Native.PrintWindow(hwnd, wdc, Native.PW_RENDERFULLCONTENT))
        {
            if (scale >= 1) Native.BitBlt(dest, x, y, w, h, wdc, 0, 0, Native.SRCCOPY);
            else Native.StretchBlt(dest, (int)(x * scale), (int)(y * scale),
                (int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale), wdc, 0, 0, w, h,
                Native.SRCCOPY);
        }
        Native.SelectObject(wdc, old);
        Native.DeleteObject(bmp);
        Native.DeleteDC(wdc);
        Native.ReleaseDC(IntPtr.Zero, sdc);
    }

    // ------------------------------------------------------------------ o ajudante a mexer

    private static nint Handle(Window? w) => w is null ? IntPtr.Zero : new WindowInteropHelper(w).Handle;
    private static Color Res(string key) => ((SolidColorBrush)Application.Current.Resources[key]).Color;

    private void OnRemote(JsonElement d)
    {
        switch (d.TryGetProperty("t", out var tEl) ? tEl.GetString() : null)
        {
            case "pedeControlo":  // o ajudante pediu: o dono decide, na própria janela, não num balão
                // Only one permission question can be open at a time. Repeated requests while one
                // is pending, or while control is already given, are ignored.
                if (!_publishing || _control || _askPending || _ended) return;
                _askPending = true;
                _main.Dispatcher.BeginInvoke(() =>
                {
                    var text = L.T("{0} pede para mexer na sua IXMEDEX: carregar, escrever e abrir menus. Só dentro da IXMEDEX, nunca no resto do computador.", _helperName) + "\n\n"
                        + L.T("Pode voltar a «Só ver» ou carregar em «Parar» na barra em cima a qualquer momento.");
                    bool yes = Dialog.Show(L.T("Ajuda remota"), text, L.T("Não"), L.T("Deixar mexer")) == 1;
                    // The pending flag is cleared before the _ended check, so a session ending
                    // while the dialog is open does not leave it set.
                    _askPending = false;
                    if (_ended) return;
                    SetControl(yes, yes ? null : "recusou");
                });
                break;
            case "fim":  // o ajudante terminou: tudo se encerra, e o dono sabe o que se passou
                _main.Dispatcher.BeginInvoke(() =>
                {
                    if (_ended) return;
                    End(notify: false);
                    _main.ShowToast(L.T("{0} terminou a ajuda remota.", _helperName));
                });
                break;
            case "largar":  // o ajudante largou o controlo: volta a só ver
                _main.Dispatcher.BeginInvoke(() => SetControl(false, "ajudante"));
                break;
            case "b": case "k": case "m": case "w":  // rato, teclas, movimento, roda
                if (_control)
                {
                    // Clone copies the element out of the JsonDocument, which OnPage disposes as
                    // soon as it returns, before the queued Inject runs.
                    var input = d.Clone();  // o documento é libertado antes de a ação correr
                    _main.Dispatcher.BeginInvoke(() => Inject(input));
                }
                break;
        }
    }

    /// <summary>Muda o modo, com a barra a mostrar e a dizer quem é que manda.</summary>
    private void SetControl(bool on, string? why)
    {
        if (_ended || !_publishing) return;
        if (!on) ReleaseInput();  // saiu do controlo: os botões do rato não ficam presos
        _control = on;
        _lastFocus = null;  // o foco volta a ser contado
        Post(new { cmd = "send", m = new { t = "controlo", on, why } });  // e o browser do ajudante sabe a razão
        if (_barText is not null) _barText.Text = on
            ? L.T("{0} está a mexer na sua IXMEDEX", _helperName)
            : L.T("{0} está a ver a sua IXMEDEX", _helperName);
        if (_onlyView is not null) _onlyView.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (_barBorder is not null) _barBorder.Background =
            (Brush)Application.Current.Resources[on ? "AssistControlBar" : "AssistViewBar"];  // a cor avisa do modo
        _glow?.SetColor(Res(on ? "AssistControlGlow" : "AssistViewGlow"));
        if (on) _glow?.HidePointer();  // o anel é para dizer «está aqui»: a mexer, só distrai
        SyncWindows();
        if (on)
            _main.ShowToast(L.T("{0} pode mexer na sua IXMEDEX. Carregue em «Só ver» na barra para parar.", _helperName));
        else if (why == "ajudante")
            _main.ShowToast(L.T("{0} deixou de mexer: só vê.", _helperName));
    }

    /// <summary>Conta ao ajudante se o foco está numa janela da IXMEDEX — só quando muda, e só com controlo.</summary>
    private void CheckFocus()
    {
        if (!_control) return;
        var ours = ForegroundIsOurs();
        if (ours == _lastFocus) return;
        _lastFocus = ours;
        Post(new { cmd = "send", m = new { t = ours ? "comFoco" : "semFoco" } });
    }

    /// <summary>Se a janela é da IXMEDEX: a janela principal ou um diálogo do mesmo processo; não a barra, o alojamento, o anel nem outra janela principal.</summary>
    private bool IsOurs(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return false;
        // GA_ROOT gives the top-level window, so a click on a child control is judged by the
        // window that owns it.
        var root = Native.GetAncestor(hwnd, Native.GA_ROOT);
        if (root == _mainHwnd) return true;
        if (root == Handle(_bar) || root == Handle(_host) || root == Handle(_glow)) return false;
        Native.GetWindowThreadProcessId(root, out uint pid);
        if (pid != Environment.ProcessId) return false;
        // Another MainWindow of this process counts as not ours, so the helper cannot act in a
        // second browser window even though it belongs to the same process.
        return HwndSource.FromHwnd(root)?.RootVisual is not MainWindow;  // os outros diálogos da IXMEDEX
    }

    /// <summary>Se a janela em primeiro plano é da IXMEDEX.</summary>
    private bool ForegroundIsOurs() => IsOurs(Native.GetForegroundWindow());

    /// <summary>As coordenadas chegam como fração (0…1) da página dele, que tem o mesmo aspeto da janela.</summary>
    private bool ToScreen(JsonElement d, out int x, out int y)
    {
        x = y = 0;
        if (!d.TryGetProperty("x", out var xEl) || !d.TryGetProperty("y", out var yEl)) return false;
        if (Native.DwmGetWindowAttribute(_mainHwnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out var ext,
                Marshal.SizeOf<Native.RECT>()) != 0)
            Native.GetWindowRect(_mainHwnd, out ext);
        // com as medidas da imagem (pares)
        int w = (ext.Right - ext.Left) & ~1, h = (ext.Bottom - ext.Top) & ~1;
        // The fractions are clamped to 0…1 and multiplied by size minus 1. On a 1000-pixel-wide
        // window, x=1 lands on pixel 999, still inside the window.
        double fx = Math.Clamp(xEl.GetDouble(), 0, 1), fy = Math.Clamp(yEl.GetDouble(), 0, 1);
        x = ext.Left + (int)Math.Round(fx * (w - 1));
        y = ext.Top + (int)Math.Round(fy * (h - 1));
        return true;
    }

    private void Inject(JsonElement d)
    {
        // Every input is checked again on the UI thread, because control, pause or focus may have
        // changed between the message arriving and this call.
        if (!_control || _ended || _paused || !ForegroundIsOurs()) return;
        var t = d.GetProperty("t").GetString();
        // Keys have no coordinates, so they are only checked against the private-tab focus and the
        // extension popup, not against the window under the cursor.
        if (t == "k") { if (!KeysHidden()) Key(d); return; }  // não com o foco num separador privado ou numa extensão
        // O ponto tem de cair numa janela da IXMEDEX.
        if (!ToScreen(d, out var x, out var y) || !IsOurs(Native.WindowFromPoint(
                new Native.POINT { X = x, Y = y })))
            return;
        // Inside a hidden area only a button release gets through, so a button pressed outside the
        // area cannot stay held when the pointer drags into it.
        if (Inside(HiddenAreas(), x, y)) switch (t)  // na área escondida só passa o soltar de um botão
        {
            // A "b" message without "down" does not match this case and falls through to default,
            // so it is rejected.
            case "b" when d.TryGetProperty("down", out var down) && !down.GetBoolean():
                break;
            default:
                return;
        }
        Native.SetCursorPos(x, y);
        if (t == "b")
        {
            int button = d.TryGetProperty("button", out var bEl) ? bEl.GetInt32() : 0;
            // Only the values 0, 1 and 2 index _held. Any other value is dropped before indexing
            // the array.
            if (button is < 0 or > 2) return;
            bool down = d.GetProperty("down").GetBoolean();
            // A release is sent only if the matching press went through, so the owner's own
            // buttons are never released by the helper.
            if (!down && !_held[button]) return;  // um soltar sem o carregar correspondente não se envia
            _held[button] = down;
            // Button 0 is left, 1 is middle and 2 is right. The catch-all arms are reached only
            // for 2, because of the range check above.
            uint flag = (button, down) switch
            {
                (0, true) => Native.MOUSEEVENTF_LEFTDOWN, (0, false) => Native.MOUSEEVENTF_LEFTUP,
                (1, true) => Native.MOUSEEVENTF_MIDDLEDOWN, (1, false) => Native.MOUSEEVENTF_MIDDLEUP,
                (_, true) => Native.MOUSEEVENTF_RIGHTDOWN, _ => Native.MOUSEEVENTF_RIGHTUP,
            };
            Native.SendInputs(Native.Mouse(flag, 0));
        }
        else if (t == "w")
        {
            int dy = d.TryGetProperty("dy", out var dyEl) ? dyEl.GetInt32() : 0;
            int dx = d.TryGetProperty("dx", out var dxEl) ? dxEl.GetInt32() : 0;
            // Page deltas are scaled by 120/100, so 100 becomes one 120 notch, and the result is
            // limited to ±1200, ten notches. The vertical sign is inverted because the page's
            // positive dy means scrolling down, while a positive mouse wheel value scrolls up.
            if (dy != 0) Native.SendInputs(Native.Mouse(Native.MOUSEEVENTF_WHEEL, -Math.Clamp(dy * 120 / 100, -1200, 1200)));
            if (dx != 0) Native.SendInputs(Native.Mouse(Native.MOUSEEVENTF_HWHEEL, Math.Clamp(dx * 120 / 100, -1200, 1200)));
        }
    }

    /// <summary>
    /// As áreas a esconder do ajudante, em coordenadas do ecrã: a página de um separador privado e a janela de uma extensão.
    /// Lidas a cada imagem: um painel pode aparecer, mexer-se ou fechar-se a meio da ajuda.
    /// </summary>
    private List<Hidden> HiddenAreas()
    {
        var areas = new List<Hidden>();
        try
        {
            // The area covers the whole page panel of the private tab, converted to screen pixels
            // through PointToScreen. Sizes are truncated to whole pixels.
            if (_main.CurrentTab is { Private: true } && _main.Pages is { ActualWidth: > 0 } p && p.IsVisible)
            {
                var topLeft = p.PointToScreen(new Point(0, 0));
                var bottomRight = p.PointToScreen(new Point(p.ActualWidth, p.ActualHeight));
                areas.Add(new Hidden(new Native.RECT { Left = (int)topLeft.X, Top = (int)topLeft.Y, Right = (int)bottomRight.X, Bottom = (int)bottomRight.Y },
                    L.T("Separador privado — escondido")));
            }
            // The popup area uses GetWindowRect, so it is in physical screen pixels, the same
            // units as the capture.
            var popup = Handle(_main.ExtensionPopupWindow);  // nulo até abrir a primeira extensão
            if (popup != IntPtr.Zero && Native.IsWindowVisible(popup))
            {
                Native.GetWindowRect(popup, out var r);
                areas.Add(new Hidden(r, L.T("Extensão — escondida")));
            }
        }
        catch { }  // a janela a fechar-se a meio
        return areas;
    }

    private static bool Inside(List<Hidden> areas, int x, int y)
        => areas.Any(h => x >= h.Rect.Left && x < h.Rect.Right && y >= h.Rect.Top && y < h.Rect.Bottom);

    /// <summary>As teclas não passam: a janela de uma extensão está em primeiro plano, ou o foco está num separador privado.</summary>
    private bool KeysHidden()
    {
        var popup = Handle(_main.ExtensionPopupWindow);
        if (popup != IntPtr.Zero && Native.GetAncestor(Native.GetForegroundWindow(), Native.GA_ROOT) == popup)
            return true;  // a janela da extensão está em primeiro plano
        // Keys are blocked only when keyboard focus is inside the private page. Keys typed in the
        // address bar of a private tab still get through.
        return _main.CurrentTab is { Private: true } && _main.Pages.IsKeyboardFocusWithin;
    }

    /// <summary>Pinta as áreas escondidas por cima da imagem: um retângulo liso com o rótulo.</summary>
    private static void PaintHidden(IntPtr dc, List<Hidden> areas, Native.RECT ext, double scale)
    {
        if (areas.Count == 0) return;
        // The font height is negative, so it is a character height. It is 22 at full size and
        // never less than 14 when the frame is shrunk.
        IntPtr fill = Native.CreateSolidBrush(0x403C3A), font = Native.CreateFontW(-(int)Math.Max(14, 22 * scale), 0,
            0, 0, 600, 0, 0, 0, Native.DEFAULT_CHARSET, 0, 0, Native.CLEARTYPE_QUALITY, 0, "Segoe UI");
        IntPtr old = Native.SelectObject(dc, font);
        Native.SetBkMode(dc, Native.TRANSPARENT);  // sem fundo atrás do texto
        Native.SetTextColor(dc, 0x00F0F0F0);
        foreach (var h in areas)
        {
            // The rectangles are moved to the window's origin and scaled like the frame. Right and
            // bottom are rounded up, so no strip of the hidden area is left uncovered.
            var r = new Native.RECT
            {
                Left = (int)((h.Rect.Left - ext.Left) * scale), Top = (int)((h.Rect.Top - ext.Top) * scale),
                Right = (int)Math.Ceiling((h.Rect.Right - ext.Left) * scale),
                Bottom = (int)Math.Ceiling((h.Rect.Bottom - ext.Top) * scale),
            };
            Native.FillRect(dc, ref r, fill);
            Native.DrawTextW(dc, h.Text, -1, ref r, Native.DT_VCENTER | Native.DT_CENTER | Native.DT_SINGLELINE);
        }
        Native.SelectObject(dc, old);
        Native.DeleteObject(font);
        Native.DeleteObject(fill);
    }

    /// <summary>Solta os botões do rato que o ajudante deixou carregados.</summary>
    private void ReleaseInput()
    {
        for (int i = 0; i < _held.Length; i++)
            if (_held[i])
            {
                _held[i] = false;
                uint flag = i switch { 0 => Native.MOUSEEVENTF_LEFTUP, 1 => Native.MOUSEEVENTF_MIDDLEUP, _ => Native.MOUSEEVENTF_RIGHTUP };
                Native.SendInputs(Native.Mouse(flag, 0));
            }
    }

    /// <summary>Uma tecla do ajudante: o texto vai como carácter; o resto como tecla virtual, com os modificadores.</summary>
    private void Key(JsonElement d)
    {
        // Each key is sent as a full press and release when the key goes down. The key-up from the
        // page is ignored, so a key can never stay held down.
        if (!d.GetProperty("down").GetBoolean()) return;  // a tecla vai inteira ao carregar; o soltar ignora-se
        string key = d.TryGetProperty("key", out var kEl) ? kEl.GetString() ?? "" : "";
        string code = d.TryGetProperty("code", out var cEl) ? cEl.GetString() ?? "" : "";
        bool ctrl = d.TryGetProperty("ctrl", out var ctEl) && ctEl.GetBoolean();
        bool alt = d.TryGetProperty("alt", out var alEl) && alEl.GetBoolean();
        bool shift = d.TryGetProperty("shift", out var shEl) && shEl.GetBoolean();

        // The blocked shortcuts are checked before anything else, so they are not sent as text
        // either.
        if (IsBlocked(code, ctrl, alt)) return;
        if (IsText(key, ctrl, alt))
        {
            var keys = new List<Native.INPUT>();
            // A surrogate pair is sent one code unit at a time with KEYEVENTF_UNICODE, each with
            // its own press and release.
            foreach (char c in key)
                keys.AddRange([Native.KeyInput(0, c, Native.KEYEVENTF_UNICODE),
                               Native.KeyInput(0, c, Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP)]);
            Native.SendInputs(keys.ToArray());
            return;
        }

        ushort vk = Vk(code, key);
        if (vk == 0) return;
        var mods = new List<ushort>();
        if (ctrl) mods.Add(Native.VK_CONTROL);
        if (alt) mods.Add(Native.VK_MENU);
        if (shift) mods.Add(Native.VK_SHIFT);
        var inputs = new List<Native.INPUT>();
        foreach (var m in mods) inputs.Add(Native.KeyInput(m, 0, 0));
        // The range VK_PRIOR–VK_DOWN covers PgUp, PgDn, End, Home and the four arrows, then
        // Insert and Delete. Without the extended flag these would be read as the numeric
        // keypad keys.
        uint extended = vk is (>= Native.VK_PRIOR and <= Native.VK_DOWN) or Native.VK_INSERT or Native.VK_DELETE ? Native.KEYEVENTF_EXTENDEDKEY : 0;  // PgUp/PgDn, End/Home, setas, Insert e Delete
        inputs.Add(Native.KeyInput(vk, 0, extended));
        inputs.Add(Native.KeyInput(vk, 0, extended | Native.KEYEVENTF_KEYUP));
        // Modifiers are released in the reverse of the order they were pressed.
        for (int i = mods.Count - 1; i >= 0; i--) inputs.Add(Native.KeyInput(mods[i], 0, Native.KEYEVENTF_KEYUP));
        Native.SendInputs(inputs.ToArray());
    }

    /// <summary>Atalhos do Windows que não se enviam: a tecla Windows, Alt+Tab, Alt+Esc, Alt+F4 e Ctrl+Esc (o menu Iniciar).</summary>
    internal static bool IsBlocked(string code, bool ctrl, bool alt)
        => code.StartsWith("Meta") || code.StartsWith("OS")
           || (alt && !ctrl && code is "Tab" or "Escape" or "F4")
           || (ctrl && !alt && code == "Escape");

    /// <summary>Uma letra, um sinal ou um emoji (dois pontos de código), sem Ctrl nem Alt ou com AltGr (Ctrl+Alt): vai como texto.
    /// O espaço e os caracteres de controlo não contam.</summary>
    internal static bool IsText(string key, bool ctrl, bool alt)
        => (key.Length == 1 || (key.Length == 2 && char.IsSurrogatePair(key, 0)))
           && key != " " && char.ConvertToUtf32(key, 0) >= 32
           && ((!ctrl && !alt) || (ctrl && alt));

    internal static ushort Vk(string code, string key)
    {
        // Letras e dígitos pela tecla física
        if (code.Length == 4 && code.StartsWith("Key")) return code[3];
        if (code.Length == 6 && code.StartsWith("Digit")) return code[5];

        // F1 is 0x70 and F12 is 0x7B. Codes above F12 return 0 and are dropped.
        if (code.StartsWith("F") && int.TryParse(code[1..], out int f) && f is >= 1 and <= 12) return (ushort)(0x6F + f);
        // Numpad0 to Numpad9 map to 0x60 to 0x69.
        if (code.StartsWith("Numpad") && code.Length == 7 && char.IsDigit(code[6])) return (ushort)(0x60 + (code[6] - '0'));
        return code switch
        {
            "Enter" or "NumpadEnter" => Native.VK_RETURN,
            "Backspace" => Native.VK_BACK,
            "Tab" => Native.VK_TAB,
            "Escape" => Native.VK_ESCAPE,
            "Space" => Native.VK_SPACE,
            "Delete" => Native.VK_DELETE,
            "Insert" => Native.VK_INSERT,
            "Home" => Native.VK_HOME,
            "End" => Native.VK_END,
            "PageUp" => Native.VK_PRIOR,
            "PageDown" => Native.VK_NEXT,
            "ArrowLeft" => Native.VK_LEFT,
            "ArrowUp" => Native.VK_UP,
            "ArrowRight" => Native.VK_RIGHT,
            "ArrowDown" => Native.VK_DOWN,
            "Minus" => 0xBD,
            "Equal" => 0xBB,
            "NumpadAdd" => 0x6B,
            "NumpadSubtract" => 0x6D,
            _ when key == " " => Native.VK_SPACE,
            _ => 0,
        };
    }

    /// <summary>Uma imagem capturada: pixéis BGRA, W×H.</summary>
    private sealed record Frame(byte[] Pixels, int W, int H);
    /// <summary>A área da IXMEDEX que se esconde, em coordenadas do ecrã.</summary>
    private sealed record Hidden(Native.RECT Rect, string Text);
    /// <summary>Resposta da API ao criar a sessão: o código que o dono dita, o endereço e o token da sala.</summary>
    private sealed record CreateResponse(string Code, string Url, string RoomName, string Token, DateTime ExpiresAt);

    // ------------------------------------------------------------------ as janelas da IXMEDEX

    /// <summary>A janela do código: «a pedir…» enquanto não chega, depois o código a ditar.</summary>
    private void ShowCodeWindow(string? code)
    {
        if (_codeWin is null)
        {
            _codeWin = new Window
            {
                Title = L.T("Pedir assistência remota"), Owner = _main,
                Width = 420, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            };
            _codeWin.SetResourceReference(Window.BackgroundProperty, "BarBg");
            // Closing the code window ends the session only before sharing starts. Confirm clears
            // _codeWin first, so closing it there does not end the session.
            _codeWin.Closed += (_, _) => { if (_codeWin is not null && !_publishing) { _codeWin = null; End(notify: true); } };
        }
        var panel = new StackPanel { Margin = new Thickness(24) };
        if (code is null)
            panel.Children.Add(new TextBlock { Text = L.T("A pedir um código…"), Margin = new Thickness(0, 0, 0, 12) });
        else
        {
            panel.Children.Add(new TextBlock { Text = L.T("Diga este código a quem a vai ajudar:"), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock
            {
                Text = code[..3] + " " + code[3..],
                FontSize = 44, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Center, FontFamily = new FontFamily("Segoe UI"),
            });
            panel.Children.Add(new TextBlock
            {
                Text = L.T("Quem a vai ajudar escolhe «Dar assistência» na IXMEDEX e escreve este código. O código só serve uma vez e acaba em 10 minutos. Ninguém vê nada sem a sua confirmação."),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16),
            });
        }
        var cancel = new Button { Content = L.T("Cancelar"), MinWidth = 80, Padding = new Thickness(12, 4, 12, 4),
            HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        cancel.Click += (_, _) => _codeWin?.Close();
        panel.Children.Add(cancel);
        _codeWin.Content = panel;
        foreach (var tb in panel.Children.OfType<TextBlock>())
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Fg");
        if (!_codeWin.IsVisible)
            _codeWin.Show();
    }

    /// <summary>A caixa com as palavras, para o dono comparar com o que o ajudante diz ao telefone. Devolve se é mesmo a pessoa certa.</summary>
    private bool WordsDialog(string name, string words)
    {
        TextBlock Line(string t, double top)
        {
            var tb = new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Fg");
            return tb;
        }

        bool yes = false;
        var dlg = new Window
        {
            Title = L.T("Ajuda remota"), Width = 440, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            Owner = _main, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        dlg.SetResourceReference(Window.BackgroundProperty, "BarBg");
        var wordsText = Line(words, 0);
        wordsText.FontSize = 32;
        wordsText.FontWeight = FontWeights.Bold;
        wordsText.HorizontalAlignment = HorizontalAlignment.Center;
        var wordsBox = new Border
        {
            Margin = new Thickness(0, 14, 0, 14), Padding = new Thickness(16, 12, 16, 12), CornerRadius = new(8),
            BorderThickness = new Thickness(1), Child = wordsText,
        };
        wordsBox.SetResourceReference(Border.BorderBrushProperty, "TabOutline");
        var yesBtn = new Button { Content = L.T("Sim, é a pessoa certa"), Padding = new Thickness(12, 5, 12, 5),
            FontWeight = FontWeights.SemiBold };
        var noBtn = new Button { Content = L.T("Não"), MinWidth = 80, Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        yesBtn.Click += (_, _) => { yes = true; dlg.Close(); };
        noBtn.Click += (_, _) => dlg.Close();
        var heading = Line(L.T("{0} quer ver a sua IXMEDEX.", name), 0);
        heading.FontSize = 16;
        heading.FontWeight = FontWeights.SemiBold;
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Children =
            {
                heading,
                Line(L.T("Pergunte-lhe ao telefone que palavras vê. Aqui aparecem:"), 10),
                wordsBox,
                Line(L.T("Se forem as mesmas, carregue em «Sim, é a pessoa certa». Se não forem, carregue em «Não»: alguém pode ter ouvido o código."), 0),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 18, 0, 0), Children = { yesBtn, noBtn },
                },
            },
        };
        dlg.ShowDialog();
        return yes;
    }

    /// <summary>A barra em cima da IXMEDEX: um ponto, quem está a ver, «Só ver» e «Parar».</summary>
    private void ShowBar()
    {
        _barText = new TextBlock
        {
            Text = L.T("{0} está a ver a sua IXMEDEX", _helperName),
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 12, 0), FontSize = 13,
        };
        var stop = new Button
        {
            Content = L.T("Parar"), ToolTip = L.T("Terminar a assistência remota (Ctrl+Shift+X)"),
            Padding = new Thickness(12, 2, 12, 2), FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand,
        };
        stop.Click += (_, _) => End(notify: true);
        _onlyView = new Button
        {
            Content = L.T("Só ver"), Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 0, 6, 0),
            Cursor = System.Windows.Input.Cursors.Hand, Visibility = Visibility.Collapsed,  // nasce em modo só ver
        };
        _onlyView.Click += (_, _) => SetControl(false, "dono");
        var dot = new Ellipse { Width = 10, Height = 10, Fill = Brushes.White, Opacity = .85, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 6, 0) };
        _bar = new Window
        {
            Owner = _main, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false,
            ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
        };
        _barBorder = new Border
        {
            Background = (Brush)Application.Current.Resources["AssistViewBar"],  // em «só ver» a cor avisa que se está a ver
            CornerRadius = new CornerRadius(0, 0, 10, 10),
            Padding = new Thickness(10, 6, 8, 6),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { dot, _barText, _onlyView, stop } },
        };
        _bar.Content = _barBorder;
        // Display affinity is set as soon as the handle exists, before Show, so the bar never
        // appears in a captured frame.
        _bar.SourceInitialized += (_, _) => Native.SetWindowDisplayAffinity(Handle(_bar), Native.WDA_EXCLUDEFROMCAPTURE);  // a barra não aparece na imagem que vai ao ajudante
        _bar.Show();
        SyncWindows();
    }

    /// <summary>O anel e a barra acompanham a janela da IXMEDEX (mover, mudar de ecrã, minimizar).</summary>
    private void SyncWindows()
    {
        if (Native.DwmGetWindowAttribute(_mainHwnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out var rect,
                Marshal.SizeOf<Native.RECT>()) != 0)
            Native.GetWindowRect(_mainHwnd, out rect);
        bool iconic = Native.IsIconic(_mainHwnd);
        _glow?.Place(rect, iconic);
        if (_bar is not null)
        {
            var hwnd = Handle(_bar);
            if (hwnd != IntPtr.Zero)
            {
                if (iconic)
                    Native.ShowWindow(hwnd, Native.SW_HIDE);  // a barra também desaparece quando a IXMEDEX desaparece
                else
                {
                    Native.GetWindowRect(hwnd, out var br);
                    int bw = br.Right - br.Left;
                    // The bar is centred on the top edge of the window's visible frame.
                    // SWP_NOACTIVATE keeps focus on the window the owner is using.
                    Native.SetWindowPos(hwnd, IntPtr.Zero, rect.Left + (rect.Right - rect.Left - bw) / 2, rect.Top,
                        0, 0, Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
                }
            }
        }
    }

    // ------------------------------------------------------------------ terminar

    /// <summary>O ajudante saiu a meio: em vez de terminar logo, espera um pouco que volte a entrar.</summary>
    private void WaitForHelper()
    {
        // A second "left" during the wait does not restart the countdown.
        if (_ended || _wait is not null) return;
        // Control is taken away when the connection drops, so input from whoever comes back needs
        // a new request.
        if (_control) SetControl(false, "ligacao");
        _glow?.HidePointer();
        _main.ShowToast(L.T("A ligação de {0} caiu. À espera que volte…", _helperName));
        _wait = new DispatcherTimer(TimeSpan.FromSeconds(HelperWaitSeconds), DispatcherPriority.Normal, (_, _) =>
        {
            _wait?.Stop();
            _wait = null;
            if (_ended) return;
            End(notify: false);  // chegou a hora: com o dono avisado
            _main.ShowToast(L.T("A ajuda remota terminou: {0} não voltou.", _helperName));
        }, _main.Dispatcher);
    }

    /// <summary>Voltou dentro da espera: tudo como estava; o controlo recomeça parado.</summary>
    private void Returned()
    {
        // "joined" with no wait running changes nothing.
        if (_ended || _wait is null) return;
        _wait.Stop();
        _wait = null;
        _main.ShowToast(L.T("{0} voltou a ligar-se.", _helperName));
    }

    /// <summary>A ligação cortou: a página está a voltar a ligar-se; o controlo é retirado.</summary>
    private void Reconnecting()
    {
        if (_ended || _reconnecting) return;
        _reconnecting = true;
        if (_control) SetControl(false, "ligacao");
        _main.ShowToast(L.T("A ligação da ajuda remota falhou. A voltar a ligar…"));
    }

    /// <summary>A ligação voltou: tudo como dantes, o controlo recomeça parado.</summary>
    private void Reconnected()
    {
        if (_ended || !_reconnecting) return;
        _reconnecting = false;
        _main.ShowToast(L.T("Ligação da ajuda remota reposta."));
    }

    /// <param name="notify">Avisar o ajudante de que o dono terminou.</param>
    public void End(bool notify)
    {
        // End can be reached from several paths, such as Stop, "fim", the timer or errors. Only
        // the first call does the work.
        if (_ended) return;
        _ended = true;
        _timer.Stop();
        _wait?.Stop();
        // Buttons still held by the helper are released before the session ends, so none stay down
        // on the owner's machine.
        ReleaseInput();
        if (notify) Post(new { cmd = "send", m = new { t = "fim" } });
        Post(new { cmd = "leave" });
        var host = _host;
        var view = _view;
        // Diferido, para as últimas mensagens saírem antes de o browser fechar.
        _main.Dispatcher.BeginInvoke(async () =>
        {
            // Disposal is delayed 600 ms so the "fim" and "leave" messages have time to leave the
            // page before the browser is closed.
            await Task.Delay(600);
            view?.Dispose();
            host?.Close();
        });
        _buffer?.Dispose();
        _buffer = null;
        _codeWin?.Close();
        _codeWin = null;
        _bar?.Close();
        _bar = null;
        _glow?.Close();
        _glow = null;
        // Current is cleared only if it still points to this session, so ending an old instance
        // cannot clear a newer one.
        if (ReferenceEquals(Current, this)) Current = null;
    }
}
