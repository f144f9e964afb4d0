/*
 * Builds and manages the history list, the site permission prompts, the profile menu, tab
 * recording, startup tab restore and the settings page, all as parts of the browser window.
 * History rows carry their URL and a context menu; each delete or filter action changes Storage
 * and then rebuilds the list through RefreshHistory. Permission requests are answered from
 * Storage.Permissions when a remembered answer exists, and otherwise through a deferred dialog
 * that may store the answer. Recording works on one tab at a time, and the bar indicator and menu
 * read the Recording flags on _tabs. At startup the first window restores the saved session and
 * any other window opens only the URLs or session it was given.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using ClipboardWin = System.Windows.Clipboard; // a área de trabalho também tem Clipboard aqui
using Panel = System.Windows.Controls.Panel;

namespace IXMEDEX;

public sealed partial class MainWindow : Window
{
    // a linha de um item do histórico
    private ListBoxItem HistoryRow(HistoryEntry h, bool indent)
    {
        // The row shows the visit time as HH:mm followed by the title, or the URL when the title
        // is blank; a visit at 14:05 with no title shows "14:05  " and then its address.
        var text = new TextBlock
        {
            Text = $"{h.Visited:HH:mm}  {(string.IsNullOrWhiteSpace(h.Title) ? h.Url : h.Title)}",
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Tag and ToolTip both hold the URL, and rows nested under a group get a left padding of
        // 20 instead of 2.
        var row = new ListBoxItem
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { SiteIcon(h.Url), text } },
            Tag = h.Url,
            ToolTip = h.Url,
            Padding = new Thickness(indent ? 20 : 2, 1, 2, 1),
        };
        // The host is worked out once and captured by the menu actions below; a URL with no
        // readable host gives an empty string here.
        var host = UrlHelper.Host(h.Url) ?? "";
        row.ContextMenu = new ContextMenu();
        row.ContextMenu.Items.Add(MenuItemFor(L.T("Abrir"), () => Go(h.Url)));
        row.ContextMenu.Items.Add(MenuItemFor(L.T("Abrir em novo separador"), () => AddTab(h.Url, select: false)));
        // Any exception from the clipboard is swallowed, so the command then does nothing and
        // shows no error.
        row.ContextMenu.Items.Add(MenuItemFor(L.T("Copiar endereço"), () => { try { ClipboardWin.SetText(h.Url); } catch { } }));
        // Setting the filter text raises HistoryFilter_TextChanged, which rebuilds the list with
        // the site filter applied.
        row.ContextMenu.Items.Add(MenuItemFor(L.T("Mostrar só este site"), () => HistoryFilter.Text = "site:" + host));
        row.ContextMenu.Items.Add(new Separator());
        // No confirmation is asked here, and the match is on the URL, so every visit to that same
        // address is removed, not just this one.
        row.ContextMenu.Items.Add(MenuItemFor(L.T("Apagar esta página"), () => DeleteHistory(e => e.Url == h.Url, null)));
        row.ContextMenu.Items.Add(MenuItemFor(L.T("Apagar todas deste site"),
            () => DeleteHistory(e => UrlHelper.Host(e.Url) == host, L.T("Apagar todo o histórico de {0}?", host))));
        // Entries match on the calendar date of Visited, so every visit on that day goes, whatever
        // its time.
        row.ContextMenu.Items.Add(MenuItemFor(L.T("Apagar este dia"),
            () => DeleteHistory(e => e.Visited.Date == h.Visited.Date, L.T("Apagar o histórico deste dia?"))));
        HookHistoryClicks(row, h.Url);
        return row;
    }

    // clique do meio (ou Ctrl+clique) abre num novo separador sem ir para lá
    private void HookHistoryClicks(ListBoxItem item, string url)
    {
        // Middle clicks are marked handled so that nothing else reacts to them, and the new tab
        // opens without being selected.
        item.MouseUp += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.Middle)
                return;
            e.Handled = true;
            AddTab(url, select: false);
        };
        // Only a left click with Ctrl held is taken over; a plain left click goes on to its usual
        // handling.
        item.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                return;
            e.Handled = true;
            AddTab(url, select: false);
        };
    }

    private static MenuItem MenuItemFor(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        // The wrapper drops the sender and event arguments, so each menu action is a plain Action.
        item.Click += (_, _) => click();
        return item;
    }

    // APAGAR VISITAS: uma linha, este site ou um dia
    private void DeleteHistory(Predicate<HistoryEntry> match, string? confirm)
    {
        // A null confirm text deletes at once; when a dialog is shown and declined, storage is
        // left untouched.
        if (confirm != null && !Dialog.Confirm(L.T("Histórico"), confirm, L.T("Apagar")))
            return;
        Storage.RemoveHistory(match);
        // The list is rebuilt from storage so that removed rows disappear.
        RefreshHistory();
    }

    private void ExportHistory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV|*.csv",
            FileName = $"historico-{DateTime.Today:yyyy-MM-dd}.csv",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        // The header and every row use semicolons as separators, with title and URL passed through
        // CsvQuote.
        var lines = new List<string> { "Data;Titulo;Endereco" };
        // Active history and the archive are written one after the other, with no sorting or
        // merging.
        lines.AddRange(Storage.History.Concat(Storage.HistoryArchive).Select(h =>
            $"{h.Visited:yyyy-MM-dd HH:mm:ss};{CsvQuote(h.Title)};{CsvQuote(h.Url)}"));
        // The file is written as UTF-8 with a byte-order mark; a write failure is shown in a
        // message box rather than thrown.
        try { File.WriteAllLines(dialog.FileName, lines, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true)); }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, L.T("Histórico")); }
    }

    /// <summary>
    /// The date is compared to DateTime.Today exactly, so it needs no time of day to match "Hoje"
    /// or "Ontem". Other dates use the culture's month-day pattern, add the year only when it
    /// differs from the current year, then add the weekday.
    /// </summary>
    private static string DayTitle(DateTime date)
    {
        if (date == DateTime.Today) return L.T("Hoje");
        if (date == DateTime.Today.AddDays(-1)) return L.T("Ontem");
        var culture = L.Culture;
        var title = date.ToString("M", culture) + (date.Year == DateTime.Today.Year ? "" : $" {date.Year}")
                    + ", " + date.ToString("dddd", culture);
        // Only the first character is upper-cased, using the UI culture, because the month-day
        // pattern may begin in lower case.
        return char.ToUpper(title[0], culture) + title[1..];
    }

    /// <summary>
    /// Both handlers rebuild the whole list, so each keystroke in the filter reruns RefreshHistory.
    /// </summary>
    private void HistoryFilter_TextChanged(object sender, TextChangedEventArgs e) => RefreshHistory();
    private void HistoryArchived_Changed(object sender, RoutedEventArgs e) => RefreshHistory();

    // duplo clique no histórico: abre no separador
    private void HistoryList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double click with no row selected does nothing; otherwise the URL opens in the current
        // tab through Go.
        if (HistoryList.SelectedItem is not ListBoxItem row)
            return;
        var url = HistoryUrl(row);
        if (url != null)
            Go(url);
    }

    // APAGAR HISTÓRICO: antes de mais pergunta-se
    private void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // With both lists empty the confirmation dialog is skipped entirely.
        if (Storage.History.Count == 0 && Storage.HistoryArchive.Count == 0)
            return;
        if (!Dialog.Confirm(L.T("Histórico"), L.T("Apagar todo o histórico? Não dá para desfazer."), L.T("Apagar")))
            return;
        Storage.ClearHistory();
        PageText.Clear();
        RefreshHistory();
    }

    // UM PEDIDO DE PERMISSÃO: pergunta-se com a caixa da IXMEDEX, e só no fim se dá a resposta ao
    // site. Uma resposta lembrada (“Permissões lembradas” nas Definições) resolve-se logo, na
    // hora, sem perguntar outra vez.

    private static string PermissionName(CoreWebView2PermissionKind k) => k switch
    {
        CoreWebView2PermissionKind.Camera => L.T("a câmara"),
        CoreWebView2PermissionKind.Microphone => L.T("o microfone"),
        CoreWebView2PermissionKind.Geolocation => L.T("a sua localização"),
        CoreWebView2PermissionKind.Notifications => L.T("mostrar notificações"),
        CoreWebView2PermissionKind.ClipboardRead => L.T("ler a área de transferência"),
        CoreWebView2PermissionKind.OtherSensors => L.T("sensores do dispositivo"),
        CoreWebView2PermissionKind.MultipleAutomaticDownloads => L.T("transferir vários ficheiros"),
        CoreWebView2PermissionKind.WindowManagement => L.T("gerir janelas"),
        _ => k.ToString(),
    };

    private void OnPermissionRequested(BrowserTab tab, CoreWebView2PermissionRequestedEventArgs e)
    {
        // WebView2 is told not to keep the decision in its own profile, so remembered answers live
        // only in Storage.Permissions.
        e.SavesInProfile = false;
        // The key joins host and permission kind, such as "example.com|Camera"; when no host can
        // be read, the whole URI is used instead.
        var host = UrlHelper.Host(e.Uri) ?? e.Uri;
        var key = $"{host}|{e.PermissionKind}";
        // SEPARADORES PRIVADOS: a resposta passa mas não se lembra, e não suja as Definições
        if (!tab.Private && Storage.Permissions.TryGetValue(key, out var stored))
        {
            // A remembered answer is applied at once with no dialog; in private tabs the lookup is
            // skipped, so they always ask.
            e.State = stored ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            return;
        }
        // The deferral keeps the request pending after this handler returns, so the dialog can run
        // later on the dispatcher; the site gets its answer only when Complete is called.
        var deferral = e.GetDeferral();
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var answer = Dialog.Show(L.T("Permissão do site"),
                L.T("{0} quer usar {1}.", host, PermissionName(e.PermissionKind)),
                L.T("Permitir"), L.T("Bloquear"), L.T("Agora não"));
            // Only answer 0 allows. Answers 0 and 1 are stored, while any other answer denies this
            // request only and remembers nothing.
            e.State = answer == 0 ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            if ((answer == 0 || answer == 1) && !tab.Private)
            {
                Storage.Permissions[key] = answer == 0;
                Storage.SavePermissions();
                RefreshPermissions();
            }
            // Complete runs after the state is set and any saving is done, so the site receives
            // the final answer.
            deferral.Complete();
        }));
    }

    // a lista das permissões lembradas, por ordem
    private void RefreshPermissions()
    {
        // The list is cleared and refilled from storage, sorted by key, so entries group by host
        // and then by kind.
        SettingsPage.PermissionList.Items.Clear();
        foreach (var (key, allowed) in Storage.Permissions.OrderBy(p => p.Key))
        {
            // The key is split back into host and kind; ElementAtOrDefault leaves the kind empty
            // when a key has no '|'. For example "example.com|Camera" allowed shows "✔ example.com
            // — Camera".
            var bits = key.Split('|');
            SettingsPage.PermissionList.Items.Add($"{(allowed ? "✔" : "✖")} {bits[0]} — {bits.ElementAtOrDefault(1)}");
        }
    }

    internal void ClearPermissions_Click(object sender, RoutedEventArgs e)
    {
        // With nothing remembered the dialog is not shown.
        if (Storage.Permissions.Count == 0)
            return;
        if (!Dialog.Confirm(L.T("Permissões lembradas"),
                L.T("Esquecer as permissões de todos os sites? Cada site volta a perguntar."), L.T("Esquecer")))
            return;
        // After the store is cleared and saved, every site asks again on its next request.
        Storage.Permissions.Clear();
        Storage.SavePermissions();
        RefreshPermissions();
    }

    // PERFIS: o botão mostra o perfil desta janela
    private void UpdateProfileButton()
    {
        ProfileButton.Content = ProfileAvatarView.Avatar(Profiles.Current, 20, true);
        ProfileButton.ToolTip = L.T("Perfil: {0}", Profiles.Current.Display);
        // The bar is refreshed only when a tab is current.
        if (_current != null)
            UpdateBar();
    }

    private void ProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Profiles are reloaded before the menu is built, so it lists them as currently stored.
        Profiles.Reload();
        var menu = new ContextMenu { PlacementTarget = ProfileButton, Placement = PlacementMode.Bottom };
        menu.Items.Add(new MenuItem
        {
            Header = Profiles.Current.Display,
            Icon = ProfileAvatarView.Avatar(Profiles.Current, 18, false),
            IsEnabled = false,
        });
        menu.Items.Add(new Separator());
        // The current profile is left out of the list by Id and appears only as the disabled
        // header above.
        foreach (var other in Profiles.Data.Profiles.Where(p => p.Id != Profiles.Current.Id))
        {
            var open = new MenuItem
            {
                Header = L.T("Abrir {0}", other.Display),
                Icon = ProfileAvatarView.Avatar(other, 18, false),
            };
            open.Click += (_, _) => Profiles.Open(other, null);
            menu.Items.Add(open);
        }
        var add = new MenuItem { Header = L.T("Adicionar perfil…") };
        add.Click += (_, _) =>
        {
            var edit = ProfileWindows.EditNew(this);
            // A null result means the new-profile dialog was cancelled, and nothing is added.
            if (edit == null)
                return;
            Profiles.Open(Profiles.Add(edit), null);
            // Every open window updates its profile button after the new profile is added and
            // opened.
            ForAll(w => w.UpdateProfileButton());
        };
        menu.Items.Add(add);
        var manage = new MenuItem { Header = L.T("Gerir perfis…") };
        // The manage item reuses the outer click's event arguments when it calls
        // ManageProfiles_Click.
        manage.Click += (_, _) => ManageProfiles_Click(this, e);
        menu.Items.Add(manage);
        menu.IsOpen = true;
    }

    private void ManageProfiles_Click(object sender, RoutedEventArgs e)
    {
        // The callback refreshes the profile button of every window after changes are made in the
        // manager.
        ProfileWindows.Manage(this, () => ForAll(w => w.UpdateProfileButton()));
    }

    // GRAVAR UM SEPARADOR: um de cada vez, e só páginas da Internet
    private async void ToggleRecording(bool audioOnly)
    {
        // The current tab is captured before the await, so the result applies to the tab where
        // recording began.
        var tab = _current;
        if (tab == null || tab.IsSettings)
            return;
        // The same command stops a recording already running on this tab.
        if (tab.Recording)
        {
            tab.StopRecording();
            return;
        }
        // Only one tab in this window's list may record at a time.
        if (_tabs.Any(t => t.Recording))
        {
            ShowToast(L.T("Já está a gravar outro separador: pare essa gravação primeiro."));
            return;
        }
        // A tab with no Core, or whose source does not start with "http", is refused; "https"
        // addresses pass this test.
        if (tab.Core?.Source.StartsWith("http") != true)
        {
            ShowToast(L.T("Só se gravam páginas da Internet."));
            return;
        }
        var error = await tab.StartRecording(audioOnly);
        // A null error means recording started. Errors containing "Permission denied" or
        // "NotAllowed" are reported as a cancellation, and any other error is shown with its text.
        if (error != null)
            ShowToast(error.Contains("Permission denied") || error.Contains("NotAllowed")
                ? L.T("Gravação cancelada.")
                : L.T("Não foi possível gravar: {0}", error));
        else
            ShowToast(audioOnly
                ? L.T("A gravar o som do separador. Ctrl+Shift+F12 ou Ctrl+F12 para parar.")
                : L.T("A gravar o separador. Ctrl+F12 para parar."));
    }

    private void OnRecordingSaved(BrowserTab tab, string? path)
    {
        // The work is queued on the dispatcher, so the toast and file lookup run on the UI thread
        // whatever thread raised this.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A null path means no file was written, and the message depends on whether only sound
            // was being recorded.
            if (path == null)
            {
                ShowToast(tab.RecordingAudioOnly
                    ? L.T("Não houve som no separador: nada foi gravado.")
                    : L.T("A gravação terminou sem nada gravado."));
                return;
            }
            // The size is converted to MiB; 5,242,880 bytes shows as "5.0 MB".
            var megabytes = new FileInfo(path).Length / 1024d / 1024d;
            ShowToast(L.T("Gravação guardada: {0} ({1:0.0} MB)", Path.GetFileName(path), megabytes));
        }));
    }

    private void RemoteHelp_Click(object sender, RoutedEventArgs e) => RemoteHelp.Start(this);

    private void RemoteAssist_Click(object sender, RoutedEventArgs e) =>
        AddTab(RemoteHelp.HelperPage);

    private void Record_Click(object sender, RoutedEventArgs e) => ToggleRecording(false);
    private void RecordAudio_Click(object sender, RoutedEventArgs e) => ToggleRecording(true);

    private void UpdateRecordMenu()
    {
        var recording = _current?.Recording ?? false;
        RecordMenuItem.Header = recording ? L.T("Parar gravação") : L.T("Gravar separador");
        // RecordingAudioOnly is read only when recording is true, which requires _current to be
        // non-null.
        RecordMenuItem.Icon = RecordIcons.Make(recording && _current!.RecordingAudioOnly, 10, recording);
        RecordAudioMenuItem.Icon = RecordIcons.Make(true, 10, false);
        // The audio-only item is hidden while recording, since the main item then serves as the
        // stop command.
        RecordAudioMenuItem.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;
    }

    // o indicador de gravação na barra; em ecrã inteiro aparece num popup no canto da página
    private void UpdateRecordIndicator()
    {
        // The indicator follows the first recording tab in this window, which need not be the
        // current tab.
        var tab = _tabs.FirstOrDefault(t => t.Recording);
        RecordIcons.SetRunning(tab != null);
        // With no recording, the indicator and the popup are both hidden and their contents
        // released.
        if (tab == null)
        {
            RecordIndicator.Visibility = Visibility.Collapsed;
            RecordIndicator.Content = null;
            RecordPopup.IsOpen = false;
            RecordPopupBox.Child = null;
            return;
        }
        var tip = (tab.RecordingAudioOnly ? L.T("A gravar o som") : L.T("A gravar")) + " — " + tab.TitleText
                  + "\n" + L.T("Carregue para parar (Ctrl+F12)");
        RecordIndicator.Content = RecordIcons.Make(tab.RecordingAudioOnly, 12, true);
        RecordIndicator.ToolTip = tip;
        RecordIndicator.Visibility = Visibility.Visible;
        // The popup is shown only in full screen and only while this window is active.
        if (_fullScreen && IsActive)
        {
            RecordPopupBox.Child = RecordIcons.Make(tab.RecordingAudioOnly, 16, true);
            RecordPopupBox.ToolTip = tip;
            // Measure is called so that DesiredSize is valid before the box is laid out. The
            // offset puts it Gap from the right edge of the page, and never below 0: a 1000-wide
            // page, a 24-wide box and a Gap of 8 give 968.
            RecordPopupBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            RecordPopup.HorizontalOffset = Math.Max(0, PageArea.ActualWidth - RecordPopupBox.DesiredSize.Width - Gap);
            RecordPopup.VerticalOffset = Gap;
            RecordPopup.IsOpen = true;
            return;
        }
        // Outside full screen, or when the window is inactive, only the bar indicator remains.
        RecordPopup.IsOpen = false;
    }

    /// <summary>
    /// Clicking the indicator stops whichever tab in this window is recording, if any.
    /// </summary>
    private void RecordIndicator_Click(object sender, RoutedEventArgs e) =>
        _tabs.FirstOrDefault(t => t.Recording)?.StopRecording();

    // A primeira janela repõe a sessão; as outras abrem o que lhes deram.
    private void OpenStartupTabs(List<string> urls, List<SessionTab>? session)
    {
        // Only the window marked _first restores the saved session.
        if (_first) RestoreSession(urls);
        else OpenWindowTabs(urls, session);
    }

    // ARRANQUE: repõe a sessão anterior conforme a definição de arranque (ou tudo, se ficou o marcador)
    private void RestoreSession(List<string> urls)
    {
        var session = Storage.LoadSession();
        // The marker file forces a full restore once. It is deleted at once so the next start
        // follows the setting again, and a failed delete is ignored.
        var restoreAll = File.Exists(RestoreAllMarker);
        if (restoreAll)
        {
            try { File.Delete(RestoreAllMarker); } catch { }
        }
        // Unless the setting is "continue" or the marker was found, only pinned tabs are kept.
        // When no URLs were passed, a home page or new tab is added after them.
        if (S.OnStartup != "continue" && !restoreAll)
        {
            session = session.Where(t => t.Pinned).ToList();
            if (urls.Count == 0)
                session.Add(new SessionTab(S.OnStartup == "home" ? S.HomePage : UrlHelper.NewTabUrl, null, false));
        }
        // This guarantees at least one tab when there is neither a session nor URLs.
        if (session.Count == 0 && urls.Count == 0)
            session.Add(new SessionTab(UrlHelper.NewTabUrl, null, false));
        if (urls.Count > 0)
        {
            // URLs from the command line open first and the last one is selected; session tabs are
            // then added, each passed its index i.
            foreach (var url in urls)
                OpenArg(url, false);
            Select(_tabs[^1]);
            for (var i = 0; i < session.Count; i++)
                AddSessionTab(session[i], i);
        }
        else
        {
            // The first session tab is added and selected before the rest, so a tab is already
            // selected while the others load.
            AddSessionTab(session[0], null);
            Select(_tabs[0]);
            foreach (var tab in session.Skip(1))
                AddSessionTab(tab, null);
        }
        // Other saved windows reopen only with "continue" or the marker, and empty ones are
        // skipped.
        if (S.OnStartup == "continue" || restoreAll)
        {
            foreach (var windowTabs in Storage.LoadOtherWindows().Where(t => t.Count > 0))
                NewWindow(windowTabs, null);
        }
    }

    private void OpenWindowTabs(List<string> urls, List<SessionTab>? session)
    {
        // A non-null session takes priority over URLs; an empty session opens no tabs at all.
        if (session != null)
        {
            if (session.Count == 0)
                return;
            AddSessionTab(session[0], null);
            Select(_tabs[0]);
            foreach (var tab in session.Skip(1))
                AddSessionTab(tab, null);
        }
        else if (urls.Count > 0)
        {
            foreach (var url in urls)
                OpenArg(url, true);
        }
        else
        {
            AddTab(UrlHelper.NewTabUrl);
        }
    }

    private static string RestoreAllMarker => Path.Combine(Storage.Dir, ".reabrir-tudo");

    private void OpenSettings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    // as Definições abrem num separador só delas, ao lado do atual
    private void OpenSettings()
    {
        // Each window keeps at most one settings tab, and an existing one is selected instead of
        // adding another.
        var open = _tabs.FirstOrDefault(t => t.IsSettings);
        if (open != null)
        {
            Select(open);
            return;
        }
        // The settings tab goes right after the current tab, or at the end when there is no
        // current tab.
        AddTab(UrlHelper.SettingsUrl, at: _current != null ? _tabs.IndexOf(_current) + 1 : _tabs.Count);
    }

    private void ShowSettingsPage(bool on)
    {
        // When a visible page is hidden, its text fields are saved first.
        if (!on && SettingsPage.Visibility == Visibility.Visible)
            SaveSettingsText(this, new RoutedEventArgs());
        // The page is filled from the settings as it comes into view, so it shows what other
        // windows saved, and never while it is on screen, where a field may be half typed.
        if (on && SettingsPage.Visibility != Visibility.Visible)
        {
            FillSettings();
            RefreshPermissions();
            // The sections that are only redrawn by the window that changed them.
            UpdateFolderMenu();
            UpdateHistorySettings();
            UpdateDownloadSettings();
            SettingsPage.OfferPasswordsBox.IsChecked = S.OfferPasswords;
            (S.OnStartup switch { "newtab" => SettingsPage.StartupNewTab, "home" => SettingsPage.StartupHome, _ => SettingsPage.StartupContinue }).IsChecked = true;
        }
        SettingsPage.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on)
        {
            // The page is updated and zoomed on every show, even when it was already visible.
            UpdateSettingsPage();
            ApplySettingsZoom();
        }
    }

    internal void ResetSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!Dialog.Confirm(L.T("Repor definições"),
                L.T("Repor todas as definições da IXMEDEX como vinham de origem? Os favoritos, o histórico, as palavras-passe, os cookies, os separadores abertos e o idioma ficam."),
                L.T("Repor")))
            return;
        // Storage is reset first; the global vertical-tab and ad-block toggles are then reapplied
        // from the default values.
        Storage.ResetSettings();
        SetVerticalTabsAll(S.VerticalTabs);
        SetAdBlock(S.AdBlock);
        // Every window reapplies its theme and refills its settings controls from the reset
        // values, and its tabs reapply the password setting.
        ForAll(w =>
        {
            w.ApplyTheme();
            w.FillSettings();
            w.UpdateCookieMenu();
            w.UpdateFolderMenu();
            w.UpdateHistorySettings();
            w.UpdateDownloadSettings();
            w.SettingsPage.OfferPasswordsBox.IsChecked = S.OfferPasswords;
            var startup = S.OnStartup switch
            {
                "newtab" => w.SettingsPage.StartupNewTab,
                "home" => w.SettingsPage.StartupHome,
                _ => w.SettingsPage.StartupContinue,
            };
            startup.IsChecked = true;
            foreach (var tab in w._tabs)
                tab.ApplyPasswordSetting();
        });
        RefreshBookmarks();
        // The tabs of all windows are copied into a list first, and each then reapplies the
        // cookie-banner setting.
        foreach (var tab in All.SelectMany(w => w._tabs).ToList())
            tab.ApplyCookieBanners();
        NewTabPage.Write();
        ShowToast(L.T("Definições repostas."));
    }
}
