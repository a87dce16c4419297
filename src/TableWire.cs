/*
 * Server-side state for shared blackjack and roulette tables with up to 8 seats each. Both tables
 * move from Betting to Playing to Results and back, with Tick advancing them once a deadline
 * passes; a deadline of 0 means no timer. TakePayments hands each wagered seat out once per round
 * for crediting. TableSeatState is the flat, serializable per-seat form.
 */
namespace BazaarCasino;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One player's seat, used by both tables. Blackjack uses cards for the first hand and secondCards
/// after a split, and roulette uses bets.
/// </summary>
public sealed class SharedSeat
{
 public uint id; public string name; public int slot, wager, payout;
 /// <summary>
 /// During blackjack play, wager is the sum of handWager and secondWager, and activeHand 1 selects
 /// the split hand.
 /// </summary>
 public int activeHand, handWager, secondWager;
 public readonly List<int> secondCards = new();
 public bool firstDone, secondDone, splitAces;
 public readonly List<int> cards = new();
 public List<int> ActiveCards => activeHand == 1 ? secondCards : cards;
 public int ActiveStake => activeHand == 1 ? secondWager : handWager;
 public RouletteBet[] bets = System.Array.Empty<RouletteBet>();
 /// <summary>
 /// done means the seat takes no more actions this round. paid is set when TakePayments yields the
 /// seat.
 /// </summary>
 public bool done, paid; public string result;
}

public sealed class SharedBlackjack
{
 public const int Capacity = 8;
 public TablePhase phase;
 public int round;
 public uint turn;
 public double deadline;
 public readonly List<SharedSeat> seats = new();
 public readonly List<int> dealer = new(), deck = new();
 public SharedSeat Find(uint id) => seats.FirstOrDefault(s => s.id == id);
 /// <summary>
 /// Rejoining is a no-op that returns true. New players join only during Betting, below capacity,
 /// and take the lowest free slot; for example, with slots 0, 1 and 3 taken they get 2.
 /// </summary>
 public bool Join(uint id, string name)
 {
  if (Find(id) != null) return true;
  if (phase != TablePhase.Betting || seats.Count >= Capacity) return false;
  int slot = Enumerable.Range(0, Capacity).First(i => seats.All(s => s.slot != i));
  seats.Add(new SharedSeat { id = id, name = name, slot = slot });
  return true;
 }
 public bool CanBet(uint id) => phase == TablePhase.Betting && Find(id) != null;
 public bool CanStart => phase == TablePhase.Betting && seats.Any(s => s.wager > 0);
 /// <summary>
 /// Replaces rather than adds to the seat's wager. The first positive wager starts a 15 s timer,
 /// and the timer clears again if every wager is zero.
 /// </summary>
 public void Bet(uint id, int wager, double now)
 {
  if (!CanBet(id) || wager < 0) throw new System.InvalidOperationException("Betting is closed");
  Find(id).wager = wager;
  if (wager > 0 && deadline == 0) deadline = now + 15;
  if (seats.All(s => s.wager == 0)) deadline = 0;
 }
 public bool CanAct(uint id) => phase == TablePhase.Playing && turn == id && Find(id) != null && !Find(id).done;
 public bool CanDouble(uint id) => CanAct(id) && Find(id).ActiveCards.Count == 2 && !Find(id).splitAces;
 public bool CanSplit(uint id)
 {
  SharedSeat seat = Find(id);
  // Two cards count as a pair when card % 13 matches, such as 12 and 25. A split is allowed only
  // once.
  return CanAct(id) && seat.secondCards.Count == 0 && seat.cards.Count == 2 && seat.cards[0] % 13 == seat.cards[1] % 13;
 }
 public int ActionStake(uint id) => Find(id)?.ActiveStake ?? 0;
 public void Start(System.Random random, double now)
 {
  if (!CanStart) return;
  round++; phase = TablePhase.Playing; dealer.Clear(); deck.Clear();
  // Six 52-card decks, 312 cards, are shuffled with Fisher–Yates. Draw takes cards from the end of
  // the list.
  for (int copy = 0; copy < 6; copy++) for (int card = 0; card < 52; card++) deck.Add(card);
  for (int i = deck.Count - 1; i > 0; i--)
  {
   int j = random.Next(i + 1), card = deck[i]; deck[i] = deck[j]; deck[j] = card;
  }
  // Seats without a wager are marked done so Next and Settle skip them.
  foreach (SharedSeat seat in seats) { seat.cards.Clear(); seat.secondCards.Clear(); seat.activeHand = 0; seat.handWager = seat.wager; seat.secondWager = 0; seat.firstDone = false; seat.secondDone = false; seat.splitAces = false; seat.done = seat.wager == 0; seat.payout = 0; seat.paid = false; seat.result = null; }
  for (int deal = 0; deal < 2; deal++)
  {
   // Deals two passes, each going through wagered seats in slot order and then the dealer.
   foreach (SharedSeat seat in seats.Where(s => s.wager > 0).OrderBy(s => s.slot)) seat.cards.Add(Draw());
   dealer.Add(Draw());
  }
  foreach (SharedSeat seat in seats) if (seat.wager > 0 && Games.Natural(seat.cards)) seat.done = true;
  // A dealer natural ends the round at once, with no player turns.
  if (Games.Natural(dealer))
  {
   foreach (SharedSeat seat in seats) seat.done = true;
   Settle(now);
  }
  else Next(now);
 }
 private int Draw() { int last = deck.Count - 1, card = deck[last]; deck.RemoveAt(last); return card; }
 /// <summary>
 /// Reaching 21 or more completes the active hand automatically.
 /// </summary>
 public bool Hit(uint id, double now) { if (!CanAct(id)) return false; SharedSeat seat = Find(id); seat.ActiveCards.Add(Draw()); if (Games.Value(seat.ActiveCards) >= 21) Complete(seat, now); return true; }
 public bool Stand(uint id, double now) { if (!CanAct(id)) return false; Complete(Find(id), now); return true; }
 /// <summary>
 /// Doubles only the active hand's stake and adds the same amount to the total. For example, a
 /// handWager of 10 and wager of 10 both become 20. The hand gets exactly one card.
 /// </summary>
 public bool Double(uint id, double now) { if (!CanDouble(id)) return false; SharedSeat seat = Find(id); int add = seat.ActiveStake; seat.wager += add; if (seat.activeHand == 0) seat.handWager += add; else seat.secondWager += add; seat.ActiveCards.Add(Draw()); Complete(seat, now); return true; }
 public bool Split(uint id, double now)
 {
  if (!CanSplit(id)) return false;
  SharedSeat seat = Find(id);
  // The second card moves to the new hand with an equal stake, so a handWager of 10 makes wager
  // 20.
  seat.secondCards.Add(seat.cards[1]); seat.cards.RemoveAt(1); seat.secondWager = seat.handWager; seat.wager += seat.secondWager;
  // Casino rule: split aces receive one card per hand and cannot draw again.
  seat.splitAces = seat.cards[0] % 13 == 0;
  seat.cards.Add(Draw()); seat.secondCards.Add(Draw());
  // Hands from split aces, or hands already at 21, need no turn.
  seat.firstDone = seat.splitAces || Games.Value(seat.cards) == 21;
  seat.secondDone = seat.splitAces || Games.Value(seat.secondCards) == 21;
  Next(now); return true;
 }
 private void Complete(SharedSeat seat, double now)
 {
  if (seat.activeHand == 0) seat.firstDone = true; else seat.secondDone = true;
  Next(now);
 }
 /// <summary>
 /// During Betting the wager is refunded and the seat freed. During Playing the stake stays and the
 /// seat is settled with the rest, and 0 is returned.
 /// </summary>
 public int Leave(uint id, double now)
 {
  SharedSeat seat = Find(id); if (seat == null) return 0;
  if (phase == TablePhase.Betting) { int refund = seat.wager; seats.Remove(seat); if (seats.All(s => s.wager == 0)) deadline = 0; return refund; }
  if (phase == TablePhase.Playing) { seat.firstDone = seat.secondDone = seat.done = true; if (turn == id) Next(now); }
  return 0;
 }
 /// <summary>
 /// For each seat still playing, picks the first hand, then the unfinished split hand, or else
 /// marks the seat done. The lowest-slot seat still playing gets the turn and 25 s, and if none is
 /// left the round settles.
 /// </summary>
 private void Next(double now)
 {
  foreach (SharedSeat seat in seats.Where(s => s.wager > 0 && !s.done))
  {
   if (!seat.firstDone) seat.activeHand = 0;
   else if (seat.secondCards.Count > 0 && !seat.secondDone) seat.activeHand = 1;
   else seat.done = true;
  }
  SharedSeat next = seats.Where(s => s.wager > 0 && !s.done).OrderBy(s => s.slot).FirstOrDefault();
  if (next == null) { Settle(now); return; }
  turn = next.id; deadline = now + 25;
 }
 /// <summary>
 /// Returns the full amount paid back, stake included. For a stake of 10, a natural pays 25, a win
 /// 20, a push 10 and a loss 0; integer division makes a natural on a stake of 5 pay 12.
 /// </summary>
 private int HandPayout(List<int> cards, int stake, bool naturalEligible, out string result)
 {
  int value = Games.Value(cards), dealerValue = Games.Value(dealer); bool natural = naturalEligible && Games.Natural(cards);
  if (value > 21) { result = "Bust"; return 0; }
  // Split aces do not count as blackjack against a dealer natural.
  if (Games.Natural(dealer)) { result = natural ? "Push" : "Dealer blackjack"; return natural ? stake : 0; }
  if (natural) { result = "Blackjack!"; return stake + stake * 3 / 2; }
  if (dealerValue > 21 || value > dealerValue) { result = "You win"; return stake * 2; }
  if (value == dealerValue) { result = "Push"; return stake; }
  result = "Dealer wins"; return 0;
 }
 private void Settle(double now)
 {
  if (phase != TablePhase.Playing) return;
  // The dealer draws to at least 17 only if some wagered seat still has a hand of 21 or less and
  // the dealer has no natural.
  if (seats.Any(s => s.wager > 0 && (Games.Value(s.cards) <= 21 || (s.secondCards.Count > 0 && Games.Value(s.secondCards) <= 21))) && !Games.Natural(dealer)) while (Games.Value(dealer) < 17) dealer.Add(Draw());
  foreach (SharedSeat seat in seats.Where(s => s.wager > 0))
  {
   bool split = seat.secondCards.Count > 0;
   // Only an unsplit first hand can earn the natural payout.
   seat.payout = HandPayout(seat.cards, seat.handWager, !split, out string first);
   seat.result = first;
   if (split) { seat.payout += HandPayout(seat.secondCards, seat.secondWager, false, out string second); seat.result = "Hand 1: " + first + " · Hand 2: " + second; }
   seat.firstDone = seat.secondDone = seat.done = true;
  }
  // Results are shown for 8 s, after which Tick resets the table.
  phase = TablePhase.Results; turn = 0; deadline = now + 8;
 }
 public void Tick(double now, System.Random rng)
 {
  if (deadline <= 0 || now < deadline) return;
  // When a turn's deadline passes, the player stands.
  if (phase == TablePhase.Betting) Start(rng, now); else if (phase == TablePhase.Playing) Stand(turn, now); else Reset();
 }
 public void Finish(double now)
 {
  // Forces every seat done and settles the current round.
  if (phase == TablePhase.Playing) { foreach (SharedSeat seat in seats) seat.done = true; Settle(now); }
 }
 /// <summary>
 /// A lazy iterator: seats are marked paid only as the caller enumerates them, so each seat is
 /// yielded once per round.
 /// </summary>
 public IEnumerable<SharedSeat> TakePayments()
 {
  if (phase != TablePhase.Results) yield break;
  foreach (SharedSeat seat in seats.Where(s => s.wager > 0 && !s.paid)) { seat.paid = true; yield return seat; }
 }
 /// <summary>
 /// Seats are kept but all wagers are cleared, so every player must bet again.
 /// </summary>
 public void Reset()
 {
  phase = TablePhase.Betting; deadline = 0; turn = 0; dealer.Clear();
  foreach (SharedSeat seat in seats) { seat.wager = seat.payout = 0; seat.cards.Clear(); seat.secondCards.Clear(); seat.activeHand = 0; seat.handWager = seat.secondWager = 0; seat.firstDone = seat.secondDone = seat.splitAces = seat.done = seat.paid = false; seat.result = null; }
 }
}

/// <summary>
/// Roulette runs the same phases, but Playing lasts exactly as long as the seeded spin, and the
/// result comes from that spin.
/// </summary>
public sealed class SharedRoulette
{
 public readonly List<SharedSeat> seats = new();
 public TablePhase phase;
 public int round, seed;
 public double deadline, started;
 public RouletteSpin spin;
 public int number = -1;
 public SharedSeat Find(uint id) => seats.FirstOrDefault(s => s.id == id);
 public bool Join(uint id, string name)
 {
  if (Find(id) != null) return true;
  if (phase != TablePhase.Betting || seats.Count >= 8) return false;
  seats.Add(new SharedSeat { id = id, name = name, slot = Enumerable.Range(0, 8).First(i => seats.All(s => s.slot != i)) });
  return true;
 }
 public bool CanBet(uint id) => phase == TablePhase.Betting && Find(id) != null;
 public bool CanStart => phase == TablePhase.Betting && seats.Any(s => s.wager > 0);
 /// <summary>
 /// Stores copies of the bets. total is taken as given and is not recomputed from the bets.
 /// </summary>
 public void Bet(uint id, RouletteBet[] bets, int total, double now)
 {
  if (!CanBet(id) || total < 0) throw new System.InvalidOperationException("Betting is closed");
  SharedSeat seat = Find(id);
  seat.bets = bets.Select(b => new RouletteBet { choice = b.choice, number = b.number, amount = b.amount }).ToArray();
  seat.wager = total;
  if (total > 0 && deadline == 0) deadline = now + 15; if (seats.All(s => s.wager == 0)) deadline = 0;
 }
 public void Start(int launchSeed, double now)
 {
  // Every client replaying the same seed sees the same spin. The number stays −1 until Finish.
  if (!CanStart) return; round++; seed = launchSeed; started = now; spin = new RouletteSpin(seed); number = -1; phase = TablePhase.Playing; deadline = now + spin.duration;
  foreach (SharedSeat seat in seats) { seat.paid = false; seat.payout = 0; seat.result = null; }
 }
 public int Leave(uint id)
 {
  // Leaving is possible only during Betting, where it refunds the wager. Otherwise the seat stays
  // and 0 is returned.
  SharedSeat seat = Find(id); if (seat == null || phase != TablePhase.Betting) return 0;
  int refund = seat.wager; seats.Remove(seat); if (seats.All(s => s.wager == 0)) deadline = 0; return refund;
 }
 public void Finish(double now)
 {
  if (phase != TablePhase.Playing) return;
  number = spin.number; phase = TablePhase.Results; deadline = now + 8;
  // Payout includes the stake returned by each winning bet's multiplier.
  foreach (SharedSeat seat in seats) { seat.payout = RouletteBets.Payout(seat.bets, number); seat.result = "Returned " + seat.payout + " gold"; }
 }
 public void Tick(double now, System.Random rng)
 {
  if (deadline <= 0 || now < deadline) return;
  // Each round's spin seed comes from rng.
  if (phase == TablePhase.Betting) Start(rng.Next(), now); else if (phase == TablePhase.Playing) Finish(now); else Reset();
 }
 public IEnumerable<SharedSeat> TakePayments()
 {
  if (phase != TablePhase.Results) yield break;
  foreach (SharedSeat seat in seats.Where(s => s.wager > 0 && !s.paid)) { seat.paid = true; yield return seat; }
 }
 /// <summary>
 /// Seats stay and their bets are cleared for the next round.
 /// </summary>
 public void Reset() { phase = TablePhase.Betting; deadline = 0; number = -1; foreach (SharedSeat seat in seats) { seat.wager = seat.payout = 0; seat.paid = false; seat.bets = System.Array.Empty<RouletteBet>(); seat.result = null; } }
}

/// <summary>
/// Serializable flat copy of a seat, with arrays in place of lists plus seating, return and anchor
/// pose fields.
/// </summary>
[System.Serializable]
public class TableSeatState
{
 public uint id;
 public string name;
 public int slot;
 public int wager, payout, total;
 public int activeHand, handWager, secondWager, secondTotal;
 public int[] secondCards;
 public bool done, seated, returnRoot, hasAnchor;
 public uint bodyId;
 public float returnX, returnY, returnZ, anchorX, anchorY, anchorZ, anchorYaw;
 public string result;
 public int[] cards;
 public RouletteBet[] bets;
}
