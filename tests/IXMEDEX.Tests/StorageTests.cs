namespace IXMEDEX.Tests;

public class StorageTests : InProfile
{
    [Fact]
    public void SettingsSurviveARestart()
    {
        Storage.Settings.HomePage = "https://a.example/";
        Storage.Settings.AdBlock = false;
        Storage.SetZoom("https://a.example/x", 1.5);
        Storage.SaveSettings();
        Reload();
        Assert.Equal("https://a.example/", Storage.Settings.HomePage);
        Assert.False(Storage.Settings.AdBlock);
        Assert.Equal(1.5, Storage.ZoomFor("https://a.example/y"));
    }

    [Fact]
    public void ResetKeepsTheWindowStateAndTheSameSettings()
    {
        var s = Storage.Settings;
        s.WindowBounds = [1, 2, 3, 4]; s.Maximized = true; s.LastVersion = "9"; s.DevToolsWidth = 1; s.ExtensionPanelWidth = 2;
        s.HomePage = "https://a.example/"; s.SiteZoom["a.example"] = 2;
        Storage.ResetSettings();
        Assert.Equal(new Settings().HomePage, s.HomePage);   // in place: whoever holds Settings sees it
        Reload();
        var r = Storage.Settings;
        Assert.Equal("1 2 3 4 True 9 1 2", $"{string.Join(" ", r.WindowBounds!)} {r.Maximized} {r.LastVersion} {r.DevToolsWidth} {r.ExtensionPanelWidth}");
        Assert.Equal(new Settings().HomePage, r.HomePage);
        Assert.Empty(r.SiteZoom);
    }

    [Fact]
    public void AnUnreadableFileFallsBackToTheBackup()
    {
        Storage.Settings.HomePage = "https://a.example/"; Storage.SaveSettings();
        Storage.Settings.HomePage = "https://b.example/"; Storage.SaveSettings();
        File.WriteAllText(Path.Combine(Dir, "settings.json"), "{ broken");
        Reload();
        Assert.Equal("https://a.example/", Storage.Settings.HomePage);
        Assert.Contains(Errors, e => e.Message.EndsWith("settings.json ilegível"));
    }

    [Fact]
    public void AFailedSaveTellsTheUser()
    {
        var blocked = Path.Combine(Dir, "file");
        File.WriteAllText(blocked, "");
        string? told = null;
        void tell(string m) => told = m;
        Storage.Failed += tell;
        Storage.UseDir(Path.Combine(blocked, "profile"));
        Storage.SaveSettings();
        Storage.Failed -= tell;
        Assert.Contains("settings.json", told);
    }

    [Fact]
    public void BookmarksSurviveARestartWithoutTrackers()
    {
        Storage.Bookmarks.Add(new Bookmark("https://a.example/?utm_source=x&id=1", "A", ["Pasta"]));
        Storage.SaveBookmarks();
        Reload();
        Assert.Equal(new Bookmark("https://a.example/?id=1", "A", null), Storage.Bookmarks.Single() with { Folder = null });
        Assert.Equal(new[] { "Pasta" }, Storage.Bookmarks.Single().Folder!);
    }

    [Fact]
    public void HistoryKeepsEachPageOnceNewestFirst()
    {
        Storage.AddHistory("https://a.example/", "A");
        Storage.AddHistory("https://b.example/", "B");
        Storage.AddHistory("https://a.example/", "A2");
        Storage.AddHistory("ftp://c.example/", "C");
        Storage.AddHistory(UrlHelper.NewTabUrl, "Novo separador");
        Storage.Settings.SaveHistory = false;
        Storage.AddHistory("https://d.example/", "D");
        Assert.True(Storage.HistoryDirty);
        Storage.SaveHistory();
        Reload();
        Assert.Equal(new[] { "A2", "B" }, Storage.History.Select(h => h.Title));
    }

    [Fact]
    public void PagesOlderThanFifteenDaysMoveToTheArchive()
    {
        Put("history.json", new[] { Visit("https://new.example/", 1), Visit("https://old.example/", 20) });
        Reload();
        Storage.SaveHistory();
        Assert.Equal("https://new.example/", Read<List<HistoryEntry>>("history.json").Single().Url);
        Assert.Equal("https://old.example/", Read<List<HistoryEntry>>("history-archive.json").Single().Url);
    }

    [Fact]
    public void RecentHistoryStopsAtFiveThousand()
    {
        Put("history.json", Enumerable.Range(0, 5000).Select(i => Visit($"https://s{i}.example/", i / 1000.0)));
        Reload();
        Storage.AddHistory("https://top.example/", "Top");
        Assert.Equal(5000, Storage.History.Count);
        Assert.Equal("https://s4999.example/", Storage.HistoryArchive.Single().Url);
    }

    [Fact]
    public void PruningDropsWhatIsPastTheChosenDaysInBothLists()
    {
        Put("history.json", new[] { Visit("https://3.example/", 3), Visit("https://10.example/", 10) });
        Put("history-archive.json", new[] { Visit("https://30.example/", 30) });
        Reload();
        Storage.Settings.HistoryDays = 7;
        Storage.PruneHistory();
        Storage.SaveHistory();
        Reload();
        Assert.Equal("https://3.example/", Storage.History.Single().Url);
        Assert.Empty(Storage.HistoryArchive);
    }

    [Fact]
    public void DeletingHistoryReachesTheArchiveFile()
    {
        Put("history.json", new[] { Visit("https://a.example/1", 1), Visit("https://b.example/", 2) });
        Put("history-archive.json", new[] { Visit("https://a.example/2", 30) });
        Reload();
        Assert.Equal(2, Storage.RemoveHistory(h => h.Url.Contains("a.example")));
        Assert.Single(Read<List<HistoryEntry>>("history.json"));
        Assert.Empty(Read<List<HistoryEntry>>("history-archive.json"));
        Storage.ClearHistory();
        Assert.Empty(Read<List<HistoryEntry>>("history.json"));
    }

    [Fact]
    public void SessionAndOtherWindowsComeBack()
    {
        File.WriteAllText(Path.Combine(Dir, "session.json"),
            """["https://a.example/", {"Url":"https://b.example/","Title":"B","Pinned":true}, {"Url":""}]""");
        List<SessionTab> tabs = [new("https://a.example/", null), new("https://b.example/", "B", true)];
        Assert.Equal(tabs, Storage.LoadSession());
        Storage.SaveSession(tabs[1..]);
        Assert.Equal(tabs[1..], Storage.LoadSession());
        List<List<SessionTab>> windows = [tabs, [new("https://c.example/", "C")]];
        Storage.SaveOtherWindows(windows);
        Assert.Equal(windows, Storage.LoadOtherWindows());
    }

    [Fact]
    public void NotesAreKept()
    {
        Assert.Equal("", Storage.LoadNotes());
        Storage.SaveNotes("x\ny");
        Assert.Equal("x\ny", Storage.LoadNotes());
    }

    [Fact]
    public void ZoomIsPerHostAndHundredPercentIsNotKept()
    {
        Storage.SetZoom("https://Z.example/x", 1.23456);
        Assert.Equal(1.235, Storage.ZoomFor("https://z.example/y"));
        Assert.Equal(1.0, Storage.ZoomFor("https://other.example/"));
        Storage.SetZoom("https://z.example/", 1.004);
        Storage.SetZoom("about:blank", 2);
        Assert.Empty(Storage.Settings.SiteZoom);
    }

    [Fact]
    public void SuggestionsPutBookmarksFirstWithoutRepeats()
    {
        Storage.Bookmarks.Add(new Bookmark("https://alpha.example/", "Alpha"));
        Storage.AddHistory("https://alpha.example/", "Alpha");
        for (int i = 0; i < 10; i++) Storage.AddHistory($"https://www.ALPine{i}.example/", "Ski");
        Assert.Empty(Storage.Suggest("a"));
        var s = Storage.Suggest("alp").ToList();
        Assert.Equal(("https://alpha.example/", "★ Alpha"), s[0]);
        Assert.Equal(8, s.DistinctBy(x => x.Url).Count());
    }

    [Fact]
    public void TopSitesCountPagesPerHost()
    {
        foreach (var p in new[] { "1", "2", "3" }) Storage.AddHistory("https://www.a.example/" + p, p);
        Storage.AddHistory("https://b.example/", "b");
        Assert.Equal(("https://www.a.example/", "a.example"), Storage.TopSites(5).First());
    }
}
