/*
 * Maps each bet spot, a choice from 0 to 12 that uses a number only for choice 6, to a centre and
 * size on a flat board. Hit scans those boxes in order to find the spot under a point.
 */
using System;
namespace BazaarCasino {
    /// <summary>Lays out the roulette bet spots and finds the spot under a point.</summary>
    public static class RouletteLayout {
        public static SeatPoint Centre(int choice,int number) {
            if (choice==6) {
                // Numbers 1–36 fill 12 columns of 3 rows; for example, 5 gives column 1 at x =
                // 0.02 and row 1 at z = 0.39.
                if (number!=0) return new SeatPoint(-.3f+(number-1)/3*.32f,.95f-(2-(number-1)%3)*.56f);
                return new SeatPoint(-.67f,.38f);
            }
            // The lookup array places choices 0–5 in a fixed slot order along the bottom row.
            if (choice < 6) return new SeatPoint(-.12f+new[]{2,3,1,4,0,5}[choice]*.64f,-1.4f);
            if (choice <= 9) return new SeatPoint(.35f+(choice-7)*1.28f,-.88f);
            return new SeatPoint(.35f+(choice-10)*1.28f,1.5f);
        }
        public static SeatPoint Size(int choice,int number) {
            if (choice!=6) return new SeatPoint(choice < 6 ? .61f : 1.21f,.24f);
            return number!=0 ? new SeatPoint(.31f,.53f)
                             : new SeatPoint(.30f,1.66f);
        }

        public static bool Hit(float x,float z,out int choice,out int number) {
            choice=number=-1;
            if (float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z)) return false;
            // Choice 6 is tried with numbers 0–36 and every other choice once with number 0; the
            // first box holding the point wins, edges included.
            for (int c=0;c<=12;c++) for (int n=0;n<(c==6?37:1);n++) {
                SeatPoint centre=Centre(c,n),size=Size(c,n);
                if (Math.Abs(x-centre.x)<=size.x*.5f && Math.Abs(z-centre.z)<=size.z*.5f) {
                    choice=c; number=n; return true;
                }
            }
            return false;
        }

        public static string Name(int choice,int number) {
            string[] names={"Red","Black","Even","Odd","1–18","19–36","","1st 12","2nd 12","3rd 12","Column 1","Column 2","Column 3"};
            if (choice!=6) return names[choice];
            return number.ToString();
        }
    }
}
