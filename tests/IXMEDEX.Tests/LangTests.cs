using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace IXMEDEX.Tests;

/// <summary>
/// The language catalogs embedded in the Core (Lang/*.json) and L reading them.
/// </summary>
public class LangTests
{
    // Every language L offers except the Portuguese source, which needs no catalog.
    public static TheoryData<string> Catalogs()
    {
        var data = new TheoryData<string>();
        foreach (var l in L.Languages.Where(l => l.Code != "pt")) data.Add(l.Code);
        return data;
    }

    private static List<string> Placeholders(string text) =>
        Regex.Matches(text, @"\{\d+(?:[,:][^}]*)?\}").Select(m => m.Value).Order(StringComparer.Ordinal).ToList();

    [Theory]
    [MemberData(nameof(Catalogs))]
    public void Catalog_is_embedded_parses_and_keeps_each_placeholder(string code)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream("IXMEDEX.Lang." + code + ".json");
        Assert.NotNull(stream);
        var map = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        Assert.NotNull(map);
        Assert.NotEmpty(map);
        foreach (var (pt, text) in map)
        {
            Assert.False(string.IsNullOrWhiteSpace(text), $"{code}: no text for \"{pt}\"");
            Assert.True(Placeholders(pt).SequenceEqual(Placeholders(text)), $"{code}: \"{text}\" does not keep the placeholders of \"{pt}\"");
        }
    }

    [Theory]
    [InlineData("pt", "Novo separador", "3 de 7")]
    [InlineData("en", "New tab", "3 of 7")]
    [InlineData("es", "Nueva pestaña", "3 de 7")]
    [InlineData("fr", "Nouvel onglet", "3 sur 7")]
    [InlineData("de", "Neuer Tab", "3 von 7")]
    [InlineData("ru", "Новая вкладка", "3 из 7")]
    public void Choosing_a_language_changes_the_text(string code, string newTab, string progress)
    {
        var preferred = CoreHooks.PreferredLanguage;
        try
        {
            CoreHooks.PreferredLanguage = () => code;
            L.Reset();
            Assert.Equal(code, L.Code);
            Assert.Equal(newTab, L.T("Novo separador"));
            Assert.Equal(progress, L.T("{0} de {1}", 3, 7));
        }
        finally
        {
            CoreHooks.PreferredLanguage = preferred;
            L.Reset();
        }
    }
}
