/*
 * Exercises the shared crab race table and the seeded race simulation behind it. SharedCrabRace
 * takes bets per player id through SetBet. Tick moves it to Playing once the deadline passes with
 * tickets present, then to Results when the run's duration ends, and then back to Betting.
 * TakePayments drains the settled tickets. CrabRun turns a seed into finish times and per-lane
 * motion samples, and the same seed must always give the same race.
 */
namespace BazaarCasino.Tests;

public class SharedCrabRaceTests
{
    /// <summary>
    /// Id 0 is refused and lanes run from 0 to 3. Wagers stop at 536870911, because a fourfold
    /// payout on 536870912 would be 2147483648, one past int.MaxValue.
    /// </summary>
    [Theory]
    [InlineData(0u, 0, 10, false)]
    [InlineData(1u, -1, 10, false)]
    [InlineData(1u, 4, 10, false)]
    [InlineData(1u, 0, -1, false)]
    [InlineData(1u, 0, 536870912, false)]
    [InlineData(1u, 3, 536870911, true)]
    public void SetBetChecksIdLaneAndWager(uint id, int lane, int wager, bool accepted)
    {
        Assert.Equal(accepted, new SharedCrabRace().SetBet(id, "P", lane, wager, 0));
    }

    [Fact]
    public void FirstBetOpensAFixedWindowAndZeroWithdraws()
    {
        var race = new SharedCrabRace();
        race.SetBet(1, "A", 0, 100, 10);
        // Betting again under the same id replaces that player's ticket instead of adding a second
        // one.
        race.SetBet(1, "A", 2, 50, 12);
        RaceTicket ticket = Assert.Single(race.tickets);
        Assert.Equal((2, 50), (ticket.lane, ticket.wager));
        // The first bet at time 10 opened a window ending at 25, and later bets leave it
        // unchanged.
        race.SetBet(2, "B", 1, 10, 13);
        Assert.Equal(25, race.deadline);
        Assert.True(race.SetBet(1, "A", 0, 0, 14));
        Assert.Equal(25, race.deadline);
        // Withdrawing the last ticket resets the deadline to 0.
        race.SetBet(2, "B", 1, 0, 15);
        Assert.Empty(race.tickets);
        Assert.Equal(0, race.deadline);
    }

    [Fact]
    public void RaceRunsFromTheSeedPaysFourTimesAndResets()
    {
        const int seed = 42;
        var expected = new CrabRun(seed);
        var empty = new SharedCrabRace { deadline = 5 };
        // A passed deadline alone does not start a race; without tickets the table stays in
        // Betting.
        empty.Tick(10, seed);
        Assert.Equal(TablePhase.Betting, empty.phase);
        var race = new SharedCrabRace();
        race.SetBet(1, "A", expected.Winner, 536870911, 0);
        race.SetBet(2, "B", (expected.Winner + 1) % 4, 100, 0);
        // Both bets were placed at time 0, so the deadline is 15 and this tick starts round 1 with
        // the given seed.
        race.Tick(15, seed);
        Assert.Equal((TablePhase.Playing, 1, seed), (race.phase, race.round, race.seed));
        Assert.Equal(15 + expected.Duration, race.deadline);
        Assert.False(race.SetBet(3, "C", 0, 10, 15));
        race.Tick(race.deadline, 0);
        Assert.Equal((TablePhase.Results, expected.Winner), (race.phase, race.winner));
        // The winning lane's capped wager pays 4 × 536870911 = 2147483644, and the losing lane
        // pays 0.
        Assert.Equal(new[] { 2147483644, 0 }, race.tickets.Select(t => t.payout));
        // The first call returns both settled tickets, and the second finds nothing left to pay.
        Assert.Equal(2, race.TakePayments().Count());
        Assert.Empty(race.TakePayments());
        race.Tick(race.deadline, 0);
        Assert.Equal((TablePhase.Betting, -1, 0.0), (race.phase, race.winner, race.deadline));
        Assert.Empty(race.tickets);
        Assert.Null(race.run);
    }
}

public class CrabRunTests
{
    [Fact]
    public void SameSeedGivesTheSameRace()
    {
        CrabRun a = new(9), b = new(9);
        Assert.Equal(a.finish, b.finish);
        Assert.Equal(a.Winner, b.Winner);
        for (double t = 0; t < a.Duration; t += 0.37)
            Assert.Equal(a.Sample(3, t), b.Sample(3, t));
    }

    [Fact]
    public void WinnerHasTheLowestFinish()
    {
        for (int seed = 0; seed < 100; seed++)
        {
            var run = new CrabRun(seed);
            // Duration equals the smallest finish time across the lanes, so the race ends when the
            // winner arrives.
            Assert.Equal(run.finish.Min(), run.Duration);
        }
    }

    [Fact]
    public void RestDigsInThenStaysBuriedThenDigsOut()
    {
        var run = new CrabRun(7);
        const double step = 0.001;
        double t = 0;
        while (run.Sample(0, t).phase == CrabMotionPhase.Run) t += step;
        double begin = t;
        CrabMotion start = run.Sample(0, t);
        Assert.Equal(CrabMotionPhase.DigIn, start.phase);
        while (run.Sample(0, t + step).phase != CrabMotionPhase.Run) t += step;
        // Halfway through the rest the crab is fully buried, and the last sample before running
        // resumes is DigOut.
        CrabMotion middle = run.Sample(0, (begin + t) / 2), end = run.Sample(0, t);
        Assert.InRange(start.progress, 0, 1);
        Assert.Equal((CrabMotionPhase.Buried, 1f), (middle.phase, middle.burrow));
        Assert.Equal(CrabMotionPhase.DigOut, end.phase);
        Assert.InRange(end.progress, 0, 1);
    }
}
