/*
 * Produces a line-by-line diff of two strings as Unchanged, Added and Removed lines. Diff splits
 * both texts into lines, fills a longest-common-subsequence table from the ends of both arrays
 * backward, then walks it forward to emit lines in order. The table has one cell per pair of line
 * positions, plus one extra row and column.
 */
namespace FenbeTra.App.Diff;

/// <summary>줄 단위 LCS diff.</summary>
public static class TextDiffer
{
    /// <summary>oldText와 newText를 줄 단위로 diff 한다.</summary>
    public static IReadOnlyList<DiffLine> Diff(string oldText, string newText)
    {
        var oldLines = SplitLines(oldText);
        var newLines = SplitLines(newText);
        var lcsLengths = ComputeLcsLengths(oldLines, newLines);
        var result = new List<DiffLine>();
        Backtrack(lcsLengths, oldLines, newLines, 0, 0, result);
        return result;
    }

    /// <summary>줄바꿈을 \n으로 통일한 뒤 분할한다. 빈 문자열은 빈 줄 배열을 반환한다.</summary>
    private static string[] SplitLines(string text) =>
        text.Length == 0 ? [] : text.Replace("\r\n", "\n").Split('\n');

    /// <summary>LCS DP 테이블을 계산한다. (lcs[i,j] = oldLines[i..]과 newLines[j..]의 LCS 길이)</summary>
    private static int[,] ComputeLcsLengths(string[] oldLines, string[] newLines)
    {
        // The extra row and column stay 0, which is the base case for an empty suffix.
        var dp = new int[oldLines.Length + 1, newLines.Length + 1];
        for (int i = oldLines.Length - 1; i >= 0; i--)
        {
            for (int j = newLines.Length - 1; j >= 0; j--)
            {
                dp[i, j] = oldLines[i] == newLines[j]
                    ? dp[i + 1, j + 1] + 1
                    : Math.Max(dp[i + 1, j], dp[i, j + 1]);
            }
        }
        return dp;
    }

    /// <summary>lcsLengths DP 테이블을 backtrack하여 diff 결과를 생성한다.</summary>
    private static void Backtrack(int[,] lcsLengths, string[] oldLines, string[] newLines, int i, int j, List<DiffLine> result)
    {
        while (i < oldLines.Length || j < newLines.Length)
        {
            if (i < oldLines.Length && j < newLines.Length && oldLines[i] == newLines[j])
            {
                result.Add(new DiffLine(DiffLineKind.Unchanged, oldLines[i]));
                i++;
                j++;
            }
            else if (j < newLines.Length && (i == oldLines.Length || lcsLengths[i, j + 1] >= lcsLengths[i + 1, j]))
            {
                result.Add(new DiffLine(DiffLineKind.Added, newLines[j]));
                j++;
            }
            else
            {
                result.Add(new DiffLine(DiffLineKind.Removed, oldLines[i]));
                i++;
            }
        }
    }
}
