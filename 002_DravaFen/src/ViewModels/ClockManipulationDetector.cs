/*
 * Reports whether any entry in the Windows System event log was written after the last second of
 * the given day. It stops at the first such entry.
 */
using System;
using System.Diagnostics;

namespace DravaFen.ViewModels;

class ClockManipulationDetector
{
    public static bool WasClockManipulated(DateTime thresholdTime)
    {
        // The time of day is dropped, so 2 pm on a given day becomes 23:59:59 of that same day.
        var newThresholdTime = new DateTime(thresholdTime.Year, thresholdTime.Month, thresholdTime.Day, 23,59,59);
        var myLog = new EventLog("system");
        foreach (var entry in myLog.Entries)
        {
            if (((EventLogEntry)entry).TimeWritten > newThresholdTime)
            {
                return true;
            }
        }

        return false;
    }
}
