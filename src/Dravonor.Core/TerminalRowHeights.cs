/*
 * Keeps per-row height overrides as a comma-separated preference string and turns them into row
 * heights. An entry of 0 means no override; any other entry must fall in the pane resize range of
 * 360–1200. Parse and Serialize convert between the string and the list, and Resolve fills in
 * defaults.
 */
using System.Globalization;

namespace Dravonor.Core;

public static class TerminalRowHeights
{
    public const int MaximumRows=64;
    public const int MaximumPreferenceLength=4096;
    public const double RowSpacing=8;

    public static int[] Parse(string? preference)
    {
        var result=new int[MaximumRows];
        // Bad input returns 64 zeros, meaning no overrides, rather than throwing.
        if(string.IsNullOrEmpty(preference)||preference.Length>MaximumPreferenceLength)return result;
        var values=preference.Split(',');
        if(values.Length>MaximumRows)return result;
        for(var index=0;index<values.Length;index++)
            if(!int.TryParse(values[index],NumberStyles.None,CultureInfo.InvariantCulture,out var height)||!IsValid(height))return new int[MaximumRows];
            else result[index]=height;
        return result;
    }

    public static string Serialize(IReadOnlyList<int> heights)
    {
        ArgumentNullException.ThrowIfNull(heights);
        if(heights.Count>MaximumRows)throw new ArgumentOutOfRangeException(nameof(heights));
        if(heights.Any(height=>!IsValid(height)))throw new ArgumentException("Invalid row height.",nameof(heights));
        return string.Join(',',heights.Select(height=>height.ToString(CultureInfo.InvariantCulture)));
    }

    public static double[] Resolve(int rows,double totalDefaultHeight,IReadOnlyList<int> overrides)
    {
        ArgumentNullException.ThrowIfNull(overrides);
        if(rows is<1 or>MaximumRows)throw new ArgumentOutOfRangeException(nameof(rows));
        if(overrides.Count>MaximumRows)throw new ArgumentOutOfRangeException(nameof(overrides));
        // Splits the total evenly after subtracting the 8-unit gaps between rows, with a minimum
        // of 1; for example, 3 rows over 1016 give (1016−16)/3 ≈ 333.3.
        var defaultHeight=double.IsFinite(totalDefaultHeight)?Math.Max(1,(totalDefaultHeight-(rows-1)*RowSpacing)/rows):1;
        var result=new double[rows];
        for(var index=0;index<rows;index++)
        {
            var height=index<overrides.Count ? overrides[index] : 0;
            // Rows past the end of the list, and zero or out-of-range entries, take the default
            // height.
            result[index]=height!=0&&IsValid(height)?height:defaultHeight;
        }
        return result;
    }

    private static bool IsValid(int height)=>height==0||height is>=TerminalPaneResize.MinimumHeight and<=TerminalPaneResize.MaximumHeight;
}
