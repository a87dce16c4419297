/*
 * Pure checks and arithmetic for bet amounts, table limits, chip sizes and stake edits; nothing is
 * stored between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace BazaarCasino
{
    public static class WagerRules
    {
        public static bool Valid(int amount,int minimum,int maximum,ulong available,bool allIn,bool refund=false)
        {
            // A zero amount is accepted only as a refund that is not all-in.
            if(amount==0) return refund && !allIn;
            if(amount>0 && minimum>0 && maximum>=minimum && amount<=maximum && (ulong)amount<=available)
                return allIn ? amount==(long)available : amount>=minimum;
            return false;
        }
        public static bool TryAmount(string text,out int amount)
        {
            // NumberStyles.None admits digits only: no sign, spaces or separators.
            return int.TryParse(text,NumberStyles.None,CultureInfo.InvariantCulture,out amount) && amount>0;
        }
        public static int ScaledMinimum(int floor,int casePrice,int limit)
        {
            if(floor<1 || casePrice<1 || limit<1) throw new ArgumentOutOfRangeException();
            return Math.Min(Math.Max(floor,limit),Math.Max(floor,casePrice));
        }
        public static int[] Denominations(int minimum,int maximum)
        {
            if(minimum<1 || maximum<minimum) throw new ArgumentOutOfRangeException();
            var result=new List<int>();
            // Example: minimum 100, maximum 300 gives 100, 200, 300; the capped repeat is dropped.
            foreach(var multiplier in new[]{1,2,5,10}) { int chip=(int)Math.Min(maximum,(long)minimum*multiplier); if(!result.Contains(chip)) result.Add(chip); }
            return result.ToArray();
        }
        public static int Edit(int current,int chip,bool remove,int minimum,int maximum,uint wallet)
        {
            if(current<0 || chip<minimum || minimum<1 || maximum<minimum) throw new ArgumentOutOfRangeException();
            long next=remove ? Math.Max(0L,(long)current-chip) : (long)current+chip;
            // Removing a chip below the minimum clears the stake: 150 minus 100 with minimum 100
            // gives 0.
            if(remove && next<minimum) next=0;
            if(next>maximum || next-current>wallet) throw new InvalidOperationException("Insufficient gold or table limit reached.");
            return (int)next;
        }
    }
}
