/*
 * Accepts batch counts of 1, 5 or 10 and multiplies price by count, throwing for a price below 1,
 * any other count, or a product above int.MaxValue.
 */
using System;

namespace BazaarCasino {
    /// <summary>Integer case-batch totals shared by both delivery routes.</summary>
    public static class CaseBatchRules {
        public static bool ValidCount(int count) => count == 1 || count == 5 || count == 10;
        public static int Total(int price, int count) {
            if (price < 1 || !ValidCount(count) || (long)price * count > int.MaxValue) throw new ArgumentOutOfRangeException();
            return price * count;
        }
    }
}
