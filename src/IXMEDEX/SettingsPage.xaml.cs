using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IXMEDEX;

/// <summary>
/// The settings tab's page. Each window has its own; MainWindow fills the named controls, and
/// every event is passed on to the handler of the MainWindow that hosts the page.
/// </summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        InitializeComponent();
    }

    // Null while the page is not yet in a window, e.g. during InitializeComponent.
    private MainWindow? Main => Window.GetWindow(this) as MainWindow;

    private void Theme_Click(object sender, RoutedEventArgs e) => Main?.Theme_Click(sender, e);
    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => Main?.LanguageBox_SelectionChanged(sender, e);
    private void VerticalTabsBox_Click(object sender, RoutedEventArgs e) => Main?.VerticalTabsBox_Click(sender, e);
    private void BookmarksBar_Click(object sender, RoutedEventArgs e) => Main?.BookmarksBar_Click(sender, e);
    private void FolderStyle_Click(object sender, RoutedEventArgs e) => Main?.FolderStyle_Click(sender, e);
    private void Startup_Click(object sender, RoutedEventArgs e) => Main?.Startup_Click(sender, e);
    private void SearchEngineBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => Main?.SearchEngineBox_SelectionChanged(sender, e);
    // The text fields save when focus leaves them or on Enter; the two new tab page switches save on click.
    private void SaveSettingsText(object sender, RoutedEventArgs e) => Main?.SaveSettingsText(sender, e);
    private void SettingsText_KeyDown(object sender, KeyEventArgs e) => Main?.SettingsText_KeyDown(sender, e);
    private void TabTimers_Changed(object sender, SelectionChangedEventArgs e) => Main?.TabTimers_Changed(sender, e);
    private void AdBlockBox_Click(object sender, RoutedEventArgs e) => Main?.AdBlockBox_Click(sender, e);
    private void CookieBanners_Click(object sender, RoutedEventArgs e) => Main?.CookieBanners_Click(sender, e);
    private void HistorySettings_Click(object sender, RoutedEventArgs e) => Main?.HistorySettings_Click(sender, e);
    private void OfferPasswords_Click(object sender, RoutedEventArgs e) => Main?.OfferPasswords_Click(sender, e);
    private void ClearCache_Click(object sender, RoutedEventArgs e) => Main?.ClearCache_Click(sender, e);
    private void ClearPasswords_Click(object sender, RoutedEventArgs e) => Main?.ClearPasswords_Click(sender, e);
    private void ClearAllSiteData_Click(object sender, RoutedEventArgs e) => Main?.ClearAllSiteData_Click(sender, e);
    private void ClearPermissions_Click(object sender, RoutedEventArgs e) => Main?.ClearPermissions_Click(sender, e);
    private void ChooseDownloadFolder_Click(object sender, RoutedEventArgs e) => Main?.ChooseDownloadFolder_Click(sender, e);
    private void ResetDownloadFolder_Click(object sender, RoutedEventArgs e) => Main?.ResetDownloadFolder_Click(sender, e);
    private void AskWhereToSave_Click(object sender, RoutedEventArgs e) => Main?.AskWhereToSave_Click(sender, e);
    private void RecordShowClicks_Click(object sender, RoutedEventArgs e) => Main?.RecordShowClicks_Click(sender, e);
    private void DefaultBrowser_Click(object sender, RoutedEventArgs e) => Main?.DefaultBrowser_Click(sender, e);
    private void ImportBookmarks_Click(object sender, RoutedEventArgs e) => Main?.ImportBookmarks_Click(sender, e);
    private void Shortcuts_Click(object sender, RoutedEventArgs e) => Main?.Shortcuts_Click(sender, e);
    private void OpenDataFolder_Click(object sender, RoutedEventArgs e) => Main?.OpenDataFolder_Click(sender, e);
    private void ResetSettings_Click(object sender, RoutedEventArgs e) => Main?.ResetSettings_Click(sender, e);
}
