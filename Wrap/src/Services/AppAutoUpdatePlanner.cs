using System;

namespace Wrap.Services;

/// <summary>
/// Decides when an update may be installed, within a daily time window and, if asked, only on
/// weekdays.
/// </summary>
public static class AppAutoUpdatePlanner
{
    /// <summary>
    /// Vypočíta kedy najskôr nainštalovať update.
    /// Ak je aktuálny čas v okne (a aktuálny deň povolený), vráti now.
    /// Inak vráti ďalší prípustný deň o windowStart + jitter.
    /// </summary>
    public static DateTime? PlanInstallTime(
        DateTime now,
        TimeSpan windowStart,
        TimeSpan windowEnd,
        bool workdaysOnly,
        int randomDelayMinutes,
        Random rnd)
    {
        // With workdaysOnly false every day qualifies.
        bool IsWorkday(DateTime d) => !workdaysOnly || (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday);

        // A null Random is replaced, so callers may omit one.
        rnd ??= new Random();

        // už sme v okne a pracovný deň → inštaluj hneď
        if (IsWorkday(now) && now.TimeOfDay >= windowStart && now.TimeOfDay < windowEnd)
            return now;

        // inak nájdi ďalší prípustný deň
        DateTime candidate;
        // Still before the window on an allowed day, so today's window is used.
        if (IsWorkday(now) && now.TimeOfDay < windowStart)
        {
            candidate = now.Date;                  // ešte dnes pred oknom
        }
        else
        {
            // Past the window or on a weekend, so the next allowed day is found; from Friday
            // evening it skips to Monday.
            candidate = now.Date.AddDays(1);       // inak od zajtra
            while (!IsWorkday(candidate)) candidate = candidate.AddDays(1);
        }

        // Adds 0 to randomDelayMinutes inclusive; 30 gives 0 to 30 minutes after windowStart, and
        // zero or less adds none.
        int jit = randomDelayMinutes > 0 ? rnd.Next(0, randomDelayMinutes + 1) : 0;
        // Jitter may push the time past windowEnd.
        var planned = candidate + windowStart + TimeSpan.FromMinutes(jit);

        // ak by planned bol historický (napr. veľmi neskoro večer), posuň to na now
        if (planned < now) planned = now;

        return planned;
    }

    /// <summary>Vráti true, ak už nastal plánovaný čas.</summary>
    public static bool IsDue(DateTime now, DateTime plannedAt) => now >= plannedAt;
}
