/*
 * Checks IngredientParser.TryParse on a comma-separated Item:Amount list, then on bad inputs whose
 * exact error text the test pins down.
 */
using BetterAngling;
using Xunit;

public class IngredientParserTests
{
    [Fact]
    public void ParsesValidListAndRefusesBadEntries()
    {
        // The name check here accepts every name, so both items pass. Order is kept, which puts
        // Resin at index 1 with amount 2.
        Assert.True(IngredientParser.TryParse("Wood:5, Resin:2", name => true, out Ingredient[] parsed, out string error));
        Assert.Null(error);
        Assert.Equal(2, parsed.Length);
        Assert.Equal("Resin", parsed[1].Item);
        Assert.Equal(2, parsed[1].Amount);

        // A negative amount, an amount of 1001 and a trailing comma all fail with the format
        // message. On failure the out array comes back empty rather than null.
        Assert.False(IngredientParser.TryParse("Wood:-5", null, out parsed, out error));
        Assert.Empty(parsed);
        Assert.StartsWith("Expected Item:Amount", error);
        Assert.False(IngredientParser.TryParse("Wood:1001", null, out _, out error));
        Assert.StartsWith("Expected Item:Amount", error);
        Assert.False(IngredientParser.TryParse("Wood:5,", null, out _, out error));
        Assert.StartsWith("Expected Item:Amount", error);
        Assert.False(IngredientParser.TryParse("Wood:5,Wood:1", null, out _, out error));
        Assert.Equal("Duplicate ingredient 'Wood'.", error);
        Assert.False(IngredientParser.TryParse("Wood:5,Gold:1", name => name == "Wood", out _, out error));
        Assert.Equal("Unknown item 'Gold'.", error);
        Assert.False(IngredientParser.TryParse("  ", null, out _, out error));
        Assert.Equal("Ingredients cannot be empty.", error);
    }
}
