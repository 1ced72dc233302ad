/*
 * Runs the ServerProtect check against a fake host of service rows and event-log entries, and
 * compares the pair of message and exit code with the expected result. The defaults in Check
 * describe a healthy host, so each test changes a single input and shows which rule decides the
 * result.
 */
using System.IO;
using System.Linq;
using Xunit;

public class ServerProtectCheckTests
{
    /// <summary>
    /// This must be a const because the InlineData attributes below also use it as a test value.
    /// </summary>
    private const string UpdateSuccess = "Pattern Update Success: virus pattern 21.349.00";

    /// <summary>
    /// The counts are strings so that a test can pass an unparsable value such as "x".
    /// </summary>
    private static string Summary(string scanned, string failed, string infected)
    {
        return "Task \"SCAN\" completed.\n" + scanned + " files scanned successfully.\n" + failed + " files unable to be scanned.\n" + infected + " infected files found.";
    }

    /// <summary>
    /// Gives an Update entry dated daysAgo days back, with the given message.
    /// </summary>
    private static object Update(double daysAgo, string message)
    {
        return CheckRunner.Event(3, 2, "SpntLog", "Update", daysAgo, message);
    }

    // Newest first, as the event log gives them: a scan summary of another event code and of
    // another category, both unparsable, stand before the scans that count.
    private static (string, int) Check(object[] services = null, object update = null, object[] scans = null, string options = "")
    {
        // Each null argument falls back to a healthy default: both services running, a successful
        // update one day old, and one clean scan of 10 files.
        object[] decoys = { CheckRunner.Event(2, 17, "SpntLog", "Scan Summary", 0, "?"), CheckRunner.Event(2, 18, "SpntLog", "Scan Started", 0, "?") };
        object host = new
        {
            Win32_Service = services ?? CheckRunner.Services("SpntSvc Running", "EarthAgent Running"),
            Win32_NTLogEvent = decoys.Append(update ?? Update(1, UpdateSuccess)).Concat(scans ?? new[] { CheckRunner.Event(2, 18, "SpntLog", "Scan Summary", 1, Summary("10", "0", "0")) })
        };
        // Each call passes a newly created temporary directory.
        return CheckRunner.Run("ServerProtectCheck", Directory.CreateTempSubdirectory().FullName, host, options);
    }

    [Theory]
    [InlineData("EarthAgent Running", "CRITICAL: Trend Micro ServerProtect service not installed!")]
    [InlineData("SpntSvc Paused", "CRITICAL: Trend Micro ServerProtect service not running!")]
    [InlineData("SpntSvc Running", "CRITICAL: Trend Micro ServerProtect Agent service not installed!")]
    [InlineData("SpntSvc Running|EarthAgent Stopped", "CRITICAL: Trend Micro ServerProtect Agent service not running!")]
    public void ServiceMissingOrNotRunningIsCritical(string services, string expected)
    {
        // Splitting on '|' turns one attribute string into several service rows.
        Assert.Equal((expected, 2), Check(services: CheckRunner.Services(services.Split('|'))));
    }

    [Theory]
    [InlineData(3, UpdateSuccess, "", "CRITICAL: Virus definitions have not been updated.", 2)]
    [InlineData(1, "Pattern Update Failed: virus pattern", "", "CRITICAL: Virus definitions have not been updated.", 2)]
    [InlineData(3, UpdateSuccess, "-u 5", "OK: Virus scanning running | scanned=10, scanFailed=0, infected=0", 0)]
    public void DefinitionsNeedASuccessfulUpdateInTheWindow(double daysAgo, string message, string options, string expected, int exitCode)
    {
        // In the third case, the same three-day-old update that fails the first case passes
        // because "-u 5" widens the window; the default scan then gives the OK line.
        Assert.Equal((expected, exitCode), Check(update: Update(daysAgo, message), options: options));
    }

    [Theory]
    [InlineData(3, "10", "0", "0", "-t 1", "CRITICAL: No scan found in last 1 days", 2)]
    [InlineData(1, "x", "0", "0", "", "UNKNOWN: Failed to parse Scan summary. Check Logging format", 3)]
    [InlineData(1, "10", "2", "0", "", "CRITICAL: Failed to scan 2 | scanned=10, scanFailed=2, infected=0", 2)]
    [InlineData(1, "10", "0", "3", "-c", "CRITICAL: More than 0 infected files found in last scan | scanned=10, scanFailed=0, infected=3", 2)]
    [InlineData(1, "10", "0", "3", "", "WARNING: More than 0 infected files found in last scan | scanned=10, scanFailed=0, infected=3", 1)]
    [InlineData(1, "10", "0", "3", "-v 3 -c", "OK: Virus scanning running | scanned=10, scanFailed=0, infected=3", 0)]
    public void FirstScanSummaryInTheWindowGivesTheStatus(double daysAgo, string scanned, string failed, string infected, string options, string expected, int exitCode)
    {
        // The older nine-file summary never shows up in the expected output, so only the newest
        // summary decides the result. With "-t 1", both summaries fall outside the window and no
        // scan is found.
        object[] scans = { CheckRunner.Event(2, 18, "SpntLog", "Scan Summary", daysAgo, Summary(scanned, failed, infected)), CheckRunner.Event(2, 18, "SpntLog", "Scan Summary", daysAgo + 1, Summary("9", "0", "0")) };
        Assert.Equal((expected, exitCode), Check(scans: scans, options: options));
    }
}
