using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using IXMEDEX.Core;

using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;

namespace IXMEDEX;

public sealed partial class MainWindow
{
    /// <summary>A janela do popup de extensão aberta neste momento, se houver.</summary>
    internal Window? ExtensionPopupWindow => _extensionPopup;

    /// <summary>Torrent Web Client aparece na barra mas não declara nenhum
    /// popup: clicar nele não fazia nada. Além do popup dele existe o painel
    /// lateral dele, que é onde estão a lista de torrents e os estados — no
    /// popup ficavam só a versão e o link do GitHub.</summary>
    private async Task RefreshExtensionBar()
    {
        // The bar is rebuilt from the normal profile's extension list; private tabs never supply
        // it, and with no normal tab the bar is left as it was.
        var normal = NormalProfile;
        if (normal == null) return;  // Sem separador normal ainda não há perfil.
        // Set before the await, so a second refresh started while the list loads sees the bar as
        // ready.
        _extensionBarReady = true;
        var extensions = (await normal.GetBrowserExtensionsAsync())
            .Where(e => e.Name != AdBlockExtension.Name && e.IsEnabled && !S.HiddenExtensions.Contains(e.Id))
            .ToList();
        // Clear happens after the await, so the old buttons stay visible until the new list is
        // known.
        ExtensionBar.Children.Clear();
        var style = (Style)FindResource("NavButton");
        foreach (var ext in extensions)
        {
            var icon = ExtensionFiles.Icon(ext.Id);
            if (icon == null) continue;  // Sem ícone não há botão para clicar.
            var b = new Button { Style = style, ToolTip = ext.Name, Content = new Image { Source = icon, Width = 16, Height = 16 } };
            // Copied into a local so each click handler keeps its own extension's id.
            var id = ext.Id;
            // A declared popup wins over the side panel; the toast only appears when the extension
            // offers neither.
            b.Click += (_, _) => { if (ExtensionFiles.PopupPage(id) != null) ShowExtensionPopup(id, b);
                // O Torrent Web Client não anuncia popup, mas o lado dele é
                // onde aparece a lista de torrents.
                else if (ExtensionFiles.SidePanelPage(id) != null) ToggleExtensionPanel(id, ext.Name);
                else ShowToast(L.T("{0} não tem janela.", ext.Name)); };
            ExtensionBar.Children.Add(b);
        }
    }

    // Descobre o tabId que o navegador dá à página, perguntando-o através de
    // chrome.debugger a partir de uma página da própria extensão.
    private static async Task<long?> ExtensionTabId(CoreWebView2 panel, string extensionId, CoreWebView2 page)
    {
        try
        {
            // O targetId que aparece para a página do popup é outro (o do
            // service worker); a lista de alvos do painel é que tem o tabId.
            var targetId = JsonDocument.Parse(await page.CallDevToolsProtocolMethodAsync("Target.getTargetInfo", "{}")).RootElement
                                        .GetProperty("targetInfo").GetProperty("targetId").GetString();
            // The completion source is attached and detached around a single navigation, so a
            // later call on the same panel never completes an earlier wait.
            var loaded = new TaskCompletionSource();
            void done(object? s, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult();
            panel.NavigationCompleted += done;
            // Navigating the panel to a page inside the extension puts the evaluated script in
            // that extension's context, where chrome.debugger is reachable.
            panel.Navigate("chrome-extension://" + extensionId + "/manifest.json");
            // O destino inexistente não completa a navegação: sem este limite o
            // painel ficava empenhado e a próxima chamada esperava os 5s inteiros.
            await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromSeconds(5)));
            panel.NavigationCompleted -= done;
            // The targetId goes in through JsonSerializer so it lands in the script as a quoted,
            // escaped string literal; a missing match yields null rather than a script error.
            var script = "chrome.debugger.getTargets().then(ts => (ts.find(t => t.id === " + JsonSerializer.Serialize(targetId) + ") || {}).tabId ?? null)";
            var reply = await panel.CallDevToolsProtocolMethodAsync(
                "Runtime.evaluate", JsonSerializer.Serialize(new { expression = script, awaitPromise = true, returnByValue = true }));
            using var doc = JsonDocument.Parse(reply);
            var result = doc.RootElement.GetProperty("result");
            // Anything other than a numeric value, including null or an exception reply, comes
            // back as null; any exception is logged and also returns null.
            return result.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
        }
        catch (Exception exc) { App.LogError(exc); return null; }
    }

    /// <summary>Executa o popup de uma extensão numa janela fora do documento
    /// dos separadores, no perfil normal (para trazer sessão e cofres).</summary>
    private async void ShowExtensionPopup(string id, FrameworkElement anchor)
    {
        string? page = ExtensionFiles.PopupPage(id);
        if (page == null) return;
        // O WebView2 é janela de topo: o clique no exterior não lhe chega. O
        // popup fecha, e o clique no próprio botão reabria logo.
        if (_popupClosedId == id && (DateTime.UtcNow - _popupClosedAt) < TimeSpan.FromMilliseconds(400))
        { _popupClosedId = null; return; }
        // Only one popup exists at a time; opening another closes the previous one.
        _extensionPopup?.Close();
        var view = new Microsoft.Web.WebView2.Wpf.WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
        var border = new Border { BorderThickness = new Thickness(1), Child = view };
        border.SetResourceReference(Border.BorderBrushProperty, "ChromeEdge");
        // It starts at the 27×27 minimum used by the sizing clamp and grows once the page reports
        // its size.
        var popup = new Window { Owner = this, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Width = 27, Height = 27, Content = border, ShowActivated = true };
        _extensionPopup = popup;
        // Por baixo do botão da extensão.
        void place()
        {
            var corner = anchor.PointToScreen(new Point(0, anchor.ActualHeight));
            // PointToScreen gives device pixels while Left and Top are in DIPs; at 150% scaling a
            // corner at (300, 60) pixels becomes (200, 40).
            var toDip = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            corner = toDip.Transform(corner);
            popup.Left = corner.X;
            popup.Top = corner.Y;
        }
        place();
        // Set from Closing, this flag stops Deactivated and Escape from calling Close a second
        // time and stops the sizing timer.
        bool closing = false;
        popup.Deactivated += (_, _) => { if (!closing) popup.Close(); };
        // O WebView2 é janela de topo e não recebe tabulador: sem isto, Escape é
        // engolido antes de chegar ao documento e o popup nunca fechava.
        popup.PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape && !closing) popup.Close(); };
        // Recording the id on Closing and the time on Closed is what the 400 ms check at the top
        // compares against.
        popup.Closing += (_, _) => { closing = true; _popupClosedId = id; };
        popup.Closed += (_, _) => { _popupClosedAt = DateTime.UtcNow; ShowToolbarTransiently(); };
        popup.Show();
        try
        {
            var environment = await BrowserTab.SharedEnvironment;
            // The popup uses the shared environment and the normal-profile options, so it sees the
            // same extension storage and sessions as the normal tabs.
            await view.EnsureCoreWebView2Async(environment, BrowserTab.ControllerOptions(environment, false));
        }
        catch (Exception ex) { App.LogError(ex); popup.Close(); return; }
        // A janela pode ter sido fechada enquanto o WebView2 arrancava.
        if (closing) return;
        var core = view.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = true;
        // Marking the request handled drops any window the popup tries to open.
        core.NewWindowRequested += (s, e) => { e.Handled = true; };
        core.WindowCloseRequested += (s, e) => popup.Close();
        // O popup mede-se depois do conteúdo pintar: antes é minúsculo.
        int ticks = 0; bool grewW = false, grewH = false;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += async (_, _) => {
            if (closing || ticks >= 25) { timer.Stop(); return; }
            ticks++;
            // Adding outer minus inner size turns the document's scroll size into the window size
            // that fits it without scrollbars.
            string size = await core.ExecuteScriptAsync("JSON.stringify([Math.ceil(document.documentElement.scrollWidth + window.outerWidth - window.innerWidth),"
                + "Math.ceil(document.documentElement.scrollHeight + window.outerHeight - window.innerHeight)])");
            try
            {
                using var doc = JsonDocument.Parse(size);
                // Each dimension is clamped to 27–800 wide and 27–600 high; a reading of 1000×20
                // becomes 800×27.
                double ow = Math.Min(800, Math.Max(27, doc.RootElement[0].GetDouble()));
                double oh = Math.Min(600, Math.Max(27, doc.RootElement[1].GetDouble()));
                // Medir duas vezes: a primeira leitura apanha o painel numa
                // altura intermédia e daí em diante a janela ficava cada vez maior.
                if (Math.Abs(ow - popup.Width) <= 1 && !grewW) ow += 2; else if (Math.Abs(ow - popup.Width) <= 1) ow = 0;
                if (Math.Abs(oh - popup.Height) <= 1 && !grewH) oh += 2; else if (Math.Abs(oh - popup.Height) <= 1) oh = 0;
                if (ow > 0) { grewW = true; popup.Width = ow; }
                if (oh > 0) { grewH = true; popup.Height = oh; }
                // The timer stops early only once both sides are settled and at least three ticks
                // have run.
                if (ow == 0 && oh == 0 && ticks >= 3) timer.Stop();
            }
            catch { }
        };
        // Measuring starts only after navigation completes; every later navigation calls Start
        // again, which is harmless on a running timer.
        core.NavigationCompleted += (_, _) => timer.Start();
        core.Navigate("chrome-extension://" + id + "/" + page.TrimStart('/'));
    }

    /// <summary>Os perfis normais de todos os separadores partilham o mesmo
    /// repositório e, por isso, a mesma lista de extensões.</summary>
    private CoreWebView2Profile? NormalProfile => _tabs.FirstOrDefault(t => !t.Private && t.Core != null)?.Core!.Profile;

    private async void AddExtensionZip_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = L.T("Extensão (*.zip)|*.zip") };
        if (dlg.ShowDialog(this) != true) return;
        // The folder is named after the zip file, so installing a zip with the same name replaces
        // the previous one.
        string target = Path.Combine(ExtensionFiles.Dir, Path.GetFileNameWithoutExtension(dlg.FileName));
        await InstallExtension(() => ZipFile.ExtractToDirectory(dlg.FileName, target, overwriteFiles: true), target);
    }

    private async void InstallBitwarden_Click(object sender, RoutedEventArgs e)
    {
        // A build para Chrome vem das releases oficiais do projeto no GitHub.
        BitwardenButton.IsEnabled = false;
        BitwardenButton.Content = L.T("A descarregar o Bitwarden…");
        // A fresh GUID per download keeps concurrent or leftover temp files from colliding; the
        // finally block deletes it whether or not the install worked.
        string zip = Path.Combine(Path.GetTempPath(), $"ixmedex-bitwarden-{Guid.NewGuid():N}.zip");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            // The GitHub API rejects requests without a User-Agent header.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("IXMEDEX/" + App.Version);
            string releases = await http.GetStringAsync("https://api.github.com/repos/bitwarden/clients/releases?per_page=30");
            using var doc = JsonDocument.Parse(releases);
            // Only the first 30 releases are checked; the first non-draft, non-prerelease
            // browser-v release with a dist-chrome zip asset wins, in the order the API returns
            // them.
            string url = doc.RootElement.EnumerateArray()
                .Where(r => r.GetProperty("tag_name").GetString()!.StartsWith("browser-v")
                    && !r.GetProperty("prerelease").GetBoolean() && !r.GetProperty("draft").GetBoolean())
                .SelectMany(r => r.GetProperty("assets").EnumerateArray())
                .Where(a => a.GetProperty("name").GetString() is string n && n.StartsWith("dist-chrome-") && n.EndsWith(".zip"))
                .Select(a => a.GetProperty("browser_download_url").GetString()!)
                .FirstOrDefault()
                ?? throw new InvalidOperationException(L.T("Não encontrei a versão para Chrome nas releases do Bitwarden."));
            // Downloads are limited to this repository's release path, so a redirect to another
            // host in the metadata fails the install.
            if (!url.StartsWith("https://github.com/bitwarden/clients/releases/download/"))
                throw new InvalidOperationException("Endereço de descarga inesperado: " + url);
            await using (var src = await http.GetStreamAsync(url))
            await using (var dst = File.Create(zip)) await src.CopyToAsync(dst);
            // Always extracted into the same bitwarden folder, so a reinstall replaces the
            // previous copy.
            await InstallExtension(() => ZipFile.ExtractToDirectory(zip, Path.Combine(ExtensionFiles.Dir, "bitwarden"), overwriteFiles: true),
                Path.Combine(ExtensionFiles.Dir, "bitwarden"));
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            ShowToast(L.T("Não foi possível instalar o Bitwarden: {0}", ex.Message));
        }
        finally
        {
            try { File.Delete(zip); } catch { }
            BitwardenButton.Content = L.T("Instalar Bitwarden");
            BitwardenButton.IsEnabled = true;
        }
    }

    private void OpenStore_Click(object sender, RoutedEventArgs e) => AddTab(StoreUrl);

    /// <summary>Descarrega da loja o pacote da extensão aberta no separador atual.</summary>
    private async void StoreInstall_Click(object sender, RoutedEventArgs e)
    {
        // Without an open tab, or with a URL that is not a store extension page, the click does
        // nothing.
        string? id = ExtensionFiles.StoreId(_current?.Url ?? "");
        if (id == null) return;
        StoreInstallButton.IsEnabled = false;
        StoreInstallButton.Content = L.T("A descarregar…");
        try
        {
            // This blocks on the shared environment, which is normally already created because a
            // tab is open; only the first word of the version string is sent as prodversion.
            string version = BrowserTab.SharedEnvironment.Result.BrowserVersionString.Split(' ')[0];
            string url = $"https://clients2.google.com/service/update2/crx?response=redirect&prodversion={version}&acceptformat=crx2,crx3&x=id%3D{id}%26uc";
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            // The store returns a CRX package, which is converted to a plain zip in memory before
            // extraction.
            byte[] zip = ExtensionFiles.CrxToZip(await http.GetByteArrayAsync(url));
            string target = Path.Combine(ExtensionFiles.Dir, id);
            await InstallExtension(() =>
            {
                using var archive = new ZipArchive(new MemoryStream(zip));
                archive.ExtractToDirectory(target, overwriteFiles: true);
            }, target);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            ShowToast(L.T("Não foi possível instalar a extensão: {0}", ex.Message));
        }
        finally
        {
            StoreInstallButton.Content = L.T("Adicionar à IXMEDEX");
            StoreInstallButton.IsEnabled = true;
        }
    }

    private async void AddExtensionFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = L.T("Pasta da extensão (com manifest.json)") };
        if (dlg.ShowDialog(this) != true) return;
        string target = Path.Combine(ExtensionFiles.Dir, Path.GetFileName(dlg.FolderName));
        // A drive root has no name, so its target would be the whole extensions folder, and a
        // folder at or inside its target would be deleted before it is copied: both are refused.
        if (target == ExtensionFiles.Dir || (Path.GetFullPath(dlg.FolderName) + Path.DirectorySeparatorChar)
                .StartsWith(Path.GetFullPath(target) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            ShowToast(L.T("Não foi possível instalar a extensão: {0}", dlg.FolderName));
            return;
        }
        await InstallExtension(() => ExtensionFiles.CopyDirectory(dlg.FolderName, target), target);
    }

    /// <summary>Desempacota a extensão em <paramref name="target"/>, instala-a
    /// no perfil normal e atualiza a barra.</summary>
    private async Task InstallExtension(Action unpack, string target)
    {
        var profile = NormalProfile;
        if (profile == null)
        {
            ShowToast(L.T("Abra um separador normal antes de adicionar extensões."));
            return;
        }
        try
        {
            // Removing the folder first means files from an older version do not linger beside the
            // new ones.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            unpack();
            // The manifest may sit in a subfolder of the archive, so the root comes from
            // ManifestRoot rather than from target.
            string root = ExtensionFiles.ManifestRoot(target)
                ?? throw new InvalidOperationException(L.T("Não encontrei o manifest.json da extensão."));
            var ext = await profile.AddBrowserExtensionAsync(root);
            ExtensionFiles.Remember(ext.Id, root);
            ShowToast(L.T("Extensão instalada: {0}", ext.Name));
        }
        catch (Exception ex)
        {
            ShowToast(L.T("Não foi possível instalar a extensão: {0}", ex.Message));
        }
        // Runs after failures too, so the bar always reflects what actually got installed.
        await FillExtensionList();
        ForAll(w => _ = w.RefreshExtensionBar());
    }

    private void ShowFind_Click(object sender, RoutedEventArgs e) => ShowFind();

    private void ShowFind()
    {
        FindBar.Visibility = Visibility.Visible;
        FindBox.Focus();
        FindBox.SelectAll();
    }

    // Pesquisa na página com window.find.
    private void Find(bool backwards)
    {
        if (FindBox.Text == "") return;
        var core = Core;
        if (core == null) return;
        // Serializing the text gives a safely quoted JS string; the arguments are
        // case-insensitive, the given direction, and wrap-around.
        core.ExecuteScriptAsync(
            $"window.find({JsonSerializer.Serialize(FindBox.Text)}, false, {(backwards ? "true" : "false")}, true)");
    }

    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Find((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        else if (e.Key == Key.Escape) FindClose_Click(sender, e);
    }

    private void FindNext_Click(object sender, RoutedEventArgs e) => Find(false);
    private void FindPrev_Click(object sender, RoutedEventArgs e) => Find(true);

    // Devolve o foco à página depois de esconder a barra de pesquisa.
    private void FindClose_Click(object sender, RoutedEventArgs e)
    {
        FindBar.Visibility = Visibility.Collapsed;
        // Clearing the selection removes the last match highlight left by window.find.
        Core?.ExecuteScriptAsync("window.getSelection().removeAllRanges()");
        _current?.View?.Focus();
    }

    /// <summary>Menu e definições constroem-se a partir da mesma lista.</summary>
    private void BuildLanguageChoices()
    {
        foreach (var (code, label, _) in L.Languages)
        {
            // A bandeira antes do nome distingue cada língua no menu.
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            if (Flag(code) is { } flag) header.Children.Add(flag);
            header.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            var item = new MenuItem { Header = header, Tag = code };
            item.Click += Language_Click;
            LanguageMenu.Items.Add(item);
            // Menu and settings list share the order of L.Languages, so an index in one matches
            // the other.
            SettingsPage.LanguageBox.Items.Add(new ComboBoxItem { Content = label, Tag = code });
        }
    }

    // A língua fica no perfil; "auto" volta a seguir o Windows.
    private void Language_Click(object sender, RoutedEventArgs e)
    {
        var code = (string)((FrameworkElement)sender).Tag;
        Profiles.Language = code == "auto" ? null : code;
        // What is built from now on, the new tab page included, comes in the new language. The
        // window's own texts are read when it loads, so they change at the next start.
        L.Reset();
        NewTabPage.Write();
        ForAll(w => w.UpdateSettingsPage());
        ShowToast(L.T("O idioma muda por completo ao reabrir a IXMEDEX."));
    }

    // Sem recursos de imagem: a bandeira desenha-se com formas.
    private static Border? Flag(string code)
    {
        // Vertical stripes for pt and fr, horizontal for the others; pt weights 2:3 give green 2/5
        // of the width. Unknown codes get no flag.
        UIElement? pattern = code switch
        {
            "pt" => Stripes(false, ("#046A38", 2), ("#DA291C", 3)),
            "es" => Stripes(true, ("#AA151B", 1), ("#F1BF00", 2), ("#AA151B", 1)),
            "fr" => Stripes(false, ("#002654", 1), ("#FFFFFF", 1), ("#CE1126", 1)),
            "de" => Stripes(true, ("#000000", 1), ("#DD0000", 1), ("#FFCE00", 1)),
            "ru" => Stripes(true, ("#FFFFFF", 1), ("#0039A6", 1), ("#D52B1E", 1)),
            "en" => UnionJack(),
            _ => null,
        };
        // Clipping keeps the Union Jack's diagonal lines from drawing past the 18×12 box.
        return pattern is null ? null : new Border
        {
            Width = 18, Height = 12, Margin = new Thickness(0, 0, 8, 0),
            BorderThickness = new Thickness(0.5), BorderBrush = Brush("#40000000"),
            ClipToBounds = true, SnapsToDevicePixels = true, Child = pattern,
        };
    }

    private static SolidColorBrush Brush(string color) =>
        new((Color)ColorConverter.ConvertFromString(color));

    /// <summary>Faixas empilhadas, cada uma com o seu peso relativo.</summary>
    private static Grid Stripes(bool horizontal, params (string Color, double Weight)[] bands)
    {
        var grid = new Grid();
        for (int i = 0; i < bands.Length; i++)
        {
            var length = new GridLength(bands[i].Weight, GridUnitType.Star);
            var rect = new Rectangle { Fill = Brush(bands[i].Color) };
            if (horizontal) { grid.RowDefinitions.Add(new RowDefinition { Height = length }); Grid.SetRow(rect, i); }
            else { grid.ColumnDefinitions.Add(new ColumnDefinition { Width = length }); Grid.SetColumn(rect, i); }
            grid.Children.Add(rect);
        }
        return grid;
    }

    /// <summary>Bandeira do Reino Unido em 18×12.</summary>
    private static Canvas UnionJack()
    {
        const double w = 18, h = 12;
        var canvas = new Canvas { Background = Brush("#012169") };
        void diagonal(string color, double thickness)
        {
            canvas.Children.Add(new Line { X1 = 0, Y1 = 0, X2 = w, Y2 = h, Stroke = Brush(color), StrokeThickness = thickness });
            canvas.Children.Add(new Line { X1 = w, Y1 = 0, X2 = 0, Y2 = h, Stroke = Brush(color), StrokeThickness = thickness });
        }
        void cross(string color, double left, double top, double thick)
        {
            var vertical = new Rectangle { Width = thick, Height = h, Fill = Brush(color) };
            var horizontal = new Rectangle { Width = w, Height = thick, Fill = Brush(color) };
            Canvas.SetLeft(vertical, left); Canvas.SetTop(horizontal, top);
            canvas.Children.Add(vertical); canvas.Children.Add(horizontal);
        }
        // Primeiro toda a saltire branca, depois a vermelha dentro dela.
        diagonal("White", 2.4);
        diagonal("#C8102E", 0.8);
        // A cruz de São Jorge, com orla branca, por cima das diagonais.
        cross("White", 7, 4, 4);
        // The red bar (8..10 by 5..7) sits centred inside the 4-wide white one (7..11 by 4..8),
        // leaving a 1-unit white edge on each side.
        cross("#C8102E", 8, 5, 2);
        return canvas;
    }

    private void Mosaic_Click(object sender, RoutedEventArgs e) => ToggleMosaic();

    private async void ToggleMosaic()
    {
        if (_mosaic != null) { CloseMosaic(null); return; }
        // The current tab's thumbnail is refreshed first so the mosaic shows its latest look.
        if (_current is { } tab) await tab.CaptureThumbnail();
        // A captura é assíncrona: entretanto o mosaico pode já ter sido aberto.
        if (_mosaic == null) BuildMosaic();
    }
}
