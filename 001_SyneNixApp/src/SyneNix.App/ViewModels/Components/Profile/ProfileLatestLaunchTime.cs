/*
 * Buckets how long ago a profile was last launched; Today is declared last, so its numeric value
 * is the highest.
 */
namespace SyneNix.App.ViewModels.Components.Profile;

public enum ProfileLatestLaunchTime
{
    Yesterday,
    SeveralDaysAgo,
    WeekAgo,
    MonthAgo,
    LongAgo,
    Today
}
