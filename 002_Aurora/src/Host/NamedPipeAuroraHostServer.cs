/*
 * Runs an AuroraProxy behind a pair of single-instance named pipes: one pipe carries
 * line-delimited JSON command envelopes in, the other carries event envelopes out. Run blocks
 * until the command pipe and then the event pipe are connected, announces "ready", starts a
 * background pump thread, and then dispatches incoming commands on the calling thread until
 * shutdown or until no message is read. The pump thread polls the proxy and turns changes in its
 * state into events. When the proxy needs a variable, ResolveVarOverPipe sends a request and
 * blocks until the command loop receives the matching correlated response or five seconds pass.
 * All writes to the event pipe go through one lock, because three threads may send.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Aurora.Core;

namespace Aurora.Host
{
    internal sealed class NamedPipeAuroraHostServer : IDisposable
    {
        /// <summary>
        /// Inbound pipe (client to host), read line by line through _commandReader; the outbound
        /// counterpart below is written only through _eventWriter.
        /// </summary>
        private NamedPipeServerStream _commandPipe;
        private NamedPipeServerStream _eventPipe;
        private StreamReader _commandReader;
        private StreamWriter _eventWriter;
        private AuroraProxy _proxy;
        /// <summary>
        /// Serializes envelope writes from the command loop, the pump thread and the variable
        /// resolver, so lines from different threads never interleave on the event pipe.
        /// </summary>
        private readonly object _eventSyncRoot = new object();
        /// <summary>
        /// Guards _pendingResolveVarCorrelationId and _pendingResolveVarResponse, which the
        /// resolver thread sets up and the command loop fills in.
        /// </summary>
        private readonly object _resolveVarSyncRoot = new object();
        /// <summary>
        /// Signalled by the command loop when a resolve-var-response with the pending correlation
        /// id arrives; the resolver waits on it.
        /// </summary>
        private readonly AutoResetEvent _resolveVarResponseEvent = new AutoResetEvent(false);
        /// <summary>
        /// Supplies the elapsed-milliseconds column of each trace line, measured from construction.
        /// </summary>
        private readonly Stopwatch _traceStopwatch = Stopwatch.StartNew();
        private Thread _eventThread;
        /// <summary>
        /// Set by the shutdown command or by Dispose and polled by both the command loop and the
        /// pump loop; volatile so each thread sees the other's write.
        /// </summary>
        private volatile bool _shutdownRequested;
        /// <summary>
        /// Only one variable request can be outstanding: a new request overwrites this id, so a
        /// response to an older one no longer matches and is dropped.
        /// </summary>
        private string _pendingResolveVarCorrelationId;
        private AuroraHostResolveVarResponse _pendingResolveVarResponse;
        /// <summary>
        /// Stops the pump from reporting completion before any execute or validate command has been
        /// received. Once set, it is never cleared.
        /// </summary>
        private volatile bool _executeCommandSeen;

        /// <summary>
        /// A null serverId is stored as an empty string; the id names both pipes and tags every
        /// trace line.
        /// </summary>
        public NamedPipeAuroraHostServer(string serverId, int parentProcessId)
        {
            ServerId = serverId ?? string.Empty;
            ParentProcessId = parentProcessId;
        }

        public string ServerId { get; private set; }

        public int ParentProcessId { get; private set; }

        public AuroraHostTransportMode Mode
        {
            get { return AuroraHostTransportMode.NamedPipes; }
        }

        /// <summary>
        /// Blocks the calling thread for the whole session; the only ways out are reading no
        /// message, a shutdown command, or an exception from the pipes.
        /// </summary>
        public void Run()
        {
            AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.run.begin\tendpoint={0}\tparentPid={1}", ServerId ?? string.Empty, ParentProcessId));
            // Both pipes allow a single instance in byte mode; the framing is one JSON envelope
            // per line through StreamReader and StreamWriter.
            _commandPipe = new NamedPipeServerStream(
                AuroraPipeNames.GetCommandPipeName(ServerId),
                PipeDirection.In,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.None);
            _eventPipe = new NamedPipeServerStream(
                AuroraPipeNames.GetEventPipeName(ServerId),
                PipeDirection.Out,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.None);

            // The connections are awaited in a fixed order, so nothing is sent or read until a
            // client has connected to both pipes.
            _commandPipe.WaitForConnection();
            _commandReader = new StreamReader(_commandPipe);
            AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.connected.command\tendpoint={0}", ServerId ?? string.Empty));
            _eventPipe.WaitForConnection();
            // AutoFlush pushes every WriteLine to the client at once; without it envelopes would
            // wait in the writer's buffer.
            _eventWriter = new StreamWriter(_eventPipe) { AutoFlush = true };
            AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.connected.event\tendpoint={0}", ServerId ?? string.Empty));

            // The ready event is written before the pump thread exists and before any command is
            // read, so it is always the first envelope the client receives.
            SendEnvelope(
                AuroraPipeMessageKind.Event,
                "ready",
                new AuroraHostReadyEvent
                {
                    EndpointId = ServerId,
                    HostProcessId = Process.GetCurrentProcess().Id,
                    ParentProcessId = ParentProcessId,
                    Transport = "NamedPipes"
                });

            // A background thread does not keep the process alive after Run returns.
            _eventThread = new Thread(EventPumpLoop) { IsBackground = true, Name = "AuroraNamedPipeHostEventPump" };
            _eventThread.Start();

            // Each pass reads exactly one envelope; HandleCommand returns false only for shutdown.
            while (!_shutdownRequested)
            {
                AuroraPipeMessage message = ReadEnvelope();
                if (message == null)
                {
                    break;
                }

                if (!HandleCommand(message))
                {
                    break;
                }
            }

            AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.run.end\tendpoint={0}", ServerId ?? string.Empty));
        }

        /// <summary>
        /// Sets the shutdown flag first so the pump loop stops, then waits up to one second for it
        /// before releasing the proxy, the reader and writer, and finally the pipes.
        /// </summary>
        public void Dispose()
        {
            _shutdownRequested = true;
            AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.dispose.begin\tendpoint={0}", ServerId ?? string.Empty));
            if (_eventThread != null && _eventThread.IsAlive)
            {
                _eventThread.Join(1000);
                _eventThread = null;
            }

            _resolveVarResponseEvent.Dispose();

            if (_proxy != null)
            {
                _proxy.Dispose();
                _proxy = null;
            }

            if (_commandReader != null)
            {
                _commandReader.Dispose();
                _commandReader = null;
            }

            if (_eventWriter != null)
            {
                _eventWriter.Dispose();
                _eventWriter = null;
            }

            if (_commandPipe != null)
            {
                _commandPipe.Dispose();
                _commandPipe = null;
            }

            if (_eventPipe != null)
            {
                _eventPipe.Dispose();
                _eventPipe = null;
            }

            AppendPipeTrace("server.dispose.end");
        }

        /// <summary>
        /// Runs on the Run thread and returns false only for shutdown; unknown command types and
        /// non-command kinds are ignored and reading goes on. Since responses to variable requests
        /// arrive here, a waiting ResolveVarOverPipe can only be released while this loop keeps
        /// reading.
        /// </summary>
        private bool HandleCommand(AuroraPipeMessage message)
        {
            if (message.Kind == AuroraPipeMessageKind.Response &&
                string.Equals(message.MessageType, "resolve-var-response", StringComparison.OrdinalIgnoreCase))
            {
                AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.command.resolvevar-response\tendpoint={0}\tcorrelation={1}", ServerId ?? string.Empty, message.CorrelationId ?? string.Empty));
                AuroraHostResolveVarResponse response = AuroraPipeMessageSerializer.DeserializePayload<AuroraHostResolveVarResponse>(message.PayloadJson);
                lock (_resolveVarSyncRoot)
                {
                    // Responses whose correlation id differs from the pending one (stale or
                    // unsolicited) are parsed but neither stored nor signalled.
                    if (string.Equals(_pendingResolveVarCorrelationId, message.CorrelationId, StringComparison.Ordinal))
                    {
                        _pendingResolveVarResponse = response;
                        _resolveVarResponseEvent.Set();
                    }
                }

                return true;
            }

            if (message.Kind != AuroraPipeMessageKind.Command)
            {
                return true;
            }

            // Creates the proxy if needed and copies the client's display and logging settings
            // onto it; the proxy's ProcessId is the parent process id passed to this host, not
            // this host's own id.
            if (string.Equals(message.MessageType, "initialize", StringComparison.OrdinalIgnoreCase))
            {
                AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.command.initialize\tendpoint={0}", ServerId ?? string.Empty));
                AuroraHostInitializeCommand command = AuroraPipeMessageSerializer.DeserializePayload<AuroraHostInitializeCommand>(message.PayloadJson);
                EnsureProxy();
                _proxy.LogLevel = command.LogLevel;
                _proxy.PopupErrors = command.PopupErrors;
                _proxy.ShowPrint = command.ShowPrint;
                _proxy.ShowScriptLines = command.ShowScriptLines;
                _proxy.ProcessId = ParentProcessId;
                _proxy.Guid = string.Empty;
                return true;
            }

            if (string.Equals(message.MessageType, "execute", StringComparison.OrdinalIgnoreCase))
            {
                AuroraHostExecuteCommand command = AuroraPipeMessageSerializer.DeserializePayload<AuroraHostExecuteCommand>(message.PayloadJson);
                AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.command.execute\tendpoint={0}\tjobName={1}\tshowInfo={2}\tjobLength={3}", ServerId ?? string.Empty, command != null ? (command.JobName ?? string.Empty) : string.Empty, command != null && command.ShowInfo, command == null || command.JobData == null ? 0 : command.JobData.Length));
                EnsureProxy();
                // Set before Execute so the pump may report completion for this job as soon as the
                // proxy says it has finished.
                _executeCommandSeen = true;
                _proxy.Execute(command.JobData, command.JobName, command.ShowInfo);
                return true;
            }

            if (string.Equals(message.MessageType, "validate", StringComparison.OrdinalIgnoreCase))
            {
                AuroraHostExecuteCommand command = AuroraPipeMessageSerializer.DeserializePayload<AuroraHostExecuteCommand>(message.PayloadJson);
                AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.command.validate\tendpoint={0}\tjobName={1}\tjobLength={2}", ServerId ?? string.Empty, command != null ? (command.JobName ?? string.Empty) : string.Empty, command == null || command.JobData == null ? 0 : command.JobData.Length));
                EnsureProxy();
                // Validation sets the same flag, so it also ends with an execution-completed
                // event.
                _executeCommandSeen = true;
                _proxy.Validate(command.JobData, command.JobName);
                return true;
            }

            // The control commands below are silently ignored when no initialize, execute or
            // validate command has created a proxy yet.
            if (string.Equals(message.MessageType, "cancel", StringComparison.OrdinalIgnoreCase))
            {
                if (_proxy != null)
                {
                    _proxy.CancelJob();
                }

                return true;
            }

            if (string.Equals(message.MessageType, "pause", StringComparison.OrdinalIgnoreCase))
            {
                if (_proxy != null)
                {
                    _proxy.Pause();
                }

                return true;
            }

            if (string.Equals(message.MessageType, "resume", StringComparison.OrdinalIgnoreCase))
            {
                if (_proxy != null)
                {
                    _proxy.ResumeExecution();
                }

                return true;
            }

            if (string.Equals(message.MessageType, "acknowledge-error", StringComparison.OrdinalIgnoreCase))
            {
                if (_proxy != null)
                {
                    _proxy.AcknowledgeError();
                }

                return true;
            }

            if (string.Equals(message.MessageType, "set-argument-value", StringComparison.OrdinalIgnoreCase))
            {
                AuroraHostSetArgumentValueCommand command = AuroraPipeMessageSerializer.DeserializePayload<AuroraHostSetArgumentValueCommand>(message.PayloadJson);
                if (_proxy != null)
                {
                    // A payload that deserializes to null passes a null value on to the proxy.
                    _proxy.SetArgumentValue(command == null ? null : command.Value);
                }

                return true;
            }

            if (string.Equals(message.MessageType, "set-tables-received", StringComparison.OrdinalIgnoreCase))
            {
                if (_proxy != null)
                {
                    _proxy.SetTablesReceived();
                }

                return true;
            }

            if (string.Equals(message.MessageType, "shutdown", StringComparison.OrdinalIgnoreCase))
            {
                AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.command.shutdown\tendpoint={0}", ServerId ?? string.Empty));
                // Also stops the pump loop; returning false ends Run's read loop.
                _shutdownRequested = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polls the proxy and sends events only for changes, keeping the last reported values in
        /// locals. Because position and end start at -1, the first pass with a proxy normally sends
        /// a progress event. Any exception ends the thread for good after one attempt to send a
        /// fault event.
        /// </summary>
        private void EventPumpLoop()
        {
            int lastPosition = -1;
            int lastEnd = -1;
            string lastStage = null;
            bool lastIsRunning = false;
            int lastReportedStatus = 0;
            bool completionReported = false;
            int lastArgumentIndex = -1;
            int lastReportedCalculatedTablesCount = 0;

            while (!_shutdownRequested)
            {
                try
                {
                    if (_proxy == null)
                    {
                        // Waits in 50 ms steps until a command creates the proxy.
                        Thread.Sleep(50);
                        continue;
                    }

                    // Bounds each pass to about 250 ms, which also limits how long the loop takes
                    // to notice _shutdownRequested.
                    bool actionPosted = _proxy.WaitForActions(250);
                    bool isRunning = _proxy.IsRunning;
                    int status = _proxy.Status;
                    int position = _proxy.ProgressPosition;
                    int end = _proxy.ProgressEnd;
                    string stage = _proxy.ProgressStage;
                    int argIndex = _proxy.ArgumentIndex;

                    // A progress event goes out when any of position, end, stage (compared
                    // ordinally) or running state differs from the last one sent.
                    if (position != lastPosition || end != lastEnd || !string.Equals(stage, lastStage, StringComparison.Ordinal) || isRunning != lastIsRunning)
                    {
                        SendEnvelope(
                            AuroraPipeMessageKind.Event,
                            "progress-changed",
                            new AuroraHostProgressEvent
                            {
                                ProgressPosition = position,
                                ProgressEnd = end,
                                ProgressStage = stage,
                                IsRunning = isRunning
                            });
                        AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.event.progress\tendpoint={0}\tpos={1}\tend={2}\tstage={3}\trunning={4}", ServerId ?? string.Empty, position, end, stage ?? string.Empty, isRunning));
                        lastPosition = position;
                        lastEnd = end;
                        lastStage = stage;
                        lastIsRunning = isRunning;
                    }

                    // Only a List<string> is forwarded; any other collection type makes the cast
                    // yield null and nothing is sent.
                    List<string> logs = _proxy.Logs as List<string>;
                    if (logs != null && logs.Count > 0)
                    {
                        SendEnvelope(
                            AuroraPipeMessageKind.Event,
                            "logs-available",
                            new AuroraHostLogsAvailableEvent { Logs = logs });
                        AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.event.logs\tendpoint={0}\tcount={1}", ServerId ?? string.Empty, logs.Count));
                    }

                    List<string> errors = _proxy.Errors as List<string>;
                    if (errors != null && errors.Count > 0)
                    {
                        SendEnvelope(
                            AuroraPipeMessageKind.Event,
                            "errors-available",
                            new AuroraHostErrorsAvailableEvent { Errors = errors });
                        AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.event.errors\tendpoint={0}\tcount={1}", ServerId ?? string.Empty, errors.Count));
                    }

                    // A non-negative index is announced once when it changes. Because the last
                    // index is updated even for negative values, a sequence of 2, then -1, then 2
                    // announces index 2 twice.
                    if (argIndex != lastArgumentIndex && argIndex >= 0)
                    {
                        SendEnvelope(
                            AuroraPipeMessageKind.Event,
                            "argument-requested",
                            new AuroraHostArgumentRequestedEvent
                            {
                                ArgumentIndex = argIndex
                            });
                        AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.event.argument-requested\tendpoint={0}\tindex={1}", ServerId ?? string.Empty, argIndex));
                    }
                    lastArgumentIndex = argIndex;

                    // Sends only entries added since the last pass. With 3 already reported and 5
                    // now present, entries 3 and 4 go out and the counter becomes 5; if the list
                    // shrinks, nothing is sent until it grows past the old count.
                    System.Collections.Generic.IList<string> calculatedTables = _proxy.CalculatedXmlList;
                    if (calculatedTables != null && calculatedTables.Count > lastReportedCalculatedTablesCount)
                    {
                        List<string> delta = new List<string>();
                        for (int i = lastReportedCalculatedTablesCount; i < calculatedTables.Count; i++)
                        {
                            delta.Add(calculatedTables[i]);
                        }

                        SendCalculatedTablesDelta(delta, calculatedTables.Count);
                        lastReportedCalculatedTablesCount = calculatedTables.Count;
                    }

                    // Completion is reported once per finished run, again if the status changes
                    // while still completed, and re-armed whenever ExecutionCompleted reads false
                    // so the next job is reported too.
                    if (_executeCommandSeen && _proxy.ExecutionCompleted)
                    {
                        // Read again: a job that ended during this pass set its status after the first read.
                        status = _proxy.Status;
                        if (!completionReported || status != lastReportedStatus)
                        {
                            SendEnvelope(
                                AuroraPipeMessageKind.Event,
                                "execution-completed",
                                new AuroraHostExecutionCompletedEvent
                                {
                                    Status = status,
                                    InfoSeen = _proxy.InfoSeen
                                });
                            AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.event.completed\tendpoint={0}\tstatus={1}\tinfoSeen={2}", ServerId ?? string.Empty, status, _proxy.InfoSeen));
                            completionReported = true;
                            lastReportedStatus = status;
                        }
                    }
                    else
                    {
                        completionReported = false;
                    }
                }
                catch (Exception ex)
                {
                    // Reached for any failure in the pass, including a broken event pipe; the pump
                    // thread then returns and no further events are sent.
                    AppendPipeTrace("server.event-loop.exception\t" + (ex == null ? null : ex.ToString()));
                    try
                    {
                        // Sending the fault can itself fail when the event pipe is what broke, so
                        // that failure is swallowed.
                        SendEnvelope(
                            AuroraPipeMessageKind.Event,
                            "fault",
                            new AuroraHostFaultEvent
                            {
                                Message = ex.Message,
                                Details = ex.ToString()
                            });
                    }
                    catch
                    {
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Reads one line and deserializes it as one envelope; it throws if called before Run has
        /// connected the command pipe.
        /// </summary>
        private AuroraPipeMessage ReadEnvelope()
        {
            if (_commandReader == null)
            {
                throw new InvalidOperationException("Aurora named-pipe command stream is not initialized.");
            }

            string json = _commandReader.ReadLine();
            AuroraPipeMessage message = AuroraPipeMessageSerializer.DeserializeEnvelope(json);
            if (message != null)
            {
                AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.read\tendpoint={0}\tkind={1}\ttype={2}\tcorrelation={3}", ServerId ?? string.Empty, message.Kind, message.MessageType ?? string.Empty, message.CorrelationId ?? string.Empty));
            }

            return message;
        }

        private void SendEnvelope(AuroraPipeMessageKind kind, string messageType, object payload)
        {
            // Events sent without a correlation id get a fresh GUID in "N" format (32 hex digits,
            // no hyphens).
            SendEnvelope(kind, messageType, payload, Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// The payload is serialized to its own JSON string and stored in PayloadJson, then the
        /// whole envelope is serialized as one line; a null payload leaves PayloadJson null. It
        /// throws if the event writer has not been created.
        /// </summary>
        private void SendEnvelope(AuroraPipeMessageKind kind, string messageType, object payload, string correlationId)
        {
            if (_eventWriter == null)
            {
                throw new InvalidOperationException("Aurora named-pipe event stream is not initialized.");
            }

            AuroraPipeMessage message = new AuroraPipeMessage
            {
                Kind = kind,
                MessageType = messageType,
                CorrelationId = correlationId,
                PayloadJson = payload == null ? null : AuroraPipeMessageSerializer.SerializePayload(payload)
            };

            lock (_eventSyncRoot)
            {
                _eventWriter.WriteLine(AuroraPipeMessageSerializer.SerializeEnvelope(message));
            }

            AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.send\tendpoint={0}\tkind={1}\ttype={2}\tcorrelation={3}", ServerId ?? string.Empty, kind, messageType ?? string.Empty, correlationId ?? string.Empty));
        }

        /// <summary>
        /// Creates the proxy lazily on the first initialize, execute or validate command and hooks
        /// the pipe-based variable resolver once.
        /// </summary>
        private void EnsureProxy()
        {
            if (_proxy == null)
            {
                _proxy = new AuroraProxy();
                _proxy.VariableResolver = ResolveVarOverPipe;
            }
        }

        /// <summary>
        /// Asks the client to resolve a path and blocks until the correlated response arrives. A
        /// timeout, a missing response or empty content all yield an empty string, so callers
        /// cannot tell failure from an empty value.
        /// </summary>
        private string ResolveVarOverPipe(string path)
        {
            string correlationId = Guid.NewGuid().ToString("N");
            AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.resolvevar.begin\tendpoint={0}\tpath={1}\tcorrelation={2}", ServerId ?? string.Empty, path ?? string.Empty, correlationId));
            // Pending state is reset before the request is sent, so a response that arrives
            // quickly finds the matching id and is not lost. The reset also discards any late
            // reply to an earlier request that timed out.
            lock (_resolveVarSyncRoot)
            {
                _pendingResolveVarCorrelationId = correlationId;
                _pendingResolveVarResponse = null;
                _resolveVarResponseEvent.Reset();
            }

            SendEnvelope(
                AuroraPipeMessageKind.Event,
                "resolve-var-request",
                new AuroraHostResolveVarRequest
                {
                    Path = path
                },
                correlationId);

            // Waits at most 5000 ms; only HandleCommand on the command loop can set the event.
            if (!_resolveVarResponseEvent.WaitOne(5000, true))
            {
                AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.resolvevar.timeout\tendpoint={0}\tcorrelation={1}", ServerId ?? string.Empty, correlationId));
                return string.Empty;
            }

            // The response is read under the same lock the command loop uses to store it.
            lock (_resolveVarSyncRoot)
            {
                string content = _pendingResolveVarResponse != null && !string.IsNullOrEmpty(_pendingResolveVarResponse.Content)
                    ? _pendingResolveVarResponse.Content
                    : string.Empty;
                AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.resolvevar.end\tendpoint={0}\tcorrelation={1}\tcontentLength={2}", ServerId ?? string.Empty, correlationId, content.Length));
                return content;
            }
        }

        /// <summary>
        /// Splits new table entries into envelopes of about MaxChunkChars characters. For entries
        /// of 150000, 80000 and 30000 chars, adding the second would reach 230000, so the first
        /// goes alone and the other two (110000) follow together. totalCount appears only in the
        /// trace.
        /// </summary>
        private void SendCalculatedTablesDelta(List<string> delta, int totalCount)
        {
            if (delta == null || delta.Count == 0)
            {
                return;
            }

            // The limit counts string length in characters, not encoded bytes.
            const int MaxChunkChars = 200000; // ~200KB per envelope
            List<string> chunk = new List<string>();
            int chunkChars = 0;

            for (int i = 0; i < delta.Count; i++)
            {
                // Null entries are sent as empty strings.
                string item = delta[i] ?? string.Empty;

                // The chunk.Count check lets a single entry longer than the limit still be sent,
                // alone in its own envelope.
                if (chunk.Count > 0 && chunkChars + item.Length > MaxChunkChars)
                {
                    SendEnvelope(
                        AuroraPipeMessageKind.Event,
                        "calculated-tables-available",
                        new AuroraHostCalculatedTablesAvailableEvent { CalculatedXmlList = chunk });
                    AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.event.tables\tendpoint={0}\tcount={1}\ttotal={2}\tchunkChars={3}", ServerId ?? string.Empty, chunk.Count, totalCount, chunkChars));
                    chunk = new List<string>();
                    chunkChars = 0;
                }

                chunk.Add(item);
                chunkChars += item.Length;
            }

            // Flushes the remainder; delta is non-empty here, so at least one envelope is always
            // sent.
            if (chunk.Count > 0)
            {
                SendEnvelope(
                    AuroraPipeMessageKind.Event,
                    "calculated-tables-available",
                    new AuroraHostCalculatedTablesAvailableEvent { CalculatedXmlList = chunk });
                AppendPipeTrace(string.Format(CultureInfo.InvariantCulture, "server.event.tables\tendpoint={0}\tcount={1}\ttotal={2}\tchunkChars={3}", ServerId ?? string.Empty, chunk.Count, totalCount, chunkChars));
            }
        }

        /// <summary>
        /// Does nothing unless AuroraTraceDebug is enabled. Otherwise it appends one tab-separated
        /// line (local timestamp, elapsed ms, managed thread id, message) to a file under the local
        /// application data folder.
        /// </summary>
        private void AppendPipeTrace(string message)
        {
            if (!AuroraTraceDebug.IsEnabled) return;
            try
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Aurora",
                    "AuroraDiagnostics");
                Directory.CreateDirectory(directory);
                string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}{4}", DateTime.Now, _traceStopwatch.ElapsedMilliseconds, Thread.CurrentThread.ManagedThreadId, message ?? string.Empty, Environment.NewLine);
                File.AppendAllText(Path.Combine(directory, "aurora_pipe_host_trace.tsv"), line, Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
