using DravaFen.ViewModels;
using Xunit;

namespace DravaFen.Tests;

public class ClockTests
{
    [Fact]
    public void WithoutTheWindowsSystemLogTheClockCheckFailsInsteadOfReportingAnUntouchedClock()
    {
        // The check reads the Windows "system" event log; where there is none it must not answer
        // false (clock not manipulated), which would let a turned-back clock through.
        Assert.Throws<PlatformNotSupportedException>(() => ClockManipulationDetector.WasClockManipulated(DateTime.Now.AddDays(-1)));
    }
}
