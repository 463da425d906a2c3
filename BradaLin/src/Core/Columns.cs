namespace BradaLin.Core;

/// <summary>Balances groups of cards across two stacks.</summary>
public static class Columns
{
    // A group is as tall as its heading plus its rows of cards; an empty group takes no room.
    public static int Height(int cards, int columns) =>
        cards == 0 ? 0 : 1 + (cards + Math.Max(1, columns) - 1) / Math.Max(1, columns);

    // Each group in turn goes to the lower stack; a tie keeps it on the left.
    public static bool[] Right(int[] heights)
    {
        bool[] right = new bool[heights.Length];
        int left = 0, other = 0;
        for (int index = 0; index < heights.Length; index++)
        {
            right[index] = other < left;
            if (right[index])
            {
                other += heights[index];
            }
            else
            {
                left += heights[index];
            }
        }
        return right;
    }
}
