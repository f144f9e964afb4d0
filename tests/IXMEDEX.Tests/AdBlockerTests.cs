namespace IXMEDEX.Tests;

public class AdBlockerTests : InProfile
{
    // The only test that loads lists: Build(false) swaps in a set only when it is larger than the one loaded.
    [Fact]
    public async Task CachedListsBlockAndHideWithoutDownloading()
    {
        File.WriteAllLines(Path.Combine(Dir, "easylist-auto.txt"), ["! comment", "||ads.one.example^", "##.promo", "news.example##.banner"]);
        File.WriteAllLines(Path.Combine(Dir, "easyprivacy-auto.txt"), ["||track.two.example^$third-party"]);
        File.WriteAllLines(Path.Combine(Dir, "easylist.txt"), ["||three.example^"]);
        bool changed = false;
        void onChanged() => changed = true;
        AdBlocker.Changed += onChanged;
        await AdBlocker.LoadAsync();
        AdBlocker.Changed -= onChanged;
        Assert.True(AdBlocker.Ready && changed);
        Assert.All(new[] { "https://x.ads.one.example/a.js", "https://track.two.example/", "https://three.example/" },
            u => Assert.True(AdBlocker.IsBlocked(u), u));
        AdBlocker.AllowSite("www.Other.Example", true);
        var script = AdBlocker.CosmeticScript();
        Assert.Contains("[\"other.example\"]", script);
        Assert.Contains("\"news.example\":[\".banner\"]", script);
        Assert.Contains("[\".promo\"]", script);
    }

    [Fact]
    public void OnlyPureHostRulesAreRead()
    {
        Assert.Equal("a.com", AdBlocker.ParseRule("||a.com^"));
        Assert.Equal("a.com", AdBlocker.ParseRule("||a.com^$third-party"));
        Assert.All(new[] { "||a.com^$domain=b.com", "||a.com/ads^", "||a.com^|", "@@||a.com^", "||a*.com^", "||a.com:8080^", "||localhost^", "a.com" },
            l => Assert.Null(AdBlocker.ParseRule(l)));
    }

    [Fact]
    public void BlockingMatchesTheHostAndItsSubdomainsOnly()
    {
        Assert.True(AdBlocker.IsBlocked("https://x.doubleclick.net/p"));
        Assert.False(AdBlocker.IsBlocked("https://doubleclick.net.evil.example/"));
        Assert.False(AdBlocker.IsBlocked("https://example.com/"));
        Assert.False(AdBlocker.IsBlocked("not a url"));
    }

    [Fact]
    public void CosmeticRulesRefuseWhatIsNotPlainCss()
    {
        var c = new AdBlocker.Cosmetic();
        foreach (var l in new[] { "##.ad", "##.ad", "A.example,b.example##.side", "x.example,~y.example##.neg", "##div:has-text(Ad)",
                                  "##+js(abort)", "##.x{color:red}", "b@d.example##.bad", "##.shown", "z.example#@#.shown" })
            c.Add(l);
        var r = c.Finish();
        Assert.Equal(new[] { ".ad" }, r.Generic);
        Assert.Equal(new[] { "a.example", "b.example" }, r.ByDomain.Keys.Order());
        Assert.Equal(new[] { ".side" }, r.ByDomain["a.example"]);
    }

    [Fact]
    public void AllowingASiteIsKeptOnceByItsName()
    {
        AdBlocker.AllowSite("WWW.News.Example", true);
        AdBlocker.AllowSite("news.example", true);
        Assert.Equal(new[] { "news.example" }, Storage.Settings.AdBlockAllowed);
        Assert.True(AdBlocker.IsSiteAllowed("https://www.news.example/a"));
        AdBlocker.AllowSite("news.example", false);
        Assert.False(AdBlocker.IsSiteAllowed("https://news.example/"));
    }
}
