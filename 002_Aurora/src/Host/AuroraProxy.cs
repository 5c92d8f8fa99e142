/*
 * Runs one Aurora job behind a remotable object and turns the native callbacks into state that a
 * polling host can read. The constructor points every entry of the callback table at a method
 * here. Execute or Validate registers a native user and starts the job, and the native side then
 * reports errors, log lines, progress, argument requests and calculated XML through those
 * callbacks. The host reads progress, stage, drained logs and errors, and blocks in
 * WaitForActions, which wakes on the manual-reset event that most callbacks set. EndExecution
 * waits briefly for the host to confirm it took the tables, then disposes the AuroraUser, which
 * unregisters the native user and signals the static finished event.
 */
using Aurora.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Security.Permissions;
using System.Text;
using System.Threading;

namespace Aurora.Host
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain reach this one
    /// instance by reference. InitializeLifetimeService makes its lease non-expiring.
    /// </summary>
    public sealed class AuroraProxy : MarshalByRefObject, IAuroraProxy, IDisposable
    {
        /// <summary>
        /// Scale used whenever a stage starts or ends, so the bar then runs from 0 to 100.
        /// </summary>
        private const int UiProgressMaximum = 100;
        /// <summary>
        /// A totalSize equal to this value means the call carries a stage code in its position
        /// argument, not real progress.
        /// </summary>
        private const uint NativeProgressStageMarker = uint.MaxValue;
        /// <summary>
        /// Stage codes carried in the position argument next to the marker.
        /// ApplyNativeProgressStage shows any code other than 1 to 4 as "Running Aurora".
        /// </summary>
        private const uint NativeProgressStageCountingTables = 1;
        private const uint NativeProgressStageWritingCountedTables = 2;
        private const uint NativeProgressStageCalculatingTableResults = 3;
        private const uint NativeProgressStageTransferringCalculatedTables = 4;

        private readonly AuroraCallback __callBack;
        private AuroraUser __user;
        /// <summary>
        /// Starts signaled, so the first WaitForActions returns at once. Callbacks set it and
        /// WaitForActions resets it after each wait.
        /// </summary>
        private ManualResetEvent __actionsEvent;

        private string __guid = string.Empty;
        private bool __popupErrors = true;
        /// <summary>
        /// LogCom keeps messages whose level is at most this value. With the default of 6, a level
        /// 6 message is queued and a level 7 message is dropped.
        /// </summary>
        private int __logLevel = 6;

        /// <summary>
        /// Both queues are locked on themselves and emptied by the Errors and Logs getters.
        /// </summary>
        private readonly List<string> __errors = new List<string>();
        private readonly List<string> __logInfo = new List<string>();
        /// <summary>
        /// Entries are file paths to persisted tables, or the raw XML itself when writing a file
        /// failed.
        /// </summary>
        private readonly List<string> __calculatedXmlList = new List<string>();
        /// <summary>
        /// Guards both the table list and the directory path, so clearing and appending never
        /// interleave.
        /// </summary>
        private readonly object _calculatedTablesSyncRoot = new object();
        /// <summary>
        /// Empty means no table directory exists yet for the current run.
        /// </summary>
        private string _calculatedTablesDirectory = string.Empty;

        // references to Execution State
        private bool __isRunning;
        /// <summary>
        /// Written by the callbacks and read by the host through properties without locking.
        /// </summary>
        private int __progressPosition;
        private int __progressEnd;
        private int __previousRelativePosition;
        private int __status;
        private bool __executionCompleted;
        private string _progressStage = "Running";

        /// <summary>
        /// Static, so these events are shared by every proxy in the application domain.
        /// AuroraUser.Dispose sets the finished event through SetFinished.
        /// </summary>
        private static ManualResetEvent _finishedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Reset at the start of each operation. SetTablesReceived, Error, CancelJob, Dispose and
        /// the validation-only end of EndExecution all set it.
        /// </summary>
        private static ManualResetEvent _tablesReceivedEvent = new ManualResetEvent(false);

        /// <summary>
        /// The argument handshake: GetArgument resets and waits on this event, and SetArgumentValue
        /// or CancelJob sets it.
        /// </summary>
        private ManualResetEvent _argumentEvent;
        private string _argument;
        /// <summary>
        /// -1 means no argument request is pending; GetArgument stores the requested index here
        /// while it waits.
        /// </summary>
        private int _argumentIndex;

        private bool _showScriptLines;
        private bool _showPrint;
        private bool _infoSeen;
        /// <summary>
        /// _showInfo decides whether "[INFO]" lines are queued. _infoSeen records that such a line
        /// arrived even when it was hidden.
        /// </summary>
        private bool _showInfo;
        private bool _validationOnly;
        private int _processID;
        /// <summary>
        /// Tried before the IPC bridge in ExecuteVariables.
        /// </summary>
        private Func<string, string> _variableResolver;
        /// <summary>
        /// Restarted for each operation. Its elapsed milliseconds form the second column of each
        /// trace line.
        /// </summary>
        private Stopwatch _executionTraceStopwatch;
        /// <summary>
        /// Counts StartProgress calls since the current operation started.
        /// </summary>
        private int _progressSessionIndex;

        #region IAuroraProxy Members

        /// <summary>
        /// The run-state properties below give the host a polled view of values that the callbacks
        /// update.
        /// </summary>
        public bool IsRunning => __isRunning;

        public int ProgressPosition => __progressPosition;

        public int ProgressEnd => __progressEnd;

        public string ProgressStage => _progressStage;

        public int Status => __status;

        public bool ExecutionCompleted => __executionCompleted;

        public int ProcessId
        {
            get => _processID;
            set => _processID = value;
        }

        public string Guid
        {
            get => __guid;
            set => __guid = value;
        }
		
        public bool PopupErrors
        {
            get => __popupErrors;
            set => __popupErrors = value;
        }

        public int LogLevel
        {
            get => __logLevel;
            set => __logLevel = value;
        }

        public bool ShowScriptLines
        {
            get => _showScriptLines;
            set => _showScriptLines = value;
        }

        public bool ShowPrint
        {
            get => _showPrint;
            set => _showPrint = value;
        }

        /// <summary>
        /// Returns a snapshot and empties the queue in one locked step, so no line is returned
        /// twice. Returns null rather than an empty list when nothing is queued. Lines come newest
        /// first because AddLogLine inserts at index 0.
        /// </summary>
        public ICollection<string> Logs
        {
            get
            {
                List<string> log = null;
                lock (__logInfo) {
                    if (__logInfo.Count > 0) {
                        log = new List<string>(__logInfo.ToArray());
                        __logInfo.Clear();
                    }
                }
                return log;
            }
        }

        /// <summary>
        /// Drains the error queue like Logs does, returning null when it is empty. Errors keep the
        /// order in which they were added.
        /// </summary>
        public ICollection<string> Errors
        {
            get
            {
                List<string> errors = null;
                lock (__errors) {
                    if(__errors.Count > 0) {
                        errors = new List<string>(__errors.ToArray());
                        __errors.Clear();
                    }
                }
                return errors;
            }
        }

        /// <summary>
        /// Returns a copy without draining it, so repeated reads see the same entries until the
        /// next operation clears them.
        /// </summary>
        public IList<string> CalculatedXmlList
        {
            get
            {
                lock (_calculatedTablesSyncRoot) {
                    return new List<string>(__calculatedXmlList);
                }
            }
        }

        /// <summary>
        /// When set, ExecuteVariables returns this delegate's result and never builds the remoting
        /// bridge.
        /// </summary>
        internal Func<string, string> VariableResolver
        {
            get => _variableResolver;
            set => _variableResolver = value;
        }

        #endregion

        /// <summary>
        /// Binds each callback slot to an instance method before any AuroraUser registers the
        /// table. Starting the argument index at -1 means no request is pending.
        /// </summary>
        public AuroraProxy()
        {
            __callBack = new AuroraCallback();
            __callBack.AuroraError = Error;
            __callBack.AuroraLogCom = LogCom;
            __callBack.AuroraLogline = Log;
            __callBack.AuroraPage = Page;
            __callBack.AuroraLine = Line;
            __callBack.AuroraPrint = Print;
            __callBack.AuroraSProgress = StartProgress;
			__callBack.AuroraNProgress = NotifyProgress;
			__callBack.AuroraEProgress = EndProgress;
			__callBack.AuroraGetArg = GetArgument;
			__callBack.AuroraEExecution = EndExecution;
			__callBack.AuroraXMLP = ParseXml;
			__callBack.AuroraXMLV = XmlVariables;
			__callBack.AuroraXMLO = XmlOutput;
            __callBack.AuroraExecVars = ExecuteVariables;
			__actionsEvent = new ManualResetEvent(true);
			_argumentEvent = new ManualResetEvent(false);
			_argumentIndex = -1;
			_argument = string.Empty;
		}

		#region AuroraVampCallback PassThrough methods

        /// <summary>
        /// Queues the error and wakes both waits, so neither EndExecution nor the host loop stalls
        /// after a failure. If a native user exists, it also cancels the job.
        /// </summary>
        public void Error([MarshalAs(UnmanagedType.LPWStr)] string reportedError)
        {
            AppendExecutionTrace(string.Format(
                CultureInfo.InvariantCulture,
                "Error callback received. userId={0}, message={1}",
                __user != null ? __user.UserId.ToString(CultureInfo.InvariantCulture) : "null",
                reportedError ?? string.Empty));
            lock (__errors) {
                __errors.Add(reportedError);
            }
            _tablesReceivedEvent.Set();
            __actionsEvent.Set();

            if (__user != null) {
                AppendExecutionTrace(string.Format(
                    CultureInfo.InvariantCulture,
                    "Error callback is canceling Aurora job for userId={0}.",
                    __user.UserId));
                AuroraIntegration.CancelJob(__user.UserId);
            }
        }

        /// <summary>
        /// Queues a message only when level is at most LogLevel, as in level &lt; LogLevel + 1.
        /// </summary>
        public void LogCom(int level, [MarshalAs(UnmanagedType.LPWStr)] string log)
        {
            if (level < __logLevel + 1) {
                AddLogLine(log);
            }
        }

        /// <summary>
        /// Queues the script line only when ShowScriptLines is set. The level, fileType and file
        /// arguments are not used.
        /// </summary>
        public void Log(int level, string logLine, int fileType, string file)
        {
            if (_showScriptLines) {
                AddLogLine(logLine);
            }
        }

        /// <summary>
        /// size is a count of UTF-16 characters, not bytes: a size of 5 reads 5 characters, which
        /// is 10 bytes. Text is queued only when ShowPrint is set.
        /// </summary>
        public void Print([MarshalAs(UnmanagedType.I4)] int size, IntPtr data)
        {
            if (_showPrint) {
                AddLogLine(Marshal.PtrToStringUni(data, size));
            }
        }

        /// <summary>
        /// Page breaks are ignored.
        /// </summary>
        public void Page() { }

        /// <summary>
        /// Puts one "\n" entry at the front of the log per requested line. Zero or a negative count
        /// adds nothing, but the actions event is still signaled.
        /// </summary>
        public void Line([MarshalAs(UnmanagedType.I4)] int numberOfLines)
        {
            lock (__logInfo) {
                for (int i = 0; i < numberOfLines; i++) {
                    __logInfo.Insert(0, "\n");
                }
            }
            __actionsEvent.Set();
        }

        /// <summary>
        /// Resets the bar to 0 of 100 and picks the stage label by whether the run is validation
        /// only.
        /// </summary>
        public void StartProgress()
        {
            _progressSessionIndex++;
            __progressPosition = 0;
            __progressEnd = UiProgressMaximum;
            // -1 differs from every percentage from 0 to 100, so the next NotifyProgress always
            // signals the host.
            __previousRelativePosition = -1;
            _progressStage = _validationOnly ? "Validating VAR and JOB" : "Running Aurora";
            __actionsEvent.Set();
        }

        /// <summary>
        /// Maps a native stage code to a label and restarts the bar at 0 of 100 for that stage.
        /// </summary>
        private void ApplyNativeProgressStage(uint stageCode)
        {
            string stage;
            switch (stageCode) {
                case NativeProgressStageCountingTables:
                    stage = "Counting tables";
                    break;
                case NativeProgressStageWritingCountedTables:
                    stage = "Writing counted table data";
                    break;
                case NativeProgressStageCalculatingTableResults:
                    stage = "Calculating table results";
                    break;
                case NativeProgressStageTransferringCalculatedTables:
                    stage = "Transferring calculated tables";
                    break;
                default:
                    stage = "Running Aurora";
                    break;
            }

            _progressStage = stage;
            __progressPosition = 0;
            __progressEnd = UiProgressMaximum;
            __previousRelativePosition = -1;
            __actionsEvent.Set();
        }

        /// <summary>
        /// Converts native progress into a position and end the UI can show. It signals the host
        /// only when the whole-number percentage changes.
        /// </summary>
        public void NotifyProgress(
            [MarshalAs(UnmanagedType.U4)] int position,
            [MarshalAs(UnmanagedType.U4)] int previousPosition,
            [MarshalAs(UnmanagedType.U4)] int totalSize)
        {
            // Reads the signed arguments as unsigned, so native values above int.MaxValue stay
            // positive: -1 becomes uint.MaxValue, the stage marker.
            uint nativePosition = unchecked((uint)position);
            uint nativeTotal = unchecked((uint)totalSize);

            if (nativeTotal == NativeProgressStageMarker) {
                // This is not actual progress; it is the live AuroraVamp stage marker.
                ApplyNativeProgressStage(nativePosition);
                return;
            }

            int progressEnd;
            int progressPosition;

            // A zero total shows an empty bar of 100 and avoids dividing by zero below.
            if (nativeTotal == 0) {
                progressEnd = UiProgressMaximum;
                progressPosition = 0;
            } else if (nativeTotal <= int.MaxValue) {
                progressEnd = unchecked((int)nativeTotal);
                // A position past the total is clamped to a full bar: position 250 with total 200
                // gives 200 of 200.
                progressPosition = nativePosition > nativeTotal ? progressEnd : unchecked((int)nativePosition);
            } else {
                // AuroraVamp can report unsigned totals larger than the WinForms
                // ProgressBar's signed Maximum. Keep the bar percentage relative instead
                // of letting that out-of-range value throw inside the native COM callback.
                progressEnd = 1000000;
                progressPosition = (int)Math.Min(
                    progressEnd,
                    ((long)nativePosition * progressEnd) / nativeTotal);
            }

            __progressEnd = progressEnd;
            __progressPosition = progressPosition;
            // Whole-number percentage: with total 200, positions 2 and 3 both give 1%, so the
            // second call does not wake the host.
            int relativePosition = progressEnd <= 0
                ? 0
                : (int)Math.Min(100L, (progressPosition * 100L) / progressEnd);

            if (relativePosition != __previousRelativePosition) {
                __previousRelativePosition = relativePosition;
                __actionsEvent.Set();
            }
        }

        /// <summary>
        /// Fills the bar to its current end. An end of zero or less is first replaced by 100, so
        /// the bar still shows as complete.
        /// </summary>
        public void EndProgress()
        {
            if (__progressEnd <= 0) {
                __progressEnd = UiProgressMaximum;
            }
            __progressPosition = __progressEnd;
            __actionsEvent.Set();
        }

        /// <summary>
        /// The native side asks for an argument by index. While running, this publishes the index,
        /// wakes the host, and blocks until SetArgumentValue or CancelJob sets the event.
        /// </summary>
        public string GetArgument([MarshalAs(UnmanagedType.I4)] int argumentIndex)
        {
            if (IsRunning) {
                _argumentEvent.Reset();
                _argumentIndex = argumentIndex;
                __actionsEvent.Set();
                // Waits with no timeout, so only SetArgumentValue or CancelJob can release it.
                _argumentEvent.WaitOne(-1, true);
            }
            // When not running, returns the last supplied value without blocking. After CancelJob
            // this is whatever value was set before.
            return _argument;
        }
		#endregion

		#region AuroraCnt PassThrough methods

        /// <summary>
        /// Starts a full run. Any exception, from registration or from starting the job, is turned
        /// into a finished failed state instead of reaching the caller.
        /// </summary>
        public void Execute(
            string jobData,
            string jobName,
            bool showInfo)
        {
            try
            {
                StartAuroraOperation(
                    showInfo,
                    validationOnly: false,
                    progressStage: "Starting Aurora",
                    operationName: "Execute",
                    jobName: jobName);

                // __user is the one just created by StartAuroraOperation.
                AuroraIntegration.ExecuteJob(__user.UserId, jobData, jobName);
            }
            catch (Exception ex)
            {
                AppendExecutionTrace(string.Format(
                    CultureInfo.InvariantCulture,
                    "Execute failed before Aurora finished starting. {0}",
                    ex));
                lock (__errors)
                {
                    __errors.Add(ex.Message);
                }

                // Status -1 with completion set lets a polling host see the run ended even though
                // EndExecution never ran.
                __status = -1;
                __isRunning = false;
                __executionCompleted = true;
                __actionsEvent.Set();
            }
        }

        /// <summary>
        /// Same flow as Execute, but validation only: info lines are hidden, and EndExecution does
        /// not wait for tables.
        /// </summary>
        public void Validate(string jobData, string jobName)
        {
            try
            {
                StartAuroraOperation(
                    showInfo: false,
                    validationOnly: true,
                    progressStage: "Validating VAR and JOB",
                    operationName: "Validate",
                    jobName: jobName);

                AuroraIntegration.ValidateJob(__user.UserId, jobData, jobName);
            }
            catch (Exception ex)
            {
                AppendExecutionTrace(string.Format(
                    CultureInfo.InvariantCulture,
                    "Validate failed before Aurora finished starting. {0}",
                    ex));
                lock (__errors)
                {
                    __errors.Add(ex.Message);
                }

                __status = -1;
                __isRunning = false;
                __executionCompleted = true;
                __actionsEvent.Set();
            }
        }

        /// <summary>
        /// Resets per-run state before the native job starts. __isRunning is set last, so waits
        /// that depend on it begin only once the user and events are ready.
        /// </summary>
        private void StartAuroraOperation(
            bool showInfo,
            bool validationOnly,
            string progressStage,
            string operationName,
            string jobName)
        {
            _showInfo = showInfo;
            _validationOnly = validationOnly;
            // Removes the previous run's tables and their directory before the new run can add
            // any.
            ClearCalculatedTablesPayload();

            // Registers the callback table with the native side. The returned user id addresses
            // every later AuroraIntegration call for this run.
            __user = new AuroraUser(__callBack);
            _executionTraceStopwatch = Stopwatch.StartNew();
            _progressSessionIndex = 0;
            _progressStage = progressStage;
            __executionCompleted = false;
            // Reset here so that EndExecution waits for this run's confirmation, not an earlier
            // one.
            _tablesReceivedEvent.Reset();
            AppendExecutionTrace(string.Format(
                CultureInfo.InvariantCulture,
                "{0}: userId={1}, jobName={2}.",
                operationName,
                __user.UserId,
                jobName));

            __isRunning = true;
            __actionsEvent.Set();
        }

        /// <summary>
        /// Asks the native side to cancel, if a user exists, then sets all three events. This
        /// releases an argument wait, the table wait in EndExecution, and the host's
        /// WaitForActions.
        /// </summary>
        public void CancelJob()
        {
            AppendExecutionTrace(string.Format(
                CultureInfo.InvariantCulture,
                "CancelJob requested. userId={0}.",
                __user != null ? __user.UserId.ToString(CultureInfo.InvariantCulture) : "null"));
            if (__user != null) {
                AuroraIntegration.CancelJob(__user.UserId);
            }
            _progressStage = "Cancelling";
            _tablesReceivedEvent.Set();
            _argumentEvent.Set();
            __actionsEvent.Set();
        }

        /// <summary>
        /// Called by the native side when the job ends. It records the status, updates the stage,
        /// waits for the host to take the tables, and only then disposes the native user and marks
        /// the run completed.
        /// </summary>
        public void EndExecution(int status)
        {
            AppendExecutionTrace(string.Format(
                CultureInfo.InvariantCulture,
                "EndExecution callback entered. status={0}.",
                status));
            try
            {
                try
                {
                    __status = status;
                }
                catch (Exception ex)
                {
                    lock (__errors)
                    {
                        __errors.Add("Error updating AuroraCnt progress bar");
                        __errors.Add(ex.ToString());
                    }
                }
            }
            finally
            {
                // Failure is a status of zero or less, or any queued error. Status 1 with no
                // errors shows "Transferring calculated tables" at 0 of 100, while status 0 shows
                // "Failed" with a full bar.
                bool failed = status <= 0 || __errors.Count > 0;
                _progressStage = failed ? "Failed" : "Transferring calculated tables";
                __progressPosition = failed ? UiProgressMaximum : 0;
                __progressEnd = UiProgressMaximum;
                __previousRelativePosition = -1;
                // Clearing __isRunning before the wait makes WaitForActions return at once, so the
                // host can read CalculatedXmlList and call SetTablesReceived while this method
                // waits.
                __isRunning = false;
                __actionsEvent.Set();

                AppendExecutionTrace("EndExecution: waiting for tables received.");
                // A validation run produces no tables, so the event is set instead of waited on.
                if (_validationOnly) {
                    _tablesReceivedEvent.Set();
                } else {
                    // Waits up to 10 seconds, then continues whether or not the host confirmed.
                    WaitTablesReceived();
                }
                AppendExecutionTrace("EndExecution: tables received, disposing AuroraUser.");

                try
                {
                    // Disposing the user unregisters it from the native side and signals the
                    // static finished event.
                    if (__user != null) {
                        __user.Dispose();
                        __user = null;
                    }
                }
                catch (Exception ex)
                {
                    AppendExecutionTrace("EndExecution: AuroraUser dispose failed. " + ex);
                    lock (__errors) {
                        __errors.Add(ex.ToString());
                        __errors.Add("Error disposing Aurora runtime after job execution.");
                    }
                }
                finally
                {
                    // Completion is set only after disposal, even when disposal threw, so the host
                    // can treat it as the final step.
                    __executionCompleted = true;
                    __actionsEvent.Set();
                    AppendExecutionTrace("EndExecution finished.");
                }
            }
        }

        /// <summary>
        /// The host calls this after it has copied CalculatedXmlList. It releases the wait in
        /// EndExecution.
        /// </summary>
        public void SetTablesReceived()
        {
            _tablesReceivedEvent.Set();
        }

        /// <summary>
        /// Shows the stage and then reports an error through Error, which also cancels the job,
        /// because this input is not supported.
        /// </summary>
        public void ParseXml([MarshalAs(UnmanagedType.LPWStr)] string xml)
        {
			// used when PARS used in script file
            try
            {
                _progressStage = "Parsing job metadata";
                __actionsEvent.Set();
                Error("Canceling Job - PARS/PARAM not supported.");
            }
            catch (Exception ex)
            {
                lock (__errors)
                {
                    __errors.Add(ex.ToString());
                    __errors.Add("Error parsing AuroraCnt XML");
                }
                __actionsEvent.Set();
            }
        }

        /// <summary>
        /// Like ParseXml, this reports the stage and then cancels the job through Error.
        /// </summary>
        public void XmlVariables(string xml)
        {
            try
            {
                _progressStage = "Loading variables";
                __actionsEvent.Set();
                Error("Canceling Job - XmlVariables not supported.");
            }
            catch (Exception ex)
            {
                lock (__errors)
                {
                    __errors.Add(ex.ToString());
                    __errors.Add("Error parsing AuroraCnt XML");
                }
                __actionsEvent.Set();
            }
        }

        /// <summary>
        /// Receives the native job's output XML, extracts the calculated tables, and stores each as
        /// a file path or inline XML. It always calls ContinueJob at the end, even after a failure,
        /// so the native side can proceed.
        /// </summary>
        public void XmlOutput(string xml)
        {
            Stopwatch totalStopwatch = Stopwatch.StartNew();
            AppendExecutionTrace(string.Format(
                CultureInfo.InvariantCulture,
                "XmlOutput entered. xmlLength={0}.",
                string.IsNullOrEmpty(xml) ? 0 : xml.Length));

            _progressStage = "Preparing output payload";
            __actionsEvent.Set();

            // Sends AuroraInterop diagnostics into this proxy's trace file for the duration of the
            // parse. The previous sink is restored in finally.
            Action<string> originalSink = AuroraInterop.DiagnosticSink;
            AuroraInterop.DiagnosticSink = AppendExecutionTrace;
            try
            {
                if (!string.IsNullOrEmpty(xml))
                {
                    // Writes the raw payload to the diagnostics folder. Failures there are
                    // swallowed and do not stop the parse.
                    DumpDiagnostic("xmloutput_raw", xml);
                    Stopwatch interopStopwatch = Stopwatch.StartNew();
                    var aurora = new AuroraInterop(xml);
                    interopStopwatch.Stop();
                    AppendExecutionTrace(string.Format(
                        CultureInfo.InvariantCulture,
                        "XmlOutput: AuroraInterop created in {0} ms.",
                        interopStopwatch.ElapsedMilliseconds));

                    Stopwatch tablesStopwatch = Stopwatch.StartNew();
                    IList<string> tables = aurora.GetCalculatedContents();
                    tablesStopwatch.Stop();
                    AppendExecutionTrace(string.Format(
                        CultureInfo.InvariantCulture,
                        "XmlOutput: GetCalculatedContents returned {0} tables in {1} ms.",
                        tables.Count,
                        tablesStopwatch.ElapsedMilliseconds));

                    Stopwatch copyStopwatch = Stopwatch.StartNew();
                    foreach (string table in tables)
                    {
                        // An empty table is logged and skipped. Because file names come from the
                        // list count, stored tables keep consecutive numbers.
                        if (string.IsNullOrEmpty(table)) {
                            AddLogLine("Error calculating table, ignoring result");
                        } else {
                            AddCalculatedTablePayload(table);
                        }
                    }
                    copyStopwatch.Stop();
                    AppendExecutionTrace(string.Format(
                        CultureInfo.InvariantCulture,
                        "XmlOutput: copied {0} calculated tables to proxy list in {1} ms.",
                        GetCalculatedTablePayloadCount(),
                        copyStopwatch.ElapsedMilliseconds));

                    _progressStage = "Transferring calculated tables";
                    __progressPosition = 0;
                    __progressEnd = UiProgressMaximum;
                    __previousRelativePosition = -1;
                    __actionsEvent.Set();
                }
            }
            catch (COMException ex)
            {
                lock (__logInfo)
                {
                    __logInfo.Add(ex.ToString());
                    __logInfo.Add(string.Format(CultureInfo.InvariantCulture, "Error Code: {0}", ex.ErrorCode));
                    __logInfo.Add("Error parsing AuroraCnt XML");
                }
            }
            catch (Exception ex)
            {
                lock (__errors)
                {
                    __errors.Add(ex.ToString());
                    __errors.Add("Error parsing AuroraCnt XML");
                }
            }
            finally
            {
                // Restore the sink first so later code does not trace into this proxy. ContinueJob
                // then lets the native job move on whatever the parse result was.
                AuroraInterop.DiagnosticSink = originalSink;
				__actionsEvent.Set();
                Stopwatch continueStopwatch = Stopwatch.StartNew();
                AuroraIntegration.ContinueJob(__user.UserId);
                continueStopwatch.Stop();
                totalStopwatch.Stop();
                AppendExecutionTrace(string.Format(
                    CultureInfo.InvariantCulture,
                    "XmlOutput finished. continueJobMs={0}, totalMs={1}.",
                    continueStopwatch.ElapsedMilliseconds,
                    totalStopwatch.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Resolves a variable path in order: the configured resolver, then an IPC remoting bridge
        /// built from ProcessId and Guid, otherwise an empty string. Exceptions are queued as
        /// errors and an empty string is returned.
        /// </summary>
        public string ExecuteVariables(string path)
        {
            string variable = string.Empty;

            try
            {
                if (_variableResolver != null)
                {
                    AppendExecutionTrace(string.Format(
                        CultureInfo.InvariantCulture,
                        "ExecuteVariables resolving through configured variable resolver. path='{0}'.",
                        path ?? string.Empty));
                    return _variableResolver(path);
                }

                // Without both a non-zero process id and a non-empty guid there is no bridge
                // address, so the lookup returns empty.
                if (_processID == 0 || string.IsNullOrEmpty(__guid))
                {
                    AppendExecutionTrace(string.Format(
                        CultureInfo.InvariantCulture,
                        "ExecuteVariables skipped remoting bridge for path='{0}' because no bridge context is available.",
                        path ?? string.Empty));
                    return string.Empty;
                }

                AppendExecutionTrace(string.Format(
                    CultureInfo.InvariantCulture,
                    "ExecuteVariables requested. userId={0}, path='{1}', processId={2}, guid={3}.",
                    __user != null ? __user.UserId.ToString(CultureInfo.InvariantCulture) : "null",
                    path ?? string.Empty,
                    _processID,
                    __guid ?? string.Empty));

                string uri = string.Format(CultureInfo.InvariantCulture, "ipc://{0}/{1}", _processID, __guid);
                // Activator.GetObject only builds a remoting proxy. A failure to connect shows up
                // at the GetVar call and is handled by the catch below.
                IAuroraBridge bridge = Activator.GetObject(typeof(IAuroraBridge), uri) as IAuroraBridge;
                if (bridge == null)
                {
                    AppendExecutionTrace(string.Format(
                        CultureInfo.InvariantCulture,
                        "ExecuteVariables failed to resolve IAuroraBridge. uri={0}.",
                        uri));
                    return string.Empty;
                }

                variable = bridge.GetVar(path);
                AppendExecutionTrace(string.Format(
                    CultureInfo.InvariantCulture,
                    "ExecuteVariables resolved contentLength={0} for path='{1}'.",
                    string.IsNullOrEmpty(variable) ? 0 : variable.Length,
                    path ?? string.Empty));
            }
            catch (Exception ex)
            {
                AppendExecutionTrace(string.Format(
                    CultureInfo.InvariantCulture,
                    "ExecuteVariables threw exception for path='{0}'. {1}",
                    path ?? string.Empty,
                    ex));
                lock (__errors)
                {
                    __errors.Add(ex.Message);
                }
            }

            return variable;
        }

        /// <summary>
        /// Writes content to a timestamped file, with milliseconds in the name, under
        /// LocalApplicationData/Aurora/AuroraDiagnostics, using a UTF-8 byte order mark. Any
        /// failure is ignored.
        /// </summary>
        private static void DumpDiagnostic(string prefix, string content)
        {
            try
            {
                string diagDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Aurora",
                    "AuroraDiagnostics");
                Directory.CreateDirectory(diagDir);
                string path = Path.Combine(
                    diagDir,
                    string.Format(CultureInfo.InvariantCulture, "{0}_{1:yyyyMMdd_HHmmss_fff}.xml", prefix, DateTime.Now));
                File.WriteAllText(path, content ?? string.Empty, new UTF8Encoding(true));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves one table as table_NNNN.xml with a one-based number, so index 0 becomes
        /// table_0001.xml. It returns the path, or the XML itself if the write fails.
        /// </summary>
        private string PersistCalculatedTablePayload(string xml, int index)
        {
            try
            {
                EnsureCalculatedTablesDirectory();
                string path = Path.Combine(
                    _calculatedTablesDirectory,
                    string.Format(CultureInfo.InvariantCulture, "table_{0:D4}.xml", index + 1));
                File.WriteAllText(path, xml ?? string.Empty, new UTF8Encoding(false));
                return path;
            }
            catch (Exception ex)
            {
                AppendExecutionTrace(string.Format(
                    CultureInfo.InvariantCulture,
                    "PersistCalculatedTablePayload failed for table {0}. Falling back to inline XML. {1}",
                    index + 1,
                    ex.Message ?? string.Empty));
                // Callers of CalculatedXmlList must therefore accept either a path or raw XML in
                // each entry.
                return xml;
            }
        }

        /// <summary>
        /// Uses the list count as the index inside the same lock, so file numbers match list
        /// positions.
        /// </summary>
        private void AddCalculatedTablePayload(string xml)
        {
            lock (_calculatedTablesSyncRoot)
            {
                __calculatedXmlList.Add(PersistCalculatedTablePayload(xml, __calculatedXmlList.Count));
            }
        }

        private int GetCalculatedTablePayloadCount()
        {
            lock (_calculatedTablesSyncRoot)
            {
                return __calculatedXmlList.Count;
            }
        }

        /// <summary>
        /// Reuses the current directory while it still exists. Otherwise it creates a new one, so a
        /// directory deleted from outside is replaced on the next write.
        /// </summary>
        private void EnsureCalculatedTablesDirectory()
        {
            if (!string.IsNullOrEmpty(_calculatedTablesDirectory) && Directory.Exists(_calculatedTablesDirectory))
            {
                return;
            }

            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Aurora",
                "CalculatedTables");
            Directory.CreateDirectory(root);
            // Combining process id, a millisecond timestamp and a new GUID keeps directories from
            // concurrent processes or runs apart.
            _calculatedTablesDirectory = Path.Combine(
                root,
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}_{1:yyyyMMdd_HHmmss_fff}_{2}",
                    Process.GetCurrentProcess().Id,
                    DateTime.Now,
                    System.Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(_calculatedTablesDirectory);
            AppendExecutionTrace(string.Format(
                CultureInfo.InvariantCulture,
                "Calculated tables directory prepared: {0}",
                _calculatedTablesDirectory));
        }

        /// <summary>
        /// Empties the list and recursively deletes the run's directory. A failed delete is only
        /// traced.
        /// </summary>
        private void ClearCalculatedTablesPayload()
        {
            lock (_calculatedTablesSyncRoot)
            {
                __calculatedXmlList.Clear();
                if (string.IsNullOrEmpty(_calculatedTablesDirectory))
                {
                    return;
                }

                try
                {
                    if (Directory.Exists(_calculatedTablesDirectory))
                    {
                        Directory.Delete(_calculatedTablesDirectory, true);
                    }
                }
                catch (Exception ex)
                {
                    AppendExecutionTrace(string.Format(
                        CultureInfo.InvariantCulture,
                        "Failed to clear calculated tables directory '{0}'. {1}",
                        _calculatedTablesDirectory,
                        ex.Message ?? string.Empty));
                }
                // Cleared even when the delete failed, so the next table write creates a fresh
                // directory.
                _calculatedTablesDirectory = string.Empty;
            }
        }

        /// <summary>
        /// Blocks until a callback signals or the timeout passes, but only while a run is active.
        /// Otherwise it returns true at once. The reset after waiting means the next call waits for
        /// a new signal.
        /// </summary>
        public bool WaitForActions(int timeout)
        {
            bool signalled = true;
            if (IsRunning)
            {
                signalled = __actionsEvent.WaitOne(timeout, true);
                __actionsEvent.Reset();
            }
            return signalled;
        }

        /// <summary>
        /// Passes the acknowledgement to the native side. It is skipped once EndExecution or
        /// Dispose has released the user.
        /// </summary>
        public void AcknowledgeError()
        {
            if (__user == null) {
                AppendExecutionTrace("AcknowledgeError skipped because Aurora user is no longer available.");
                return;
            }
            AuroraIntegration.AcknowledgeError(__user.UserId);
        }

        /// <summary>
        /// Answers a pending GetArgument. Null or empty becomes an empty string, and the index goes
        /// back to -1 so the host sees no request pending.
        /// </summary>
        public void SetArgumentValue(string argument)
        {
            _argumentIndex = -1;
            _argument = string.IsNullOrEmpty(argument) ? string.Empty : argument;
            _argumentEvent.Set();
        }

        public int ArgumentIndex => _argumentIndex;

        /// <summary>
        /// Records that an "[INFO]" line arrived even when ShowInfo hides it. Other lines are
        /// always queued at the front, newest first.
        /// </summary>
        private void AddLogLine(string line)
        {
            if (line.StartsWith("[INFO]", StringComparison.Ordinal)) {
                _infoSeen = true;
                if (!_showInfo) return;
            }
            lock (__logInfo) {
                __logInfo.Insert(0, line);
            }
            __actionsEvent.Set();
        }

        /// <summary>
        /// Static, so it signals every waiter in the application domain, not just this proxy's.
        /// </summary>
        public static void SetFinished()
        {
            _finishedEvent.Set();
        }

        public static bool WaitFinished(int timeout)
        {
            return _finishedEvent.WaitOne(timeout, true);
        }

        /// <summary>
        /// Waits at most 10 seconds and ignores whether the event was set.
        /// </summary>
        public static void WaitTablesReceived()
        {
            _tablesReceivedEvent.WaitOne(10000, true);
        }

        /// <summary>
        /// Both calls use the current user id, so they are meant for use while a run is active.
        /// </summary>
        public void Pause()
        {
            AuroraIntegration.PauseJob(__user.UserId);
        }

        public void ResumeExecution()
        {
            AuroraIntegration.EndPauseJob(__user.UserId);
        }

        public bool InfoSeen => _infoSeen;

        /// <summary>
        /// In .NET remoting, a zero initial lease time makes the lease never expire, so the host's
        /// reference outlives the default idle timeout.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            ILease lease = (ILease)base.InitializeLifetimeService();

            if (lease.CurrentState == LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.Zero;
            }

            return lease;
        }

        /// <summary>
        /// Appends a tab-separated line of local time, milliseconds since the operation started (0
        /// before the first start), and the message. This happens only when AuroraTraceDebug is
        /// enabled, and write errors are ignored.
        /// </summary>
        private void AppendExecutionTrace(string message)
        {
            if (!AuroraTraceDebug.IsEnabled) return;
            try
            {
                string diagDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Aurora",
                    "AuroraDiagnostics");
                Directory.CreateDirectory(diagDir);
                long elapsed = _executionTraceStopwatch != null ? _executionTraceStopwatch.ElapsedMilliseconds : 0;
                string line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}\t{1}\t{2}{3}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    elapsed,
                    message,
                    Environment.NewLine);
                File.AppendAllText(Path.Combine(diagDir, "aurora_proxy_trace.tsv"), line, Encoding.UTF8);
            }
            catch
            {
            }
        }
        #endregion

		#region Dispose pattern
        private bool disposed_ = false;

        /// <summary>
        /// The managed path cancels a running job, releases the table wait, deletes stored tables,
        /// disposes the user and closes both instance events. The finalizer path only marks the
        /// object as disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed_)
            {
                disposed_ = true;
                if (disposing)
                {
                    // Cancels only while a run is active. A cancel failure does not stop the rest
                    // of the cleanup.
                    if (__user != null && __isRunning)
                    {
                        try
                        {
                            AuroraIntegration.CancelJob(__user.UserId);
                        }
                        catch
                        {
                        }
                    }
                    // Releases an EndExecution that may be waiting, before the user it would
                    // dispose is released here.
                    _tablesReceivedEvent.Set();
                    ClearCalculatedTablesPayload();

                    if (__user != null)
                    {
                        __user.Dispose();
                        __user = null;
                    }

                    if (__actionsEvent != null)
                    {
                        __actionsEvent.Close();
                        __actionsEvent = null;
                    }

                    if (_argumentEvent != null)
                    {
                        _argumentEvent.Close();
                        _argumentEvent = null;
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~AuroraProxy()
        {
            Dispose(false);
        }
		#endregion
	}

    /// <summary>
    /// Owns one native user registration: the constructor registers the callback table and obtains
    /// its id, and Dispose unregisters that id.
    /// </summary>
    public sealed class AuroraUser : IDisposable
    {
        #region private members
        private bool _isDisposed;
        private uint _userId;
        #endregion

        #region public properties

        public bool IsDisposed => _isDisposed;

        public uint UserId
        {
            get => _userId;
            set => _userId = value;
        }
        #endregion

        #region public methods

        /// <summary>
        /// The callback table is passed by reference to the native registration, which returns the
        /// id for later AuroraIntegration calls.
        /// </summary>
        public AuroraUser(AuroraCallback auroraCalls)
        {
            _userId = AuroraIntegration.RegisterUser3(ref auroraCalls);
        }

        /// <summary>
        /// Unregisters only once, then signals the static finished event through
        /// AuroraProxy.SetFinished.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                AuroraIntegration.UnregisterUser(_userId);
                GC.SuppressFinalize(this);
                AuroraProxy.SetFinished();
            }
        }

        #endregion
    }
}
