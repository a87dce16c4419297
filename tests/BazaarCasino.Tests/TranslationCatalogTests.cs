/*
 * Tests a text catalog that holds exact entries and patterns with numbered slots such as {0}.
 * Catalog builds one from alternating key and value arguments. The tests check which entries Add
 * refuses, how slots are filled and reordered, how competing patterns are chosen, how re-adding
 * replaces an entry, and how deep nested captures are translated.
 */
namespace BazaarCasino.Tests;

public class TranslationCatalogTests
{
    private static TranslationCatalog Catalog(params string[] pairs)
    {
        var c = new TranslationCatalog();
        // Arguments alternate key, value, so their count must be even.
        for (int i = 0; i < pairs.Length; i += 2) Assert.True(c.Add(pairs[i], pairs[i + 1]));
        return c;
    }

    [Fact]
    public void ExactEntriesTranslateWholeTextOnly()
    {
        var c = Catalog("Deal", "Repartir");
        Assert.Equal("Repartir", c.Translate("Deal"));
        Assert.Equal("Deal now", c.Translate("Deal now"));
    }

    [Theory]
    [InlineData("", "x")]
    [InlineData("Bet {0}", null)]
    [InlineData("Bet {0}", "Apuesta {1}")]
    [InlineData("Bet {32}", "Apuesta {32}")]
    [InlineData("{0}ab", "{0}cd")]
    public void AddRefusesBadSlots(string key, string value)
    {
        Assert.False(new TranslationCatalog().Add(key, value));
    }

    [Fact]
    public void PatternsFillSlotsInAnyOrder()
    {
        var c = Catalog("{0} paid {1}", "{1} para {0}", "Hand 1: {0}", "Mano 1: {0} {0}", "You win", "Ganas");
        Assert.Equal("50 para Ana", c.Translate("Ana paid 50"));
        // The captured "You win" is itself translated before it fills {0} twice.
        Assert.Equal("Mano 1: Ganas Ganas", c.Translate("Hand 1: You win"));
    }

    [Fact]
    public void RepeatedSlotMustCaptureTheSameText()
    {
        var c = Catalog("{0} and {0}", "{0} y {0}");
        Assert.Equal("rojo y rojo", c.Translate("rojo and rojo"));
        // The two captures differ, so the pattern fails and the text comes back unchanged.
        Assert.Equal("rojo and negro", c.Translate("rojo and negro"));
    }

    [Fact]
    public void LongestLiteralPatternWins()
    {
        var c = Catalog("{0} gold", "{0} oro", "Returned {0} gold", "Devuelto: {0} oro");
        // Both patterns match, but the one with more literal text wins; "{0} gold" alone would
        // give "Returned 5 oro".
        Assert.Equal("Devuelto: 5 oro", c.Translate("Returned 5 gold"));
        Assert.Equal("7 oro", c.Translate("7 gold"));
    }

    [Fact]
    public void ReAddingReplacesAndKeyDeletes()
    {
        var c = Catalog("Bet {0} gold", "Apuesta {0}", "Spin", "Girar");
        Assert.Equal("Apuesta 5", c.Translate("Bet 5 gold"));
        Assert.True(c.Add("Bet {0} gold", "Mise {0}"));
        Assert.Equal("Mise 5", c.Translate("Bet 5 gold"));
        // Mapping a key to itself leaves its text untranslated.
        Assert.True(c.Add("Bet {0} gold", "Bet {0} gold"));
        Assert.True(c.Add("Spin", "Spin"));
        Assert.Equal("Bet 5 gold", c.Translate("Bet 5 gold"));
        Assert.Equal("Spin", c.Translate("Spin"));
    }

    [Fact]
    public void NestedCapturesStopAfterFiveLevels()
    {
        static string Nest(string open, string core, string close, int levels) =>
            string.Concat(Enumerable.Repeat(open, levels)) + core + string.Concat(Enumerable.Repeat(close, levels));
        var c = Catalog("(({0}))", "[{0}]");
        // Seven "((" levels go in, and five become "[" while the inner two are kept:
        // "[[[[[((((x))))]]]]]".
        Assert.Equal(Nest("[", Nest("((", "x", "))", 2), "]", 5), c.Translate(Nest("((", "x", "))", 7)));
    }
}
