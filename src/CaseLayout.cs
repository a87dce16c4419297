/*
 * Maps a batch row to bottom and top fractions of a 720-pixel window, with the rows stacked and
 * centred; a single 230-pixel row spans 245/720 to 475/720.
 */
namespace BazaarCasino;
public static class CaseLayout
{
    public const float WindowPixels=720f; public const float WindowBottom=1.35f; public const float PixelScale=.005f; public const float CabinetHeight=5.75f;
    public static void RowBounds(int count,int row,out float bottom,out float top)
    {
        if(!CaseBatchRules.ValidCount(count)||row<0||row>=count)throw new System.ArgumentOutOfRangeException();
        float pitch=count==1?230f:72f; float top0=(WindowPixels+count*pitch)*.5f;
        top=(top0-row*pitch)/WindowPixels; bottom=(top0-(row+1)*pitch)/WindowPixels;
    }
}
