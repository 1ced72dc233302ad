/*
 * Checks an antivirus product through WMI and prints a one-line status with an exit code: 0 OK, 1
 * warning, 2 critical, 3 unknown. Launcher creates a JScript engine and pushes a VirusScanCheck as
 * the active script object, then calls Run. Run parses flags, checks that two services are
 * running, and looks for a recent definition-update event in the Application log. It then parses
 * the newest scan-summary event into file counts and compares them with the thresholds. Script
 * variables live in static fields, and the helper methods do late-bound JScript calls against the
 * engine.
 */
using System;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;
using System.Runtime.CompilerServices;
using Convert = Microsoft.JScript.Convert;

public class Launcher {
    /// <summary>
    /// The engine is created with references to mscorlib and System. The check must be pushed
    /// before Run, because GetIndex reads the top of the script object stack.
    /// </summary>
    public static void Main(String[] argv) {
        GlobalScope globalScope = VsaEngine.CreateEngineAndGetGlobalScope(true, new String[] {"mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089","System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"});
        VirusScanCheck check = new VirusScanCheck(globalScope);
        globalScope.engine.PushScriptObject(check);
        check.Run();
        globalScope.engine.PopScriptObject();
    }
}

[CompilerGlobalScopeAttribute()]
public class VirusScanCheck : GlobalScope {
    static public Object checkTimespan;
    static public Object updateTimespan;
    static public Object virusThreshold;
    static public Object thresholdCritical;
    static public Object Args;
    static public Object enumArgs;
    static public Object arg;
    static public Object Today;
    static public Object objWMIService;
    static public Object servItems;
    static public Object tmService;
    static public Object ServiceLookupError;
    static public Object AgentLookupError;
    static public Object currentDefinitions;
    static public Object updateScanStart;
    static public Object updateQuery;
    static public Object updateScanStartString;
    static public Object updateItems;
    static public Object updateEnum;
    static public Object updateItem;
    static public Object logScanStart;
    static public Object logQuery;
    static public Object logScanStartString;
    static public Object logItems;
    static public Object logEnum;
    static public Object scannedFiles;
    static public Object scanFailedFiles;
    static public Object infectedFiles;
    static public Object firstSummary;
    static public Object res;
    static public Object ScanSummaryError;
    internal static RegExpObject PatternUpdateRegex;
    internal static RegExpObject ScanSummaryRegex;

    public VirusScanCheck(GlobalScope parent) : base(parent, parent.engine) {
    }

    /// <summary>
    /// Invokes a named method on a COM or JScript value by late binding. The target is first
    /// converted to an object through the engine.
    /// </summary>
    private Object CallMethod(Object target, String name, params Object[] args) {
        LateBinding binding = new LateBinding(name);
        binding.obj = Convert.ToObject(target, engine);
        return binding.Call(args, false, false, engine);
    }

    /// <summary>
    /// Reads a named property by late binding. GetNonMissingValue returns the property's value
    /// rather than a missing marker.
    /// </summary>
    private Object GetProperty(Object target, String name) {
        LateBinding binding = new LateBinding(name);
        binding.obj = Convert.ToObject(target, engine);
        return binding.GetNonMissingValue();
    }

    /// <summary>
    /// Indexes a value such as a match array by calling it with the index. The default this object
    /// comes from the scope on top of the engine's script object stack.
    /// </summary>
    private Object GetIndex(Object array, int index) {
        Object thisObject = ((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject();
        return LateBinding.CallValue(thisObject, array, new Object[] {index}, false, true, engine);
    }

    /// <summary>
    /// Builds the WMI datetime text used in TimeGenerated comparisons. getMonth is zero-based, so
    /// month index 2 becomes 3 and is written as "03". Each field is zero-padded to two digits, and
    /// a fixed zero-seconds suffix is appended.
    /// </summary>
    private String FormatWmiDate(Object date) {
        Plus plus = new Plus();
        Object[] parts = new Object[5];
        parts[0] = CallMethod(date, "getYear");
        parts[1] = plus.EvaluatePlus(CallMethod(date, "getMonth"), 1);
        parts[2] = CallMethod(date, "getDate");
        parts[3] = CallMethod(date, "getHours");
        parts[4] = CallMethod(date, "getMinutes");
        return String.Format("{0}{1,2:00}{2,2:00}{3,2:00}{4,2:00}", parts) + "00.00000000";
    }

    /// <summary>
    /// All results end the process through Environment.Exit, so the final return is never reached
    /// along the shown paths.
    /// </summary>
    public Object Run() {
        Import.JScriptImport("System", engine);
        Equality argEquals = new Equality((int) JSToken.Equal);
        Equality stateCheck = new Equality((int) JSToken.NotEqual);
        NumericBinary minus = new NumericBinary((int) JSToken.Minus);
        Relational greaterThan = new Relational((int) JSToken.GreaterThan);
        if (PatternUpdateRegex == null) PatternUpdateRegex = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct(("Pattern Update Success: virus pattern"), false, false, false);
        // The pattern spans three lines after the SCAN task line. Its three capture groups are the
        // scanned, unable-to-scan and infected counts that GetIndex reads back as items 1 to 3.
        if (ScanSummaryRegex == null) ScanSummaryRegex = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct(("Task \\\"SCAN\\\".*\\n.*?(\\d+) files scanned successfully.*\\n.*?(\\d+) files unable.*\\n.*?(\\d+) infected files"), true, false, false);
        // Defaults, in days and files: scan summaries within 7 days, updates within 2 days, and
        // any infection above 0 files triggers an alert.
        checkTimespan = 7.0;
        updateTimespan = 2.0;
        virusThreshold = 0.0;
        thresholdCritical = (false);
        Args = System.Environment.GetCommandLineArgs();
        enumArgs = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new Object[] {Args});
        // The first command-line item is the program itself, so it is skipped before the loop
        // starts.
        CallMethod(enumArgs, "moveNext");
        while (! Convert.ToBoolean(CallMethod(enumArgs, "atEnd"), true)) {
            arg = CallMethod(enumArgs, "item");
            // A flag that takes a value advances the enumerator once more to read that value. The
            // moveNext at the end of the loop then steps past it.
            if (argEquals.EvaluateEquality(arg, ("-t"))) {
                CallMethod(enumArgs, "moveNext");
                checkTimespan = CallMethod(enumArgs, "item");
            }
            if (argEquals.EvaluateEquality(arg, ("-u"))) {
                CallMethod(enumArgs, "moveNext");
                updateTimespan = CallMethod(enumArgs, "item");
            }
            if (argEquals.EvaluateEquality(arg, ("-v"))) {
                CallMethod(enumArgs, "moveNext");
                virusThreshold = Convert.ToNumber(CallMethod(enumArgs, "item"));
            }
            if (argEquals.EvaluateEquality(arg, ("-c"))) {
                thresholdCritical = (true);
            }
            CallMethod(enumArgs, "moveNext");
        }
        Today = Microsoft.JScript.GlobalObject.Date.CreateInstance();
        objWMIService = Microsoft.JScript.GlobalObject.GetObject(("winmgmts:{impersonationLevel=impersonate}\\\\.\\root\\CIMV2"), 
            Microsoft.JScript.Missing.Value);
        // Looks up the main service by name. A state other than "Running" is critical.
        servItems = CallMethod(objWMIService, "ExecQuery", "SELECT * FROM Win32_Service WHERE Name = \"SpntSvc\"");
        try {
            EnumeratorObject services = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new Object[] {servItems});
            tmService = CallMethod(services, "item");
            if (stateCheck.EvaluateEquality(GetProperty(tmService, "State"), ("Running"))) {
                ScriptStream.WriteLine(("CRITICAL: Trend Micro ServerProtect service not running!"));
                System.Environment.Exit(2);
            }
        } catch (System.Exception exception) {
            ServiceLookupError = (Try.JScriptExceptionValue(exception, engine));
            ScriptStream.WriteLine(("CRITICAL: Trend Micro ServerProtect service not installed!"));
            System.Environment.Exit(2);
        }
        servItems = CallMethod(objWMIService, "ExecQuery", "SELECT * FROM Win32_Service WHERE Name = \"EarthAgent\"");
        try {
            EnumeratorObject services = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new Object[] {servItems});
            tmService = CallMethod(services, "item");
            if (stateCheck.EvaluateEquality(GetProperty(tmService, "State"), ("Running"))) {
                ScriptStream.WriteLine(("CRITICAL: Trend Micro ServerProtect Agent service not running!"));
                System.Environment.Exit(2);
            }
        } catch (System.Exception exception) {
            AgentLookupError = (Try.JScriptExceptionValue(exception, engine));
            ScriptStream.WriteLine(("CRITICAL: Trend Micro ServerProtect Agent service not installed!"));
            System.Environment.Exit(2);
        }
        currentDefinitions = (false);
        updateScanStart = Microsoft.JScript.GlobalObject.Date.CreateInstance();
        // The cutoff date is today's day-of-month minus the span. JavaScript Date rolls values
        // that fall below 1 back into the previous month: on the 1st with a 2-day span,
        // setDate(-1) lands two days into the prior month.
        CallMethod(updateScanStart, "setDate", minus.EvaluateNumericBinary(CallMethod(Today, "getDate"), updateTimespan));
        updateQuery = ("SELECT * FROM Win32_NTLogEvent WHERE EventType <= 3 AND LogFile = \"Application\" AND SourceName = \"SpntLog\" AND "
             + "EventCode = 2 AND CategoryString = \"Update\"");
        updateScanStartString = FormatWmiDate(updateScanStart);
        // Appends the cutoff so that only events generated on or after it are returned.
        updateQuery = Plus.DoOp(Convert.ToString(updateQuery, true), (" AND TimeGenerated >= \"" + Convert.ToString(updateScanStartString, 
            true) + "\""));
        updateItems = CallMethod(objWMIService, "ExecQuery", updateQuery);
        updateEnum = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new Object[] {updateItems});
        // The definitions count as current if any message in the window matches the update-success
        // pattern.
        while (! Convert.ToBoolean(CallMethod(updateEnum, "atEnd"), true)) {
            updateItem = CallMethod(updateEnum, "item");
            if (Convert.ToBoolean(CallMethod(GetProperty(updateItem, "Message"), "match", PatternUpdateRegex), true)) {
                currentDefinitions = (true);
            }
            CallMethod(updateEnum, "moveNext");
        }
        if (! Convert.ToBoolean(currentDefinitions, true)) {
            ScriptStream.WriteLine(("CRITICAL: Virus definitions have not been updated."));
            System.Environment.Exit(2);
        }
        logScanStart = Microsoft.JScript.GlobalObject.Date.CreateInstance();
        // Same day arithmetic as the update window, using the -t span instead.
        CallMethod(logScanStart, "setDate", minus.EvaluateNumericBinary(CallMethod(Today, "getDate"), checkTimespan));
        logQuery = ("SELECT * FROM Win32_NTLogEvent WHERE EventType <= 3 AND LogFile = \"Application\" AND SourceName = \"SpntLog\" AND "
             + "EventCode = 18 AND CategoryString = \"Scan Summary\"");
        logScanStartString = FormatWmiDate(logScanStart);
        logQuery = Plus.DoOp(Convert.ToString(logQuery, true), (" AND TimeGenerated >= \"" + Convert.ToString(logScanStartString, 
            true) + "\""));
        logItems = CallMethod(objWMIService, "ExecQuery", logQuery);
        logEnum = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new Object[] {logItems});
        // Placeholders kept until the summary is parsed.
        scannedFiles = (-1);
        scanFailedFiles = (-1);
        infectedFiles = (-1);
        try {
            // Only the first event the enumerator yields is parsed.
            firstSummary = CallMethod(logEnum, "item");
            res = CallMethod(GetProperty(firstSummary, "Message"), "match", ScanSummaryRegex);
            // A message that does not match the expected layout is unknown rather than critical.
            if (! Convert.ToBoolean(res, true)) {
                ScriptStream.WriteLine(("UNKNOWN: Failed to parse Scan summary. Check Logging format"));
                System.Environment.Exit(3);
            }
            // Match groups 1 to 3 hold scanned, failed and infected counts as strings. The
            // relational comparisons below convert them to numbers.
            scannedFiles = GetIndex(res, 1);
            scanFailedFiles = GetIndex(res, 2);
            infectedFiles = GetIndex(res, 3);
        } catch (System.Exception exception) {
            ScanSummaryError = (Try.JScriptExceptionValue(exception, engine));
            ScriptStream.WriteLine(Convert.ToString(ScanSummaryError, true));
            ScriptStream.WriteLine(("CRITICAL: No scan found in last " + Convert.ToString(checkTimespan, true) + (" days")));
            System.Environment.Exit(2);
        }
        // Performance data is added to every status line after a " | " separator.
        String perfData = "scanned=" + Convert.ToString(scannedFiles, true) + ", scanFailed=" + Convert.ToString(scanFailedFiles, true) + ", infected=" + Convert.ToString(infectedFiles, true);
        // Any file that could not be scanned is critical, whatever the infection count.
        if (greaterThan.EvaluateRelational(scanFailedFiles, 0) > 0) {
            ScriptStream.WriteLine(("CRITICAL: Failed to scan " + Convert.ToString(scanFailedFiles, true) + " | " + perfData));
            System.Environment.Exit(2);
        } else if (Convert.ToBoolean(thresholdCritical, true) && greaterThan.EvaluateRelational(infectedFiles, virusThreshold) > 0) {
            ScriptStream.WriteLine(("CRITICAL: More than " + Convert.ToString(virusThreshold, true) + " infected files found in last scan | " + perfData));
            System.Environment.Exit(2);
        } else if (greaterThan.EvaluateRelational(infectedFiles, virusThreshold) > 0) {
            ScriptStream.WriteLine(("WARNING: More than " + Convert.ToString(virusThreshold, true) + " infected files found in last scan | " + perfData));
            System.Environment.Exit(1);
        } else {
            ScriptStream.WriteLine("OK: Virus scanning running | " + perfData);
            System.Environment.Exit(0);
        }
        return null;
    }

}
