/*
 * Builds serializable snapshots of shared casino tables. TableSnapshot carries public fields for
 * every table kind, and TableSnapshots fills only those a blackjack or roulette table uses,
 * leaving the rest at their defaults. Seats are copied in slot order with their cards copied and
 * hand totals computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BazaarCasino;

[Serializable]
public class TableSnapshot
{
    public RaceSnapshot? race;
    public TableSeatState[] seats = Array.Empty<TableSeatState>();
    public int[] dealer = Array.Empty<int>();
    public int kind;
    public TablePhase phase;
    public int round;
    public int revision;
    /// <summary>
    /// Defaults to -1, and Blackjack snapshots leave it there.
    /// </summary>
    public int number = -1;
    public int spinSeed;
    public uint turn;
    public uint sceneId;
    public float remaining;
    public float elapsed;
    public float x, y, z, yaw;
    public bool lounge;
    public float roomX, roomY, roomZ, roomYaw;
    public float doorX, doorY, doorZ, doorYaw;
    public int machine;
    public int slotNet;
    public uint slotSpin;
    public int[]? slotReels;
}

public static class TableSnapshots
{
    /// <summary>
    /// An empty hand gets a total of 0 without calling Games.Value. Card lists are copied to
    /// arrays, so later changes to a seat do not alter the snapshot.
    /// </summary>
    private static TableSeatState[] Seats(IEnumerable<SharedSeat> seats) => seats.OrderBy(s => s.slot).Select(s => new TableSeatState
    {
        id = s.id,
        name = s.name,
        slot = s.slot,
        wager = s.wager,
        payout = s.payout,
        done = s.done,
        result = s.result,
        total = s.cards.Count == 0 ? 0 : Games.Value(s.cards),
        cards = s.cards.ToArray(),
        activeHand = s.activeHand,
        handWager = s.handWager,
        secondWager = s.secondWager,
        secondCards = s.secondCards.ToArray(),
        secondTotal = s.secondCards.Count == 0 ? 0 : Games.Value(s.secondCards),
        bets = s.bets
    }).ToArray();
    public static TableSnapshot Blackjack(SharedBlackjack table) => new()
    {
        kind = (int)TableKind.Blackjack,
        phase = table.phase,
        round = table.round,
        turn = table.turn,
        seats = Seats(table.seats),
        dealer = table.phase == TablePhase.Playing ? new[] { table.dealer[0], -1 } : table.dealer.ToArray()
    };
    public static TableSnapshot Roulette(SharedRoulette table) => new()
    {
        kind = (int)TableKind.Roulette,
        phase = table.phase,
        round = table.round,
        spinSeed = table.seed,
        number = table.number,
        seats = Seats(table.seats)
    };
}
