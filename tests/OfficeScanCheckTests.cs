/*
 * The OfficeScan check is tested end to end. Check makes a temporary folder holding
 * Log/update.log, and writes a host whose registry value points the install path at that folder.
 * By default that host has a running TMiCRCScanService and no events. It then runs the check with
 * the given options, and each test compares the status line and the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class OfficeScanCheckTests
{
    private const string Source = "Trend Micro OfficeScan Server";

    private static string UpdateLine(double daysAgo, int kind)
    {
        // The stamp is yyyyMMddHHmm, daysAgo back from now; only kind 2 fits the check's
        // "^([0-9]+),2,1,1," pattern, so other kinds are ignored lines.
        return DateTime.Now.AddDays(-daysAgo).ToString("yyyyMMddHHmm") + "," + kind + ",1,1,Pattern file updated";
    }

    private static (string, int) Check(object[] services = null, string[] updateLog = null, object[] events = null, string options = "")
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "Log"));
        // The default log is one kind-2 line a day old, which keeps definitions current for tests
        // that pass no log.
        File.WriteAllLines(Path.Combine(folder, "Log", "update.log"), updateLog ?? new[] { UpdateLine(1, 2) });
        object host = new Dictionary<string, object>
        {
            ["Registry"] = new Dictionary<string, string> { ["HKEY_LOCAL_MACHINE\\SOFTWARE\\TrendMicro\\OfficeScan\\service\\Information\\Local_Path"] = folder },
            ["Win32_Service"] = services ?? CheckRunner.Services("TMiCRCScanService Running"),
            ["Win32_NTLogEvent"] = events ?? new object[0]
        };
        return CheckRunner.Run("OfficeScanCheck", folder, host, options);
    }

    [Theory]
    [InlineData("OtherService Running", "CRITICAL: Trend Micro Office Scan service not installed!")]
    [InlineData("TMiCRCScanService Stopped", "CRITICAL: Trend Micro Office Scan service not running!")]
    public void ServiceMissingOrNotRunningIsCritical(string service, string expected)
    {
        // With OtherService the WHERE Name filter leaves no rows, so reading the first item fails
        // and the check says "not installed"; a stopped service says "not running".
        Assert.Equal((expected, 2), Check(services: CheckRunner.Services(service)));
    }

    [Theory]
    [InlineData(false, "", "OK: No problems found | infections=0", 0)]
    [InlineData(true, "", "CRITICAL: Virus definitions are older than 8 days | infections=0", 2)]
    [InlineData(true, "-u 12", "OK: No problems found | infections=0", 0)]
    public void LastMatchingUpdateLineDatesTheDefinitions(bool oldLineLast, string options, string expected, int exitCode)
    {
        // The kind-3 line from today never matches, so the last kind-2 line decides: 10 days old
        // fails the default 8-day limit, while -u 12 moves the cutoff back 12 days and passes.
        string[] log = { UpdateLine(oldLineLast ? 1 : 10, 2), UpdateLine(oldLineLast ? 10 : 1, 2), UpdateLine(0, 3) };
        Assert.Equal((expected, exitCode), Check(updateLog: log, options: options));
    }

    [Fact]
    public void NoMatchingUpdateLineMeansOldDefinitions()
    {
        // With no kind-2 line the stamp stays "0", a date in 1899, so the definitions always count
        // as old.
        Assert.Equal(("CRITICAL: Virus definitions are older than 8 days | infections=0", 2), Check(updateLog: new[] { UpdateLine(0, 3) }));
    }

    [Theory]
    [InlineData("", "WARNING: More than 0 virus infections in last 10 days | infections=1", 1)]
    [InlineData("-t 1", "OK: No problems found | infections=1", 0)]
    [InlineData("-v 1", "OK: No problems found | infections=0", 0)]
    public void CountsVirusWarningsOfTheServerInTheWindow(string options, string expected, int exitCode)
    {
        // Only the first event counts: the 20-day one is outside the 10-day window, type 1 and the
        // other source are filtered by the query, and the last message has no "virus". The pattern
        // ignores case, so "VIRUS" matches. One infection exceeds the default threshold 0; -t 1
        // does not exceed 1; -v 1 leaves the 2-day event outside the window.
        object[] events =
        {
            CheckRunner.Event(2, 0, Source, "", 2, "VIRUS found: Eicar_test_file"),
            CheckRunner.Event(2, 0, Source, "", 20, "Virus found: Eicar_test_file"),
            CheckRunner.Event(1, 0, Source, "", 2, "Virus found: Eicar_test_file"),
            CheckRunner.Event(2, 0, "Other Source", "", 2, "Virus found: Eicar_test_file"),
            CheckRunner.Event(2, 0, Source, "", 2, "Scheduled scan completed")
        };
        Assert.Equal((expected, exitCode), Check(events: events, options: options));
    }
}
