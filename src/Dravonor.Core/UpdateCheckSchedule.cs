/*
 * Allows one update check at a time: TryStart refuses while a check is running or, for non-manual
 * calls, before NextCheck; Complete schedules the next check.
 */
namespace Dravonor.Core;

public sealed class UpdateCheckSchedule{
    /// <summary>
    /// MinValue lets the first automatic TryStart pass at once.
    /// </summary>
    public DateTimeOffset NextCheck{get;private set;}=DateTimeOffset.MinValue;
    public bool InFlight{get;private set;}
    public bool TryStart(DateTimeOffset now,bool manual=false){
        if(InFlight||(!manual&&now<NextCheck))return false;
        return InFlight=true;
    }
    public void Complete(DateTimeOffset now,bool successful){
        InFlight=false;
        // For example, a success at 12:00 allows the next automatic check at 18:00, and a failure
        // allows one at 12:05.
        NextCheck=now.Add(successful?TimeSpan.FromHours(6):TimeSpan.FromMinutes(5));
    }
}
