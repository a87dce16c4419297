/*
 * Checks a roulette bet list against table limits and the player's gold, and prices a bet list
 * once the winning number is known. Validate hands its summed total back through the out parameter
 * only when every check passes; Payout relies on bets that Validate has already accepted.
 */
namespace BazaarCasino;

using System;
using System.Collections.Generic;

public static class RouletteBets
{
 public static bool Validate(RouletteBet[] bets, int minimum, int maximum, uint gold, out int total, bool allIn = false)
 {
  total = 0;
  // A list must hold between 1 and 49 bets.
  if (bets == null || bets.Length == 0 || bets.Length > 49) return false;
  long sum = 0;
  var keys = new HashSet<int>();
  foreach (RouletteBet bet in bets)
  {
   // With allIn set, the per-bet floor drops from the table minimum to 1.
   if (bet == null || bet.choice < 0 || bet.choice > 12 || bet.number < 0 || bet.number > 36 || bet.amount < (allIn ? 1 : minimum) || bet.amount > maximum) return false;
   // Only one bet per choice is allowed, except choice 6, where the key also takes in the number,
   // so one bet per number is allowed; for example choice 6 on 17 gives key 239 and choice 3 gives
   // key 111.
   if (!keys.Add(bet.choice * 37 + (bet.choice == 6 ? bet.number : 0))) return false;
   sum += bet.amount;
  }
  // The sum is kept in a long so that 49 bets at a large maximum cannot wrap before the int check.
  // The total must then also pass WagerRules.Valid.
  if (sum > int.MaxValue || !WagerRules.Valid((int)sum, minimum, maximum, gold, allIn: allIn)) return false;
  total = (int)sum;
  return true;
 }
 public static int Payout(RouletteBet[] bets, int number)
 {
  long paid = 0;
  foreach (RouletteBet bet in bets) paid += (long)bet.amount * Games.RouletteMultiplier(number, bet.choice, bet.number);
  // Each bet adds amount times its multiplier, and the result is capped at int.MaxValue rather
  // than wrapping.
  return (int)Math.Min(int.MaxValue, paid);
 }
}
