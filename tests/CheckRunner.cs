/*
 * Event and Services build the WMI rows that a test puts into its host object. Run serializes that
 * object to host.json in the test's folder, points WINDOWS_HOST_FILE at it and starts the check
 * under dotnet, so the check reads that machine instead of this one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

// Runs a built check as its users do, against a host file that the test writes into its own folder.
public static class CheckRunner
{
    public static Dictionary<string, object> Event(int type, int code, string source, string category, double daysAgo, string message)
    {
        // TimeGenerated follows the WMI datetime form with local time, so an event 2 days old
        // compares by text against the check's TimeGenerated cutoff; daysAgo may be fractional.
        return new Dictionary<string, object>
        {
            ["EventType"] = type, ["EventCode"] = code, ["LogFile"] = "Application", ["SourceName"] = source, ["CategoryString"] = category,
            ["TimeGenerated"] = DateTime.Now.AddDays(-daysAgo).ToString("yyyyMMddHHmmss") + ".000000+000", ["Message"] = message
        };
    }

    public static object[] Services(params string[] nameAndState)
    {
        // Each entry is "Name State" split at the first space, for example "TMiCRCScanService
        // Stopped" gives Name TMiCRCScanService and State Stopped.
        return nameAndState.Select(service => (object)new { Name = service.Split(' ')[0], State = service.Split(' ')[1] }).ToArray();
    }

    public static (string Line, int ExitCode) Run(string program, string folder, object host, string options)
    {
        string hostFile = Path.Combine(folder, "host.json");
        File.WriteAllText(hostFile, JsonSerializer.Serialize(host));
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (string option in options.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            start.ArgumentList.Add(option);
        start.Environment["WINDOWS_HOST_FILE"] = hostFile;
        using Process process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Only the last non-empty trimmed line of standard output is returned, which is the
        // check's status line since each exit path writes one line just before exiting.
        return (output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault(), process.ExitCode);
    }
}
