/*
 * Tests the pure game rules that the machines rely on, as plain calls: blackjack hand values and
 * slot multipliers, wager limits and chip editing, the case batch total, and gacha tier choice,
 * reveal timing and price scaling. Each theory row is a worked input and its expected result,
 * including the boundary and overflow rows. Invalid limits or arguments are expected to throw
 * rather than be clamped.
 */
namespace BazaarCasino.Tests;

public class GamesTests
{
    // Ranks 1 = ace .. 13 = king, spread over the suits so only card % 13 may count.
    private static List<int> Cards(int[] ranks) => ranks.Select((r, i) => r - 1 + 13 * (i % 4)).ToList();

    [Theory]
    [InlineData(12, 1, 1)]
    [InlineData(21, 1, 1, 9)]
    [InlineData(16, 1, 5, 13)]
    [InlineData(30, 11, 12, 13)]
    public void AcesCountElevenUntilBust(int value, params int[] ranks)
    {
        // One ace counts 11 while the total allows it: A A = 12, A A 9 = 21, A 5 K = 16 with the
        // ace as 1, and J Q K = 30 with no cap.
        Assert.Equal(value, Games.Value(Cards(ranks)));
    }

    [Theory]
    [InlineData(0, 0, 0, 3)]
    [InlineData(5, 5, 5, 60)]
    [InlineData(1, 1, 2, 1)]
    [InlineData(2, 1, 1, 1)]
    [InlineData(1, 2, 1, 1)]
    [InlineData(0, 1, 2, 0)]
    [InlineData(6, 6, 6, 0)]
    public void SlotMultiplierPaysTriplesAndReturnsPairs(int a, int b, int c, int multiplier)
    {
        // Triple 0 pays 3 and triple 5 pays 60. Any pair returns the wager (1), no match pays 0,
        // and triple 6 also pays 0.
        Assert.Equal(multiplier, Games.SlotMultiplier(a, b, c));
    }
}

public class WagerRulesTests
{
    [Theory]
    [InlineData(0, 10, 100, 50, false, true, true)]
    [InlineData(0, 10, 100, 50, true, true, false)]
    [InlineData(0, 10, 100, 50, false, false, false)]
    [InlineData(10, 10, 100, 50, false, false, true)]
    [InlineData(9, 10, 100, 50, false, false, false)]
    [InlineData(101, 10, 100, 500, false, false, false)]
    [InlineData(60, 10, 100, 50, false, false, false)]
    [InlineData(5, 10, 100, 5, true, false, true)]
    [InlineData(4, 10, 100, 5, true, false, false)]
    [InlineData(10, 0, 100, 50, false, false, false)]
    [InlineData(10, 20, 10, 50, false, false, false)]
    public void ValidChecksLimitsWalletAndAllIn(int amount, int minimum, int maximum, long available, bool allIn, bool refund, bool valid)
    {
        // Zero is valid only as a refund when not all-in. Otherwise the amount must be within
        // 10..100 and the wallet. All-in allows exactly the wallet (5 of 5) below the minimum.
        // Minimum 0, or minimum above maximum, is refused.
        Assert.Equal(valid, WagerRules.Valid(amount, minimum, maximum, (ulong)available, allIn, refund));
    }

    [Theory]
    [InlineData("100", true)]
    [InlineData("0", false)]
    [InlineData("-5", false)]
    [InlineData("1,000", false)]
    [InlineData("2147483648", false)]
    public void TryAmountTakesOnlyPlainPositiveDigits(string text, bool parsed)
    {
        // Only plain positive digits that fit an int are accepted: no sign, no zero, no group
        // separator, and not 2147483648.
        Assert.Equal(parsed, WagerRules.TryAmount(text, out _));
    }

    [Theory]
    [InlineData(10, 50, 30, 30)]
    [InlineData(10, 20, 30, 20)]
    [InlineData(10, 5, 3, 10)]
    public void ScaledMinimumIsClamped(int floor, int price, int limit, int minimum)
    {
        // The price is held under the limit but never below the floor: 50 → 30, 20 → 20, and price
        // 5 with limit 3 still gives 10.
        Assert.Equal(minimum, WagerRules.ScaledMinimum(floor, price, limit));
    }

    [Theory]
    [InlineData(100, 300, new[] { 100, 200, 300 })]
    [InlineData(10, 1000, new[] { 10, 20, 50, 100 })]
    [InlineData(1000000000, int.MaxValue, new[] { 1000000000, 2000000000, int.MaxValue })]
    public void DenominationsAreCappedAndDistinct(int minimum, int maximum, int[] chips)
    {
        // Chips go up from the minimum without repeats and stop at the maximum. Near int.MaxValue,
        // the last chip is the maximum itself rather than an overflowed 3e9.
        Assert.Equal(chips, WagerRules.Denominations(minimum, maximum));
    }

    [Theory]
    [InlineData(0, 10, false, 10, 10)]
    [InlineData(20, 10, true, 0, 10)]
    [InlineData(15, 10, true, 0, 0)]
    [InlineData(5, 10, true, 0, 0)]
    [InlineData(95, 10, false, 1000, -1)]
    [InlineData(0, 20, false, 10, -1)]
    public void EditClearsBelowMinimumAndChecksIncreases(int current, int chip, bool remove, uint wallet, int next)
    {
        // Removing a chip that leaves less than the minimum clears the wager (15 → 0, 5 → 0).
        // Raising 95 to 105 past the maximum, or adding 20 against a wallet of 10, throws.
        if (next < 0) Assert.Throws<InvalidOperationException>(() => WagerRules.Edit(current, chip, remove, 10, 100, wallet));
        else Assert.Equal(next, WagerRules.Edit(current, chip, remove, 10, 100, wallet));
    }

    [Fact]
    public void InvalidLimitsThrow()
    {
        // A floor of 0, a minimum above the maximum, or a chip below the minimum each throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => WagerRules.ScaledMinimum(0, 1, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => WagerRules.Denominations(10, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => WagerRules.Edit(0, 5, false, 10, 100, 100));
    }
}

public class CaseAndGachaRulesTests
{
    [Theory]
    [InlineData(7, 1, 7)]
    [InlineData(7, 5, 35)]
    [InlineData(214748364, 10, 2147483640)]
    [InlineData(214748365, 10, -1)]
    [InlineData(0, 1, -1)]
    [InlineData(7, 0, -1)]
    [InlineData(7, 2, -1)]
    public void TotalTakesOneFiveOrTenWithoutOverflow(int price, int count, int total)
    {
        // Only counts 1, 5 and 10 are allowed. 214748364 × 10 = 2147483640 still fits; 214748365 ×
        // 10 overflows and throws, as do price 0 and count 2.
        if (total < 0) Assert.Throws<ArgumentOutOfRangeException>(() => CaseBatchRules.Total(price, count));
        else Assert.Equal(total, CaseBatchRules.Total(price, count));
    }

    [Theory]
    [InlineData("Hoof", false, false, false, false, true)]
    [InlineData("Hoof", false, false, true, false, false)]
    [InlineData("BelmontHolyCross", false, false, false, false, false)]
    public void NormalRewardExcludesFlaggedItems(string name, bool unique, bool noDrop, bool scrap, bool noCommand, bool normal)
    {
        // The scrap flag excludes an item, and a name can exclude one with every flag clear.
        Assert.Equal(normal, GachaRules.NormalReward(name, unique, noDrop, scrap, noCommand));
    }

    [Theory]
    [InlineData(0.95, 60, 30, 10, "111", 2)]
    [InlineData(0.6, 60, 30, 10, "111", 1)]
    [InlineData(0.5999, 60, 30, 10, "111", 0)]
    [InlineData(0.0, 60, 30, 10, "011", 1)]
    [InlineData(0.4, -10, 10, 10, "111", 1)]
    [InlineData(0.5, 60, 30, 10, "000", -1)]
    public void ChooseTierWalksAvailableWeights(double roll, int w0, int w1, int w2, string available, int tier)
    {
        // Weights 60/30/10: roll 0.5999 gives tier 0, roll 0.6 gives tier 1, and 0.95 gives tier
        // 2. Unavailable tiers are skipped, a negative weight acts as 0 (so 0.4 of 20 lands in
        // tier 1), and nothing available gives −1.
        Assert.Equal(tier, GachaRules.ChooseTier(roll, new[] { w0, w1, w2 }, available.Select(c => c == '1').ToArray()));
    }

    [Theory]
    [InlineData(2.6f, 0.9375f)]
    [InlineData(10f, 1f)]
    [InlineData(-1f, 0f)]
    public void RevealEasesOut(float elapsed, float progress)
    {
        // Progress stays between 0 and 1: 2.6 s gives 0.9375, and both −1 s and 10 s are clamped.
        Assert.Equal(progress, GachaRules.RevealProgress(elapsed), 4);
    }

    [Theory]
    [InlineData(5.2f, 9, 10, 5.2f)]
    [InlineData(4.66f, 0, 10, 5.2f)]
    [InlineData(2.87f, 9, 10, 2.6f)]
    [InlineData(0.03f, 1, 5, 0f)]
    public void ReelRowsStartStaggeredAndEndTogether(float elapsed, int row, int count, float expected)
    {
        // From the rows: at 5.2 s both rows 0 and 9 read 5.2, row 0 reaches 5.2 already by 4.66 s,
        // row 9 reads 2.6 at 2.87 s, and row 1 of 5 is still 0 at 0.03 s.
        Assert.Equal(expected, GachaRules.ReelElapsed(elapsed, row, count), 3);
    }

    [Fact]
    public void DrawsRefuseBadArguments()
    {
        bool[] all = { true, true, true };
        // A roll of 1, or a weights array shorter than the availability array, throws.
        Assert.Throws<ArgumentException>(() => GachaRules.ChooseTier(1, new[] { 1, 1, 1 }, all));
        Assert.Throws<ArgumentException>(() => GachaRules.ChooseTier(0, new[] { 1, 1 }, all));
        Assert.Throws<ArgumentOutOfRangeException>(() => GachaRules.ReelElapsed(1, 0, 3));
        // A count of 3 throws, and so does a row equal to the count.
        Assert.Throws<ArgumentOutOfRangeException>(() => GachaRules.ReelElapsed(1, 5, 5));
    }

    [Theory]
    [InlineData(99, 1.01f, 99)]
    [InlineData(100, float.NaN, 100)]
    [InlineData(100, 0f, 100)]
    [InlineData(100, 0.001f, 1)]
    [InlineData(1000000, 1000f, 100000000)]
    public void ScalePriceFloorsAndClamps(int green, float multiplier, int price)
    {
        // The price is the green price times the multiplier, floored: 99 × 1.01 → 99. NaN and 0
        // keep 100, 0.1 is raised to 1, and 1e9 is held to 1e8.
        Assert.Equal(price, GachaRules.ScalePrice(green, multiplier));
    }
}
