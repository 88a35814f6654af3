namespace PeldeNor.Account;

/// <summary>
/// Shared safety valve for bulk destructive refresh (notes books / calendar).
/// Matches macOS `shouldAcceptBulkRefresh` / `applyBulkRefreshSafetyGate`:
/// when the remote snapshot would remove at least max(20, 40% of local), require the
/// suspicious drop to recur 3 times in a row before accepting (real bulk delete).
/// </summary>
public static class BulkDropSafetyGate
{
    public const int MinAbsoluteDrop = 20;
    public const int DropRatioPercent = 40;
    public const int AcceptAfterBlocks = 3;

    public static bool IsSuspiciousDrop(int oldCount, int newCount)
    {
        // An empty or negative local count can never be suspicious, which also rules out division
        // concerns.
        if (oldCount <= 0) return false;
        var drop = oldCount - newCount;
        if (drop < MinAbsoluteDrop) return false;
        // Integer-only ratio test: old 100, new 55 gives drop 45, and 4500 >= 4000, so it is
        // suspicious. Old 30, new 15 gives drop 15, below the 20 floor, so it is not.
        return drop * 100 >= oldCount * DropRatioPercent;
    }

    /// <summary>
    /// Caller loop:
    ///   streak += 1
    ///   accept = streak >= 3
    ///   if accept → streak = 0
    ///   else → keep streak
    /// A non-suspicious drop resets the streak and is accepted.
    /// </summary>
    public static bool ResolveBulkAccept(int oldCount, int newCount, ref int streak)
    {
        if (!IsSuspiciousDrop(oldCount, newCount))
        {
            streak = 0;
            return true;
        }

        // The streak must be stored by the caller across refreshes; the third consecutive
        // suspicious drop is accepted and resets the streak.
        streak += 1;
        if (streak >= AcceptAfterBlocks)
        {
            streak = 0;
            return true;
        }

        return false; // keep streak (blocked)
    }
}
