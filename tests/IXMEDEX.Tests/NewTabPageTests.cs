using System.Text.Json;

namespace IXMEDEX.Tests;

public class NewTabPageTests : InProfile
{
    string Write()
    {
        NewTabPage.Write();
        return File.ReadAllText(Path.Combine(Storage.NewTabDir, "newtab.html"));
    }

    static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void ThePageShowsRootBookmarksAndMostVisited()
    {
        Assert.Contains("Os favoritos e os sites que visitar aparecem aqui.", Write());
        Storage.Bookmarks.AddRange([new("https://a.example/", "Alfa"), new("https://b.example/", "Beta"), new("https://c.example/", "Gama", ["Pasta"])]);
        foreach (var s in new[] { "d", "e", "f" }) Storage.AddHistory($"https://{s}.example/", s);
        var page = Write();
        Assert.Contains("<h2>Favoritos</h2>", page);
        Assert.Contains("<h2>Mais visitados</h2>", page);
        Assert.DoesNotContain("Gama", page);
        Assert.Equal(5, Count(page, "class=\"tile\""));
        Assert.Contains("aria-keyshortcuts=\"Alt+1\"", page);
        Assert.DoesNotContain("aparecem aqui", page);
    }

    [Fact]
    public void MostVisitedLeavesOutSignInAdultAddressAndFavouriteSites()
    {
        Storage.Bookmarks.Add(new("https://www.google.com/", "Google"));
        var sites = new[] { "news.bbc.co.uk", "www.bbc.co.uk", "192.168.1.1", "localhost:8080", "login.example.org", "www.pornhub.com", "mail.google.com" }
            .Concat(Enumerable.Range(0, 10).Select(i => $"s{i}.example"));
        foreach (var s in sites.Reverse()) Storage.AddHistory($"https://{s}/", s);
        var most = Write().Split("<h2>Mais visitados</h2>")[1].Split("<script>")[0];
        Assert.Equal(8, Count(most, "class=\"tile\""));
        Assert.Equal(1, Count(most, "bbc.co.uk/\" title"));
        Assert.All(new[] { "192.168", "localhost", "login.", "pornhub", "google" }, s => Assert.DoesNotContain(s, most));
    }

    [Fact]
    public void TwelveFavouritesAndNineShortcutsAtMost()
    {
        Storage.Bookmarks.AddRange(Enumerable.Range(0, 15).Select(i => new Bookmark($"https://f{i}.example/", $"F{i}")));
        var page = Write();
        Assert.Equal(12, Count(page, "class=\"tile\""));
        Assert.Equal(9, Count(page, "aria-keyshortcuts="));
    }

    [Fact]
    public void LogoAndFontAreCopiedFromTheEmbeddedResources()
    {
        Write();
        foreach (var (resource, file) in new[] { ("IXMEDEX.logo.png", "logo.png"), ("IXMEDEX.orbitron.ttf", "orbitron.ttf") })
        {
            using var src = typeof(NewTabPage).Assembly.GetManifestResourceStream(resource);
            Assert.NotNull(src);
            var bytes = new MemoryStream(); src.CopyTo(bytes);
            Assert.NotEmpty(bytes.ToArray());
            Assert.Equal(bytes.ToArray(), File.ReadAllBytes(Path.Combine(Storage.NewTabDir, file)));
        }
    }

    [Fact]
    public void SiteIconsAreCopiedBesideThePage()
    {
        var icon = Path.Combine(Dir, "a.ico");
        File.WriteAllBytes(icon, [1, 2, 3]);
        CoreHooks.FaviconFile = host => host == "a.example" ? icon : null;
        Storage.Bookmarks.AddRange([new("https://A.example/", "A"), new("https://b.example/", "Beta")]);
        var page = Write();
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(Storage.NewTabDir, "ico", "a.example.img")));
        Assert.Contains("<img src=\"ico/a.example.img\"", page);
        Assert.Contains(">B</span>", page);   // letter tile
    }

    [Fact]
    public void BookmarksAndTheSearchAddressCannotBreakThePage()
    {
        Storage.Bookmarks.Add(new("https://a.example/?q=\"x\"", "<b>x</b>"));
        Storage.Settings.SearchUrl = "https://s.example/?q='\"\\</script>";
        var page = Write();
        Assert.DoesNotContain("<b>x</b>", page);
        Assert.DoesNotContain("q=\"x\"", page);
        var literal = page.Split("const S=")[1].Split(";const PC=")[0];
        Assert.Equal(Storage.Settings.SearchUrl, JsonSerializer.Deserialize<string>(literal));
        Assert.Equal(1, Count(page, "</script>"));
    }

    // The only test with the weather on: Weather reads weather.json once per process.
    [Fact]
    public async Task CachedWeatherIsShownWithoutMinusZero()
    {
        Put("weather.json", new Weather.Now("auto", "Lisboa", 38.7, -9.1, -0.3, 0, true, DateTime.Now));
        Storage.Settings.Weather = true;
        var page = Write();
        Assert.Contains("<span class=\"wicon\">☀️</span><span class=\"wtemp\">0°</span><span class=\"wcity\">Lisboa</span>", page);
        bool refreshed = false;
        await Weather.RefreshAsync(() => refreshed = true);   // fresh: no network
        Assert.False(refreshed);
        Storage.Settings.WeatherCity = "Porto";
        Assert.Null(Weather.Current);   // a reading for another place is not shown
    }

    [Fact]
    public void WeatherCodesMapToTheirWeather()
    {
        var described = new[] { (0, true), (0, false), (2, true), (3, true), (48, true), (55, true), (81, true), (86, true), (99, true), (4, true) }
            .Select(c => Weather.Describe(c.Item1, c.Item2));
        Assert.Equal(new[] { ("☀️", "Céu limpo"), ("🌙", "Céu limpo"), ("🌤️", "Pouco nublado"), ("☁️", "Nublado"), ("🌫️", "Nevoeiro"),
                             ("🌦️", "Chuvisco"), ("🌧️", "Chuva"), ("❄️", "Neve"), ("⛈️", "Trovoada"), ("🌡️", "") }, described);
    }

    [Fact]
    public void AdultSitesByDomainWordOrWholeWord()
    {
        Assert.True(AdultSites.Is("www.PornHub.com", ""));
        Assert.True(AdultSites.Is("a.xxx", ""));
        Assert.True(AdultSites.Is("example.com", "Live cams tonight"));
        Assert.False(AdultSites.Is("example.com", "webcams review"));
        Assert.False(AdultSites.Is("example.com", null!));
    }
}
