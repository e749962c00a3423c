/*
 * Tracks a pane resize drag: Begin records the starting height, and Update adds the drag offset,
 * then clamps the result to 360–1200 and rounds it.
 */
namespace Dravonor.Core;

public sealed class TerminalPaneResize
{
    public const int MinimumHeight=360;
    public const int MaximumHeight=1200;
    private double? startHeight;

    /// <summary>
    /// Any preference outside the range becomes 0.
    /// </summary>
    public static int NormalizePreference(int height)=>height is<MinimumHeight or>MaximumHeight?0:height;

    public void Begin(double height)=>startHeight=double.IsFinite(height)&&height>0?height:null;

    public int? Update(double totalY)
    {
        // Update returns null before Begin, after End, or after Begin got a non-finite or
        // non-positive height.
        if(startHeight is not{} start||!double.IsFinite(totalY))return null;
        return (int)Math.Round(Math.Clamp(start+totalY,MinimumHeight,MaximumHeight));
    }

    public void End()=>startHeight=null;
}
