namespace IXMEDEX.Tests;

// Language catalogs (Lang/*.json) are not in the tree yet: the catalog checks wait for them.
public class ScriptAndLanguageTests : InProfile
{
    [Fact]
    public void PortugueseIsTheSourceText()
    {
        Assert.Equal("pt", L.Code);
        Assert.Equal("Favoritos", L.T("Favoritos"));
        Assert.Equal("1+2", L.T("{0}+{1}", 1, 2));
        Assert.Equal("pt-PT", L.Culture.Name);
    }

    [Fact]
    public void ALanguageWithoutCatalogFallsBackToEnglish()
    {
        CoreHooks.PreferredLanguage = () => "xx";
        L.Reset();
        try { Assert.Equal(("en", "en-US"), (L.Code, L.Culture.Name)); }
        finally { CoreHooks.PreferredLanguage = () => "pt"; L.Reset(); }
    }

    [Fact]
    public void CookieBannerScriptFollowsTheMode()
    {
        Assert.Equal("", CookieBanners.Script("off"));
        foreach (var mode in new[] { "reject", "accept" })
        {
            var script = CookieBanners.Script(mode);
            Assert.Contains($"const MODE = '{mode}';", script);
            Assert.DoesNotContain("__MODE__", script);
        }
    }
}
