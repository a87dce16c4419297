/*
 * Tests the shared roulette table through its betting, spinning, results and reset phases,
 * together with the pure roulette rules. SharedRoulette tests drive Join, Bet, Start, Finish and
 * Tick with explicit times and check the deadline at each step. RouletteSpin(seed) predicts the
 * number and duration the table will use for the same seed. The rule tests pin pocket angles, the
 * red set, the multipliers per choice, bet validation and payout capping.
 */
namespace BazaarCasino.Tests;

public class SharedRouletteTests
{
    /// <summary>
    /// Builds one bet from a choice (the kind of spot), a number and an amount.
    /// </summary>
    private static RouletteBet Bet(int choice, int number, int amount) => new RouletteBet { choice = choice, number = number, amount = amount };

    [Fact]
    public void JoinIsCappedAtEightAndBetsAreCopied()
    {
        var t = new SharedRoulette();
        // Eight seats fill the table, and a ninth player is refused.
        for (uint id = 1; id <= 8; id++) Assert.True(t.Join(id, "P"));
        Assert.False(t.Join(9, "P"));
        var bets = new[] { Bet(0, 0, 10) };
        t.Bet(1, bets, 10, 100);
        // Bet keeps its own copy, so changing the caller's array afterwards leaves the stored
        // amount at 10.
        bets[0].amount = 99;
        Assert.Equal(10, t.Find(1).bets[0].amount);
        t.Bet(2, new[] { Bet(1, 0, 10) }, 10, 105);
        // The countdown starts at the first bet (100 + 15) and later bets do not move it.
        Assert.Equal(115, t.deadline);
        Assert.Equal(10, t.Leave(1));
        // Leave refunds the seat's bets. The deadline stays while another seat still has bets and
        // clears to 0 once none do.
        Assert.Equal(115, t.deadline);
        Assert.Equal(10, t.Leave(2));
        Assert.Equal(0, t.deadline);
    }

    [Fact]
    public void NumberLandsAtTheEndOfTheSpinAndFinishPays()
    {
        const int seed = 12345;
        var expected = new RouletteSpin(seed);
        var t = new SharedRoulette();
        for (uint id = 1; id <= 3; id++) t.Join(id, "P");
        t.Bet(1, new[] { Bet(6, expected.number, 10) }, 10, 0);
        // (n + 1) % 37 is always a different pocket, so exactly one player wins.
        t.Bet(2, new[] { Bet(6, (expected.number + 1) % 37, 10) }, 10, 0);
        t.Start(seed, 100);
        // During the spin the number is −1, and the deadline is the start time plus the spin's
        // duration.
        Assert.Equal((TablePhase.Playing, -1), (t.phase, t.number));
        Assert.Equal(100.0 + expected.duration, t.deadline);
        // Leaving mid-spin refunds nothing.
        Assert.Equal(0, t.Leave(1));
        t.Finish(200);
        // Results show for 8 s after Finish, from 200 to 208.
        Assert.Equal((TablePhase.Results, expected.number, 208.0), (t.phase, t.number, t.deadline));
        // A 10 gold straight bet returns 36 × 10 = 360.
        Assert.Equal("Returned 360 gold", t.Find(1).result);
        Assert.Equal("Returned 0 gold", t.Find(2).result);
        // Seat 1 left during the spin yet is still settled, and each payment is handed out only
        // once.
        Assert.Equal(new uint[] { 1, 2 }, t.TakePayments().Select(s => s.id));
        Assert.Empty(t.TakePayments());
    }

    [Fact]
    public void TickSpinsThenFinishesThenResets()
    {
        var t = new SharedRoulette();
        t.Join(1, "P");
        t.Bet(1, new[] { Bet(2, 0, 10) }, 10, 0);
        t.Tick(15, new Random(5));
        // At the countdown's end, Tick takes the seed from the Random's first Next().
        Assert.Equal(new Random(5).Next(), t.seed);
        double end = t.deadline;
        t.Tick(end, new Random(5));
        Assert.Equal(TablePhase.Results, t.phase);
        t.Tick(end + 8, new Random(5));
        // Eight seconds into results, the table resets wagers, bets, the number and the deadline.
        Assert.Equal((TablePhase.Betting, -1, 0, 0.0), (t.phase, t.number, t.Find(1).wager, t.deadline));
        Assert.Empty(t.Find(1).bets);
    }
}

public class RouletteRuleTests
{
    /// <summary>
    /// Reads a flat array as (choice, number, amount) triples.
    /// </summary>
    private static RouletteBet[] Bets(int[] triples) =>
        triples.Chunk(3).Select(t => new RouletteBet { choice = t[0], number = t[1], amount = t[2] }).ToArray();

    [Theory]
    [InlineData(0, 0)]
    [InlineData(1.0 / 37 - 1e-9, 0)]
    [InlineData(1.0 / 37 + 1e-9, 1)]
    [InlineData(-2.0 / 37, 36)]
    [InlineData(6 + 5.0 / 37 * 2, 5)]
    public void PocketCentresEachPocketOnItsMultiple(double piMultiple, int pocket)
    {
        // Angles are multiples of π. Pocket k is centred on k · 2π/37, with its edges ±π/37 away:
        // just under π/37 is pocket 0, just over is pocket 1, −2π/37 wraps to 36, and 6π + 10π/37
        // ignores the three full turns and gives 5.
        Assert.Equal(pocket, RouletteSpin.Pocket(piMultiple * Math.PI));
    }

    [Fact]
    public void RedNumbersAreTheStandardSet()
    {
        int[] red = { 1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36 };
        Assert.Equal(red, Enumerable.Range(0, 37).Where(Games.IsRed));
    }

    [Theory]
    [InlineData(0, 6, 0, 36)]
    [InlineData(0, 1, 0, 0)]
    [InlineData(12, 7, 0, 3)]
    [InlineData(13, 7, 0, 0)]
    [InlineData(34, 10, 0, 3)]
    [InlineData(35, 12, 0, 0)]
    [InlineData(11, 1, 0, 2)]
    [InlineData(12, 3, 0, 0)]
    [InlineData(18, 4, 0, 2)]
    [InlineData(19, 4, 0, 0)]
    [InlineData(37, 6, 37, 0)]
    public void RouletteMultiplierPaysByChoice(int number, int choice, int straight, int multiplier)
    {
        // From the rows: choice 6 is the straight bet and pays 36, choice 7 pays 3 on 12 but not
        // 13, choice 4 pays 2 on 18 but not 19, zero pays 0 on choice 1, and number 37 pays
        // nothing.
        Assert.Equal(multiplier, Games.RouletteMultiplier(number, choice, straight));
    }

    [Theory]
    [InlineData(30, false, 1000, 0, 0, 10, 6, 5, 20)]
    [InlineData(30, false, 1000, 6, 5, 10, 6, 6, 20)]
    [InlineData(0, false, 1000, 0, 0, 10, 0, 5, 10)]
    [InlineData(0, false, 1000, 6, 5, 10, 6, 5, 10)]
    [InlineData(0, false, 1000, 13, 0, 10)]
    [InlineData(0, false, 1000, 6, 37, 10)]
    [InlineData(0, false, 1000, 0, 0, 9)]
    [InlineData(0, false, 1000, 0, 0, 60, 1, 0, 60)]
    [InlineData(0, false, 50, 0, 0, 30, 1, 0, 30)]
    [InlineData(6, true, 6, 0, 0, 1, 1, 0, 5)]
    [InlineData(0, true, 7, 0, 0, 1, 1, 0, 5)]
    public void ValidateChecksSpotsAmountsAndTotal(int total, bool allIn, int gold, params int[] triples)
    {
        // Limits are 10 to 100, and sum is 0 whenever the bets are refused. Refused cases: a spot
        // used twice, choice 13, number 37, amount 9, a total of 120 above the maximum, and 60
        // against a wallet of 50. With all-in, the total must equal the wallet, even below the
        // minimum (6 of 6, not 6 of 7).
        Assert.Equal(total > 0, RouletteBets.Validate(Bets(triples), 10, 100, (uint)gold, out int sum, allIn));
        Assert.Equal(total, sum);
    }

    [Fact]
    public void ValidateTakesFortyNineSpotsButNoNullOrOverflow()
    {
        // The twelve non-straight choices plus all 37 straight numbers make 49 distinct spots at 1
        // gold each.
        var spots = Enumerable.Range(0, 13).Where(c => c != 6).Select(c => new[] { c, 0, 1 })
            .Concat(Enumerable.Range(0, 37).Select(n => new[] { 6, n, 1 })).SelectMany(t => t).ToArray();
        Assert.True(RouletteBets.Validate(Bets(spots), 1, 100, 1000, out int total));
        Assert.Equal(49, total);
        Assert.False(RouletteBets.Validate(null, 1, 100, 1000, out _));
        // Two int.MaxValue amounts would overflow the total, so the bets are refused.
        Assert.False(RouletteBets.Validate(Bets(new[] { 0, 0, int.MaxValue, 1, 0, int.MaxValue }), 1, int.MaxValue, uint.MaxValue, out _));
    }

    [Fact]
    public void PayoutAddsWinningSpotsAndCaps()
    {
        // On 17, the straight 5 returns 180 and one of the two 10 gold outside spots returns 20.
        Assert.Equal(180 + 20, RouletteBets.Payout(Bets(new[] { 0, 0, 10, 1, 0, 10, 6, 17, 5 }), 17));
        // 36 × (int.MaxValue / 2) overflows, so the payout is capped at int.MaxValue.
        Assert.Equal(int.MaxValue, RouletteBets.Payout(Bets(new[] { 6, 0, int.MaxValue / 2 }), 0));
    }
}
