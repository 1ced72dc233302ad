/// <summary>
/// Runs a monitoring check on a Windows antivirus service and reports OK, WARNING or CRITICAL
/// through its output and exit code 0, 1 or 2. RunCheck reads optional -v, -t and -u values from
/// the command line and asks WMI whether the named service is running. It then finds the update log
/// through a registry path and takes the timestamp of its last matching line. Finally it counts
/// application event log entries that mention a virus since a cutoff date. All state lives in
/// public static fields, and every COM or script call goes through the late-bound CallMethod and
/// GetProperty helpers.
/// </summary>
public class OfficeScanMonitor : Microsoft.JScript.GlobalScope
{
    public static object virusInLastDays;
    public static object virusThreshold;
    public static object maxUpdateDays;
    public static object Args;
    public static object enumArgs;
    public static object arg;
    public static object Today;
    public static object objWMIService;
    public static object servItems;
    public static object tmService;
    public static object LastError;
    public static object definitionsCurrent;
    public static object Shell;
    public static object InstallKey;
    public static object OfficeScanPath;
    public static object UpdateLogPath;
    public static object fso;
    public static object updateLogFile;
    public static object updateLog;
    public static object lastUpdate;
    public static object line;
    public static object res;
    public static object lastUpdateDate;
    public static object needUpdateAfter;
    public static object logScanStart;
    public static object logQuery;
    public static object logScanStartString;
    public static object logItems;
    public static object logEnum;
    public static object virusCount;
    public static object logItem;
    internal static Microsoft.JScript.RegExpObject UpdateLogPattern;
    internal static Microsoft.JScript.RegExpObject VirusPattern;

    /// <summary>
    /// The monitor shares the engine of the global scope it is built from, which the late-bound
    /// helpers below pass to every call.
    /// </summary>
    public OfficeScanMonitor(Microsoft.JScript.GlobalScope parent) : base(parent, parent.engine)
    {
    }

    /// <summary>
    /// Invokes a method by name at run time. Convert.ToObject wraps primitives, so a plain string
    /// such as a log line gets script string methods like match and substr.
    /// </summary>
    private object CallMethod(object target, string name, params object[] arguments)
    {
        Microsoft.JScript.LateBinding binding = new Microsoft.JScript.LateBinding(name);
        binding.obj = Microsoft.JScript.Convert.ToObject(target, engine);
        return binding.Call(arguments, false, false, engine);
    }

    /// <summary>
    /// Reads a property by name at run time, as CallMethod does for methods, using the same
    /// wrapping of the target.
    /// </summary>
    private object GetProperty(object target, string name)
    {
        Microsoft.JScript.LateBinding binding = new Microsoft.JScript.LateBinding(name);
        binding.obj = Microsoft.JScript.Convert.ToObject(target, engine);
        return binding.GetNonMissingValue();
    }

    public object RunCheck()
    {
        Microsoft.JScript.Import.JScriptImport("System", engine);
        // The patterns are static and built once, so later calls to RunCheck reuse them. The true
        // flag passed to Construct makes matching ignore case.
        if (UpdateLogPattern == null)
            UpdateLogPattern = (Microsoft.JScript.RegExpObject)engine.GetOriginalRegExpConstructor().Construct("^([0-9]+),2,1,1,(.*)$", true, false, false);
        if (VirusPattern == null)
            VirusPattern = (Microsoft.JScript.RegExpObject)engine.GetOriginalRegExpConstructor().Construct("virus", true, false, false);

        // Defaults: look back 10 days for infections, warn above 0 matches, and require an update
        // within 8 days.
        virusInLastDays = 10;
        virusThreshold = 0;
        maxUpdateDays = 8;
        Args = System.Environment.GetCommandLineArgs();
        enumArgs = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new object[] {Args});
        // GetCommandLineArgs puts the program path first, and the enumerator starts on that item,
        // so this skips it.
        CallMethod(enumArgs, "moveNext");
        while (!Microsoft.JScript.Convert.ToBoolean(CallMethod(enumArgs, "atEnd"), true))
        {
            arg = CallMethod(enumArgs, "item");
            // Each flag branch advances the enumerator to the value and keeps it as a string.
            // ToNumber converts it later, where it is compared or used in date arithmetic.
            if (Microsoft.JScript.Equality.JScriptEquals(arg, "-v"))
            {
                CallMethod(enumArgs, "moveNext");
                virusInLastDays = CallMethod(enumArgs, "item");
            }

            if (Microsoft.JScript.Equality.JScriptEquals(arg, "-t"))
            {
                CallMethod(enumArgs, "moveNext");
                virusThreshold = CallMethod(enumArgs, "item");
            }

            if (Microsoft.JScript.Equality.JScriptEquals(arg, "-u"))
            {
                CallMethod(enumArgs, "moveNext");
                maxUpdateDays = CallMethod(enumArgs, "item");
            }

            // Advances past the current item. After a flag, that item is the flag's value, so flag
            // and value are consumed together.
            CallMethod(enumArgs, "moveNext");
        }

        Today = Microsoft.JScript.GlobalObject.Date.CreateInstance(new object[0]);
        objWMIService = Microsoft.JScript.GlobalObject.GetObject("winmgmts:{impersonationLevel=impersonate}\\\\.\\root\\CIMV2", Microsoft.JScript.Missing.Value);
        servItems = CallMethod(objWMIService, "ExecQuery", "SELECT * FROM Win32_Service WHERE Name = \"TMiCRCScanService\"");
        try
        {
            // A new enumerator starts on the first result, so item returns the first matching
            // service without a moveNext. Any exception from reading it or its State lands in the
            // catch below.
            Microsoft.JScript.EnumeratorObject serviceEnum = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new object[] {servItems});
            tmService = CallMethod(serviceEnum, "item");
            if (!Microsoft.JScript.Equality.JScriptEquals(GetProperty(tmService, "State"), "Running"))
            {
                Microsoft.JScript.ScriptStream.WriteLine("CRITICAL: Trend Micro Office Scan service not running!");
                System.Environment.Exit(2);
            }
        }
        catch (System.Exception ex)
        {
            LastError = Microsoft.JScript.Try.JScriptExceptionValue(ex, engine);
            Microsoft.JScript.ScriptStream.WriteLine("CRITICAL: Trend Micro Office Scan service not installed!");
            System.Environment.Exit(2);
        }

        definitionsCurrent = false;
        Shell = Microsoft.JScript.GlobalObject.ActiveXObject.CreateInstance(new object[] {"WScript.Shell"});
        InstallKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\TrendMicro\\OfficeScan\\service\\Information\\Local_Path";
        // The registry value holds the install folder, and the update log sits in its Log
        // subfolder.
        OfficeScanPath = CallMethod(Shell, "RegRead", InstallKey);
        UpdateLogPath = Microsoft.JScript.Convert.ToString(OfficeScanPath, true) + "\\Log\\update.log";
        fso = Microsoft.JScript.GlobalObject.ActiveXObject.CreateInstance(new object[] {"Scripting.FileSystemObject"});
        updateLogFile = CallMethod(fso, "getFile", UpdateLogPath);
        // The arguments 1 and 0 open the file for reading as ASCII text.
        updateLog = CallMethod(updateLogFile, "openAsTextStream", 1, 0);
        lastUpdate = "0";
        // Every matching line overwrites lastUpdate, so the timestamp of the last such line in the
        // file is kept.
        while (!Microsoft.JScript.Convert.ToBoolean(GetProperty(updateLog, "AtEndOfStream"), true))
        {
            line = CallMethod(updateLog, "ReadLine");
            res = CallMethod(line, "match", UpdateLogPattern);
            if (Microsoft.JScript.Convert.ToBoolean(res, true))
            {
                // Index 1 of the match result is the first capture group, the leading run of
                // digits.
                lastUpdate = Microsoft.JScript.LateBinding.CallValue(((Microsoft.JScript.IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), res, new object[] {1}, false, true, engine);
            }
        }

        CallMethod(updateLog, "Close");

        // The update log stamp is read as yyyyMMddHHmm. For "202403051430" the result is year
        // 2024, month 3-1=2 (March, since JScript months start at zero), day 5, 14:30. If no line
        // matched, lastUpdate stays "0", a date in 1899, so the definitions count as out of date.
        lastUpdateDate = Microsoft.JScript.GlobalObject.Date.CreateInstance(new object[]
        {
            CallMethod(lastUpdate, "substr", 0, 4),
            Microsoft.JScript.Convert.ToNumber(CallMethod(lastUpdate, "substr", 4, 2)) - 1,
            CallMethod(lastUpdate, "substr", 6, 2),
            CallMethod(lastUpdate, "substr", 8, 2),
            CallMethod(lastUpdate, "substr", 10, 2)
        });
        needUpdateAfter = Microsoft.JScript.GlobalObject.Date.CreateInstance(new object[0]);
        // setDate rolls negative or zero days back into earlier months. On March 3 with -u 8,
        // setDate(-5) gives February 23 in a non-leap year, at the current time of day.
        CallMethod(needUpdateAfter, "setDate", Microsoft.JScript.Convert.ToNumber(CallMethod(Today, "getDate")) - Microsoft.JScript.Convert.ToNumber(maxUpdateDays));
        // Strictly greater, so an update stamped exactly at the cutoff still counts as out of
        // date.
        if (Microsoft.JScript.Convert.ToNumber(lastUpdateDate) > Microsoft.JScript.Convert.ToNumber(needUpdateAfter))
            definitionsCurrent = true;

        logScanStart = Microsoft.JScript.GlobalObject.Date.CreateInstance(new object[0]);
        // The log cutoff is built the same way as needUpdateAfter, going back virusInLastDays
        // days.
        CallMethod(logScanStart, "setDate", Microsoft.JScript.Convert.ToNumber(CallMethod(Today, "getDate")) - Microsoft.JScript.Convert.ToNumber(virusInLastDays));
        logQuery = "SELECT * FROM Win32_NTLogEvent WHERE EventType = 2 AND LogFile = \"Application\" AND SourceName = \"Trend Micro OfficeScan Server\"";
        // The format pads month, day, hour and minute to two digits. getMonth counts from zero, so
        // March becomes 2+1, written "03". Zero seconds and fraction are appended so the string
        // can be compared against TimeGenerated in the query.
        logScanStartString = string.Format("{0}{1,2:00}{2,2:00}{3,2:00}{4,2:00}",
            CallMethod(logScanStart, "getYear"),
            Microsoft.JScript.Convert.ToNumber(CallMethod(logScanStart, "getMonth")) + 1,
            CallMethod(logScanStart, "getDate"),
            CallMethod(logScanStart, "getHours"),
            CallMethod(logScanStart, "getMinutes")) + "00.00000000";
        logQuery = Microsoft.JScript.Convert.ToString(logQuery, true) + " AND TimeGenerated >= \"" + Microsoft.JScript.Convert.ToString(logScanStartString, true) + "\"";
        logItems = CallMethod(objWMIService, "ExecQuery", logQuery);
        logEnum = Microsoft.JScript.GlobalObject.Enumerator.CreateInstance(new object[] {logItems});
        virusCount = 0;
        while (!Microsoft.JScript.Convert.ToBoolean(CallMethod(logEnum, "atEnd"), true))
        {
            logItem = CallMethod(logEnum, "item");
            // Only entries whose Message contains "virus" are counted. Other entries returned by
            // the query are skipped.
            if (Microsoft.JScript.Convert.ToBoolean(CallMethod(GetProperty(logItem, "Message"), "match", VirusPattern), true))
            {
                virusCount = Microsoft.JScript.Convert.ToNumber(virusCount) + 1;
            }

            CallMethod(logEnum, "moveNext");
        }

        // Out-of-date definitions take priority and are reported as critical even when infections
        // were found. The infection count is checked only when definitions are current.
        if (!Microsoft.JScript.Convert.ToBoolean(definitionsCurrent, true))
        {
            Microsoft.JScript.ScriptStream.WriteLine(string.Format("CRITICAL: Virus definitions are older than {0} days | infections={1}", maxUpdateDays, virusCount));
            System.Environment.Exit(2);
        }
        else if (Microsoft.JScript.Convert.ToNumber(virusCount) > Microsoft.JScript.Convert.ToNumber(virusThreshold))
        {
            Microsoft.JScript.ScriptStream.WriteLine(string.Format("WARNING: More than {0} virus infections in last {1} days | infections={2}", virusThreshold, virusInLastDays, virusCount));
            System.Environment.Exit(1);
        }
        else
        {
            Microsoft.JScript.ScriptStream.WriteLine(string.Format("OK: No problems found | infections={0}", virusCount));
            System.Environment.Exit(0);
        }

        return null;
    }
}

/// <summary>
/// Creates a JScript engine with its global scope, pushes the monitor as the current script object,
/// and runs the check, which ends the process itself.
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        Microsoft.JScript.GlobalScope globalScope = Microsoft.JScript.Vsa.VsaEngine.CreateEngineAndGetGlobalScope(true, new string[] {"mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", "System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"});
        OfficeScanMonitor monitor = new OfficeScanMonitor(globalScope);
        // The push must come before RunCheck, since the update log parsing reads the top of this
        // stack to get a this object.
        globalScope.engine.PushScriptObject(monitor);
        monitor.RunCheck();
        globalScope.engine.PopScriptObject();
    }
}
