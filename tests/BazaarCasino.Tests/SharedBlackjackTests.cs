/*
 * Tests the shared blackjack table with decks fixed in advance. Shoe is passed to Start in place
 * of a Random, and it answers each shuffle draw so that the wanted ranks reach the dealt
 * positions. Tables are built with explicit wagers at time 0, so turn deadlines (25 s), the
 * betting countdown (15 s) and the results pause (8 s) can be checked as exact numbers. Rank
 * sequences are dealt one card to each seat with a wager in slot order, then one to the dealer,
 * and the same again for the second card; hits, doubles, splits and dealer draws follow.
 */
namespace BazaarCasino.Tests;

// Replays Start's Fisher–Yates shuffle so the shoe deals the given ranks first (1 = ace, 13 = king).
internal sealed class Shoe : Random
{
    /// <summary>
    /// Six 52-card decks. A card's rank is card % 13.
    /// </summary>
    private readonly List<int> deck = Enumerable.Range(0, 312).Select(i => i % 52).ToList();
    private readonly Queue<int> ranks;

    /// <summary>
    /// Ranks are queued 0-based so they compare directly with card % 13.
    /// </summary>
    public Shoe(params int[] ranks) => this.ranks = new Queue<int>(ranks.Select(r => r - 1));

    public override int Next(int maxValue)
    {
        // Start fills position maxValue − 1 on each draw, counting down from the end of the shoe.
        int i = maxValue - 1;
        // Once the queued ranks run out, returning i means no swap, so the rest of the shoe stays
        // in order.
        if (ranks.Count == 0) return i;
        // FindLastIndex searches backward from i, so only cards not yet placed are candidates.
        int rank = ranks.Dequeue(), j = deck.FindLastIndex(i, c => c % 13 == rank);
        (deck[i], deck[j]) = (deck[j], deck[i]);
        // The swap is mirrored here, so this list stays identical to Start's deck, and returning j
        // makes Start move the same card into i.
        return j;
    }
}

public class SharedBlackjackTests
{
    // Seat ids are 1, 2, ... in slot order; a zero wager leaves that seat out of the round.
    private static SharedBlackjack Table(params int[] wagers)
    {
        var t = new SharedBlackjack();
        for (int i = 0; i < wagers.Length; i++)
        {
            t.Join((uint)i + 1, "P");
            t.Bet((uint)i + 1, wagers[i], 0);
        }
        return t;
    }

    private static SharedBlackjack Dealt(int[] wagers, params int[] ranks)
    {
        var t = Table(wagers);
        t.Start(new Shoe(ranks), 0);
        return t;
    }

    private static (int, string) Paid(SharedBlackjack t, uint id) => (t.Find(id).payout, t.Find(id).result);

    private static int[] Ranks(List<int> cards) => cards.Select(c => c % 13 + 1).ToArray();

    [Fact]
    public void JoinTakesTheLowestFreeSlotUpToCapacity()
    {
        // Eight seats fill the table, and a ninth player is refused.
        var t = Table(0, 0, 0, 0, 0, 0, 0, 0);
        Assert.False(t.Join(9, "P"));
        // Joining again with an id that is already seated reports success without adding a seat.
        Assert.True(t.Join(3, "P"));
        Assert.Equal(8, t.seats.Count);
        t.Leave(3, 0);
        // The newcomer takes slot 2, the lowest free slot, which id 3 left empty.
        Assert.True(t.Join(9, "P"));
        Assert.Equal(2, t.Find(9).slot);
    }

    [Fact]
    public void CountdownStartsOnceAndClearsWithoutWagers()
    {
        var t = Table(0, 0);
        // Betting from an unseated id, or with a negative wager, throws.
        Assert.Throws<InvalidOperationException>(() => t.Bet(9, 10, 0));
        Assert.Throws<InvalidOperationException>(() => t.Bet(1, -1, 0));
        t.Bet(1, 10, 100);
        t.Bet(2, 20, 105);
        t.Bet(1, 0, 106);
        // The countdown runs from the first bet (100 + 15). It survives seat 1 clearing because
        // seat 2 still has 20, and it clears once no wager is left.
        Assert.Equal(115, t.deadline);
        t.Bet(2, 0, 107);
        Assert.Equal(0, t.deadline);
        // Starting with no wagers stays in Betting.
        t.Start(new Shoe(), 0);
        Assert.Equal(TablePhase.Betting, t.phase);
    }

    [Fact]
    public void DealGoesInSlotOrderSkippingEmptyWagers()
    {
        // Seat 1 gets 2 and 5, seat 3 gets 3 and 6, the dealer gets 4 and 7, and seat 2, with no
        // wager, is skipped.
        var t = Dealt(new[] { 10, 0, 10 }, 2, 3, 4, 5, 6, 7);
        Assert.Equal(new[] { 2, 5 }, Ranks(t.Find(1).cards));
        Assert.Equal(new[] { 3, 6 }, Ranks(t.Find(3).cards));
        Assert.Equal(new[] { 4, 7 }, Ranks(t.dealer));
        Assert.Empty(t.Find(2).cards);
        Assert.Equal(1u, t.turn);
        // The first turn ends at the 25 s turn limit, counted from time 0.
        Assert.Equal(25, t.deadline);
        Assert.Throws<InvalidOperationException>(() => t.Bet(1, 20, 0));
        Assert.False(t.Hit(3, 0));
        // Standing passes the turn straight to seat 3, past the empty seat 2.
        Assert.True(t.Stand(1, 0));
        Assert.Equal(3u, t.turn);
    }

    [Fact]
    public void NaturalPaysThreeToTwoRoundedDown()
    {
        // Seat 1 has A K, a natural that is finished at the deal. Seat 2 has 10 8 against the
        // dealer's 9 9, both 18.
        var t = Dealt(new[] { 5, 10 }, 1, 10, 9, 13, 8, 9);
        Assert.True(t.Find(1).done);
        Assert.Equal(2u, t.turn);
        t.Stand(2, 0);
        // The natural returns the stake plus 3:2 rounded down: 5 + 7 = 12.
        Assert.Equal((12, "Blackjack!"), Paid(t, 1));
        Assert.Equal((10, "Push"), Paid(t, 2));
    }

    [Fact]
    public void DealerNaturalSettlesAtOnce()
    {
        // The dealer's A K is a natural, and seat 1's A K pushes it.
        var t = Dealt(new[] { 10, 10 }, 1, 10, 1, 13, 9, 13);
        Assert.Equal(TablePhase.Results, t.phase);
        // The round settles immediately: no turn, results until 8 s, and no dealer draw.
        Assert.Equal((0u, 8.0), (t.turn, t.deadline));
        Assert.Equal(2, t.dealer.Count);
        Assert.Equal((10, "Push"), Paid(t, 1));
        Assert.Equal((0, "Dealer blackjack"), Paid(t, 2));
    }

    [Theory]
    [InlineData(20, "You win", 3, 10, 10, 10, 6, 2)]
    [InlineData(20, "You win", 3, 10, 10, 2, 6, 10)]
    [InlineData(10, "Push", 3, 10, 10, 8, 6, 2)]
    [InlineData(0, "Dealer wins", 3, 10, 10, 7, 6, 2)]
    [InlineData(20, "You win", 2, 10, 10, 8, 7, 9)]
    public void StandSettlesAgainstDealerToSeventeen(int payout, string result, int dealerCards, params int[] ranks)
    {
        // Player, dealer, player, dealer, then the dealer draws. Rows: 20 beats 10 6 2 = 18, 12
        // wins when the dealer busts on 26, 18 pushes 18, 17 loses to 18, and the dealer stands on
        // 10 7 = 17.
        var t = Dealt(new[] { 10 }, ranks);
        t.Stand(1, 0);
        Assert.Equal(dealerCards, t.dealer.Count);
        Assert.Equal((payout, result), Paid(t, 1));
    }

    [Fact]
    public void TwentyOneOrBustEndsTheHand()
    {
        // Seat 1 has 15, seat 2 has 16, and the dealer has 16.
        var t = Dealt(new[] { 10, 10 }, 10, 10, 10, 5, 6, 6, 6, 13, 4);
        // Drawing 6 makes 21, which ends seat 1's hand at once and passes the turn.
        t.Hit(1, 0);
        Assert.Equal(2u, t.turn);
        Assert.False(t.Hit(1, 0));
        // A king busts seat 2 at 26. The dealer then draws 4 to reach 20, which seat 1's 21 beats.
        t.Hit(2, 0);
        Assert.Equal(20, Games.Value(t.dealer));
        Assert.Equal((20, "You win"), Paid(t, 1));
        Assert.Equal((0, "Bust"), Paid(t, 2));
        var bust = Dealt(new[] { 10 }, 10, 10, 6, 6, 13);
        bust.Hit(1, 0);
        // When every hand has busted, the dealer draws nothing.
        Assert.Equal(2, bust.dealer.Count);
    }

    [Fact]
    public void DoubleMatchesTheStakeForOneCard()
    {
        // Seat 1 has 5 6 = 11, seat 2 has 2 3, and the dealer has 10 7 = 17.
        var t = Dealt(new[] { 50, 50 }, 5, 2, 10, 6, 3, 7, 10, 4);
        Assert.True(t.Double(1, 0));
        SharedSeat first = t.Find(1);
        // Doubling draws exactly one card (10 for 21), raises the stake to 100 and ends the turn.
        Assert.Equal((100, 100, 3), (first.wager, first.handWager, first.cards.Count));
        Assert.Equal(2u, t.turn);
        t.Hit(2, 0);
        // After a hit, doubling is refused.
        Assert.False(t.Double(2, 0));
        t.Stand(2, 0);
        // The doubled 21 returns 2 × 100.
        Assert.Equal(200, first.payout);
        Assert.Equal(0, t.Find(2).payout);
    }

    [Fact]
    public void SplitNeedsOneRankAndPlaysBothHandsInTurn()
    {
        // 10 and K both count ten but differ in rank, so they cannot split.
        Assert.False(Dealt(new[] { 10 }, 10, 10, 13, 7).CanSplit(1));
        // Seat 1 has 8 8, seat 2 has 10 9, and the dealer has 10 7.
        var t = Dealt(new[] { 20, 10 }, 8, 10, 10, 8, 9, 7, 8, 3, 10);
        Assert.True(t.Split(1, 0));
        SharedSeat seat = t.Find(1);
        Assert.Equal(new[] { 8, 8 }, Ranks(seat.cards));
        // Each split hand gets one more card: 8 on hand 1 and 3 on hand 2. The stake doubles to
        // 40, and hand 2 carries 20 of it.
        Assert.Equal(new[] { 8, 3 }, Ranks(seat.secondCards));
        Assert.Equal((40, 20), (seat.wager, seat.secondWager));
        Assert.False(t.CanSplit(1));
        t.Stand(1, 0);
        // Standing on hand 1 moves play to hand 2, and the turn stays with seat 1.
        Assert.Equal((1u, 1), (t.turn, seat.activeHand));
        t.Double(1, 0);
        // Doubling hand 2 draws 10 for 21. The total stake becomes 60: hand 1 keeps 20 and hand 2
        // holds 40.
        Assert.Equal((60, 20, 40), (seat.wager, seat.handWager, seat.secondWager));
        Assert.Equal(2u, t.turn);
        t.Stand(2, 0);
        // Hand 1's 16 loses to 17 and hand 2's 21 returns 2 × 40 = 80.
        Assert.Equal(80, seat.payout);
        Assert.Equal("Hand 1: Dealer wins · Hand 2: You win", seat.result);
    }

    [Fact]
    public void SplitHandsPayEvenMoneyAndSplitAcesTakeOneCard()
    {
        // Kings are split against the dealer's 10 8. Hand 1 draws an ace for 21 and is finished at
        // once; hand 2 draws 5.
        var t = Dealt(new[] { 10 }, 13, 10, 13, 8, 1, 5);
        t.Split(1, 0);
        Assert.Equal((true, 1), (t.Find(1).firstDone, t.Find(1).activeHand));
        t.Stand(1, 0);
        // A split 21 returns even money, 20 rather than a 3:2 natural.
        Assert.Equal((20, "Hand 1: You win · Hand 2: Dealer wins"), Paid(t, 1));
        var aces = Dealt(new[] { 10, 10 }, 1, 10, 10, 1, 7, 8, 5, 9);
        // Each split ace takes one card (5 and 9) and the turn passes to seat 2 at once.
        aces.Split(1, 0);
        Assert.Equal(2u, aces.turn);
        aces.Stand(2, 0);
        // Hand 1's 16 loses to the dealer's 18 and hand 2's 20 wins 20.
        Assert.Equal((20, "Hand 1: Dealer wins · Hand 2: You win"), Paid(aces, 1));
    }

    [Fact]
    public void LeaveRefundsOnlyWhileBetting()
    {
        var betting = Table(10, 20);
        Assert.Equal(10, betting.Leave(1, 0));
        // While betting, leaving refunds the wager. The countdown stays while seat 2 still has a
        // wager and clears once neither seat does.
        Assert.Equal(15, betting.deadline);
        Assert.Equal(20, betting.Leave(2, 0));
        Assert.Equal(0, betting.deadline);
        Assert.Empty(betting.seats);
        var playing = Dealt(new[] { 10, 10 }, 10, 10, 10, 8, 9, 8);
        // During play, leaving refunds nothing and passes the turn on, but the seat is kept until
        // settlement.
        Assert.Equal(0, playing.Leave(1, 0));
        Assert.Equal(2u, playing.turn);
        playing.Stand(2, 0);
        Assert.Equal(0, playing.Leave(2, 0));
        Assert.Equal(2, playing.seats.Count);
        // The departed seat's 18 still pushes the dealer's 18.
        Assert.Equal((10, "Push"), Paid(playing, 1));
    }

    [Fact]
    public void TickDealsThenStandsThenResets()
    {
        var t = Table(10);
        var shoe = new Shoe(10, 10, 8, 8);
        // The 15 s countdown from the bet at 0 has not yet run out at 14.9.
        t.Tick(14.9, shoe);
        Assert.Equal(TablePhase.Betting, t.phase);
        t.Tick(15, shoe);
        // The deal happens at 15, and the first turn lasts until 40.
        Assert.Equal((TablePhase.Playing, 1u, 40.0), (t.phase, t.turn, t.deadline));
        // The timer stands seat 1's 18, and the dealer's 18 ends the round with 8 s of results.
        t.Tick(40, shoe);
        Assert.Equal((TablePhase.Results, 48.0), (t.phase, t.deadline));
        t.Tick(48, shoe);
        SharedSeat seat = Assert.Single(t.seats);
        // The reset keeps the seat but clears its wager, its cards and the dealer's hand.
        Assert.Equal((TablePhase.Betting, 0.0, 0), (t.phase, t.deadline, seat.wager));
        Assert.Empty(seat.cards);
        Assert.Empty(t.dealer);
    }

    [Fact]
    public void TakePaymentsYieldsEachSeatOnce()
    {
        var t = Dealt(new[] { 10, 0, 10 }, 10, 10, 10, 8, 9, 8);
        // Nothing is paid before Finish.
        Assert.Empty(t.TakePayments());
        t.Finish(0);
        // TakePayments marks a seat paid only as it is enumerated, so taking just the first leaves
        // seat 3 for the next call. Seat 2, with no wager, never appears.
        Assert.Equal(1u, t.TakePayments().First().id);
        Assert.False(t.Find(3).paid);
        Assert.Equal(3u, Assert.Single(t.TakePayments()).id);
        Assert.Empty(t.TakePayments());
    }
}
