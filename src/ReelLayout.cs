/*
 * Maps a reel row to its band from row minus one to row, inset by 0.06 at each end.
 */
namespace BazaarCasino;

public static class ReelLayout
{
 public static float Lower(int row) => row - 1 + .06f;
 public static float Upper(int row) => row - .06f;
}
