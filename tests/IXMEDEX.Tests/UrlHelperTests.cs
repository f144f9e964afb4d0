namespace IXMEDEX.Tests;

public class UrlHelperTests
{
    [Fact]
    public void CleanDropsTrackersAndKeepsTheRest()
    {
        // Tracker keys match regardless of case, the empty pair from "&&" disappears, and the kept
        // parameters stay in their order.
        Assert.Equal("https://x.example/p?b=2&a=1#t", UrlHelper.Clean("https://x.example/p?UTM_Source=n&b=2&&GCLID=1&a=1&fbclid=2#t"));
        // Once every parameter is gone, the '?' goes too, but the fragment stays.
        Assert.Equal("https://x.example/#t", UrlHelper.Clean("https://x.example/?utm_medium=a#t"));
        Assert.Equal("https://youtu.be/v", UrlHelper.Clean("https://youtu.be/v?si=abc"));
        Assert.Equal("https://open.spotify.com/t", UrlHelper.Clean("https://open.spotify.com/t?si=abc"));
        // "si" counts as a tracker only on the YouTube and Spotify hosts above.
        Assert.Equal("https://example.com/?si=abc", UrlHelper.Clean("https://example.com/?si=abc"));
    }

    [Fact]
    public void CleanLeavesAQueryInsideTheFragmentAlone()
        => Assert.Equal("https://x.example/#/r?utm_source=a&id=1", UrlHelper.Clean("https://x.example/#/r?utm_source=a&id=1"));

    [Fact]
    public void AddressOrSearch()
    {
        const string s = "https://search.example/?q=";
        Assert.Equal("https://example.com/", UrlHelper.ToUrl(" example.com ", s));
        Assert.Equal("https://localhost:3000/", UrlHelper.ToUrl("localhost:3000", s));
        Assert.Equal(s + "hello%20world", UrlHelper.ToUrl("hello world", s));
        // A javascript: input must turn into a search and never be navigated to.
        Assert.StartsWith(s + "javascript", UrlHelper.ToUrl("javascript:alert(1)", s));
        Assert.Equal("ixmedex://settings", UrlHelper.ToUrl("ixmedex://settings", s));
        Assert.Equal("about:blank", UrlHelper.ToUrl("about:blank", s));
    }

    [Fact]
    public void NewTabAndSettingsAreRecognised()
    {
        Assert.True(UrlHelper.IsNewTab(UrlHelper.NewTabUrl + "?x"));
        Assert.True(UrlHelper.IsNewTab("https://IXMEDEX.local/newtab.html#y"));
        // The new-tab host must match exactly, not as a prefix.
        Assert.False(UrlHelper.IsNewTab("https://ixmedex.example.com/newtab.html"));
        Assert.False(UrlHelper.IsNewTab(null!));
        Assert.True(UrlHelper.IsSettings("IXMEDEX://settings/"));
    }

    [Fact]
    public void DisplayIsTheAddressWithoutItsChrome()
    {
        Assert.Equal("example.com", UrlHelper.ToDisplay("https://www.example.com/"));
        Assert.Equal("a.example/x/?q=1#f", UrlHelper.ToDisplay("http://a.example/x/?q=1#f"));
        Assert.Equal("file:///C:/a.pdf", UrlHelper.ToDisplay("file:///C:/a.pdf"));
        Assert.Equal("", UrlHelper.ToDisplay(UrlHelper.NewTabUrl));
        Assert.Equal("", UrlHelper.ToDisplay(null));
    }
}
