/*
 * Runs a shell command through SystemCommandHelper.RunProcessHiddenAndWait and checks that the
 * exit code comes back and that standard output and standard error both reach the output string.
 */
using SoldeNia.WPF.Shared.Helpers;
using Xunit;

namespace DravaFen.Tests;

public class SystemCommandHelperTests
{
    [Fact]
    public void AHiddenProcessIsWaitedForWithItsExitCodeAndOutput()
    {
        // As RayfinUpdate runs the camera updater: the file name may come in quotes.
        var shell = OperatingSystem.IsWindows() ? "cmd" : "/bin/sh";
        // Writes one line to each stream, then exits with 3.
        var arguments = OperatingSystem.IsWindows() ? "/c \"echo updating& echo failed 1>&2& exit 3\"" : "-c \"echo updating; echo failed 1>&2; exit 3\"";

        var result = SystemCommandHelper.RunProcessHiddenAndWait($"\"{shell}\"", arguments, out var output);

        Assert.Equal(3, result);
        Assert.Contains("updating", output);
        Assert.Contains("failed", output);
    }
}
