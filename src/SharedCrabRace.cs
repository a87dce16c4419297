/*
 * Runs one shared race through betting, playing and results phases driven by Tick. The first
 * nonzero bet starts a 15 s deadline. When that deadline passes with tickets present, a seeded run
 * begins, and its end sets the winner and payouts. Six seconds later Reset clears everything.
 * TakePayments yields each unpaid ticket once.
 */
using System.Collections.Generic;
using System.Linq;

namespace BazaarCasino {
    /// <summary>One synchronized Hermit Crab Derby and its default 4× bets.</summary>
    public sealed class SharedCrabRace {
        public const int Multiplier = 4;
        public TablePhase phase;
        public int round, seed, winner = -1;
        public double deadline, started;
        public readonly List<RaceTicket> tickets = new List<RaceTicket>();
        public CrabRun run;

        public RaceTicket Find(uint id) => tickets.FirstOrDefault(t => t.id == id);
        public bool CanBet => phase == TablePhase.Betting;
        public bool SetBet(uint id, string name, int lane, int wager, double now) {
            // The cap of 536870911 keeps a wager times the 4x multiplier within int range, at most
            // 2147483644.
            if (!CanBet || id == 0 || lane < 0 || lane >= 4 || wager < 0 || wager > 536870911) return false;
            var t = Find(id);
            // A zero wager withdraws the bet; removing the last ticket clears the deadline, so the
            // countdown restarts with the next bet.
            if (wager == 0) { if (t != null) tickets.Remove(t); if (tickets.Count == 0) deadline = 0; return true; }
            if (t == null) { t = new RaceTicket { id = id }; tickets.Add(t); }
            t.name = name; t.lane = lane; t.wager = wager; t.payout = 0; t.paid = false;
            // Only the first bet sets the deadline, and later changes do not extend it.
            if (deadline == 0) deadline = now + 15;
            return true;
        }
        public void Tick(double now, int nextSeed) {
            if (phase == TablePhase.Betting) {
                if (deadline > 0 && now >= deadline && tickets.Count > 0) {
                    phase = TablePhase.Playing; round++; seed = nextSeed; run = new CrabRun(seed); started = now; deadline = now + run.Duration;
                }
            } else if (phase == TablePhase.Playing && now >= deadline) Finish(now);
            else if (phase == TablePhase.Results && now >= deadline) Reset();
        }
        public void Finish(double now) {
            if (phase != TablePhase.Playing || run == null) return;
            winner = run.Winner; phase = TablePhase.Results; deadline = now + 6;
            // For example, a wager of 50 on the winning lane pays 200, and every other ticket pays
            // 0.
            foreach (var t in tickets) t.payout = t.lane == winner ? t.wager * Multiplier : 0;
        }
        public IEnumerable<RaceTicket> TakePayments() {
            if (phase != TablePhase.Results) yield break;
            foreach (var t in tickets.Where(t => !t.paid)) { t.paid = true; yield return t; }
        }
        public void Reset() {
            tickets.Clear(); phase = TablePhase.Betting; deadline = started = 0; winner = -1; run = null; seed = 0;
        }
    }
}
