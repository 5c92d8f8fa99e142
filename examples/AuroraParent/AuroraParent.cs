// Example parent application for Aurora.Host: starts the host, runs or validates one job file and
// prints what the host reports.
//   mono AuroraParent.exe <pipes|remoting> <execute|validate> <jobFile>
// Standard input: the lines "cancel", "pause" and "resume" act on the running job; any other line
// answers the next argument request, and an argument request after the input has ended cancels the
// job. A variable request is answered with the file the path names.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Aurora.Core;

namespace AuroraParent
{
    /// <summary>
    /// Runs one job over one of two transports. The stdin reader thread and the transport code
    /// share two things: the Answers queue, which stdin fills, and the _control delegate, which the
    /// transport sets.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Holds stdin lines that are not control words, in arrival order, one per argument
        /// request. Once CompleteAdding has run and the queue is empty, a waiting TryTake returns
        /// false, and AnswerArgument turns that into a cancel.
        /// </summary>
        private static readonly BlockingCollection<string> Answers = new BlockingCollection<string>();
        /// <summary>
        /// Left null until RunOverPipes or RunOverRemoting assigns it just before the job command,
        /// so a control word read earlier is printed but not sent.
        /// </summary>
        private static Action<string> _control;

        /// <summary>
        /// Returns 2 for too few arguments. Otherwise it returns 0 when the final status is
        /// positive and 1 for zero or a negative status, including the -1 both transports give when
        /// no status arrives.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: AuroraParent <pipes|remoting> <execute|validate> <jobFile>");
                return 2;
            }

            // Only the exact words are tested. Any other first argument selects remoting, and any
            // second argument other than "validate" executes the job.
            bool pipes = args[0] == "pipes";
            bool validate = args[1] == "validate";
            // The job file is read before the host starts, so a missing file throws here and no
            // host process is left behind.
            string jobData = File.ReadAllText(args[2]);
            string jobName = Path.GetFileNameWithoutExtension(args[2]);
            int ownId = Process.GetCurrentProcess().Id;
            // The host gets this process id and this name, for example "4321 parent-4321
            // --transport=pipes". The pipe names are built from the name, and in remoting mode it
            // is the object URI of the host's proxy.
            string endpoint = "parent-" + ownId;
            var host = StartHost(ownId + " " + endpoint + (pipes ? " --transport=pipes" : ""));
            // A background thread does not keep the process alive after Main returns while it is
            // still blocked in ReadLine. It starts before the job, so lines typed early are
            // already queued.
            new Thread(ReadStandardInput) { IsBackground = true }.Start();

            int status = pipes ? RunOverPipes(endpoint, jobData, jobName, validate) : RunOverRemoting(host, endpoint, jobData, jobName, validate);
            Console.WriteLine("completed: status " + status);
            // Only the pipes path has sent Shutdown, so only that path waits up to 10 seconds for
            // the host and prints whether it exited. Both paths map the status the same way.
            if (!pipes)
                return status > 0 ? 0 : 1;
            Console.WriteLine("host exited: " + host.WaitForExit(10000));
            return status > 0 ? 0 : 1;
        }

        private static Process StartHost(string arguments)
        {
            // The host executable must sit in the same directory as this program.
            string hostPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Aurora.Host.exe");
            // The Mono.Runtime type exists only under Mono. There the host is started through the
            // mono command with its quoted path as the first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // Nothing is redirected, so the host writes to the same console as this process.
            var info = new ProcessStartInfo(mono ? "mono" : hostPath, (mono ? "\"" + hostPath + "\" " : "") + arguments) { UseShellExecute = false };
            return Process.Start(info);
        }

        private static void ReadStandardInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                // Only these exact lowercase words are control words; "Cancel" or " cancel" is
                // queued as an answer.
                if (line == "cancel" || line == "pause" || line == "resume")
                {
                    Console.WriteLine("sending " + line);
                    _control?.Invoke(line);
                }
                else
                {
                    Answers.Add(line);
                }
            }

            // Reached at end of input. It lets pending and later argument requests stop waiting
            // instead of blocking forever.
            Answers.CompleteAdding();
        }

        /// <summary>Waits for the next answer line while the events go on being read; with the input ended, the job is cancelled.</summary>
        private static void AnswerArgument(Action<string> answer)
        {
            // Runs on a pool thread so that the pipe event loop or the remoting poll loop keeps
            // reading while waiting for a typed line. With two requests outstanding, each waiter
            // takes one line in the order it reaches TryTake.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Blocks until a line is queued, or returns false once adding is complete and
                    // the queue is empty.
                    if (Answers.TryTake(out string value, Timeout.Infinite))
                        answer(value);
                    else
                    {
                        Console.WriteLine("input ended: sending cancel");
                        _control("cancel");
                    }
                }
                catch (Exception)
                {
                    // The host has ended.
                }
            });
        }

        /// <summary>
        /// A missing file gives an empty string. Only trailing CR and LF are removed, so "a\nb\r\n"
        /// gives "a\nb".
        /// </summary>
        private static string ReadVariable(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path).TrimEnd('\r', '\n') : string.Empty;
        }

        private static void PrintTables(IEnumerable<string> tables)
        {
            // The host hands over the path of each saved table, or the XML itself.
            foreach (string table in tables)
                Console.WriteLine("table: " + (File.Exists(table) ? File.ReadAllText(table) : table));
        }

        /// <summary>
        /// Commands go out on one one-way pipe and events come in on another. Returns the status
        /// from ExecutionCompleted, or -1 if the event pipe closes before one arrives.
        /// </summary>
        private static int RunOverPipes(string endpoint, string jobData, string jobName, bool validate)
        {
            var command = new NamedPipeClientStream(".", AuroraPipeNames.GetCommandPipeName(endpoint), PipeDirection.Out);
            var events = new NamedPipeClientStream(".", AuroraPipeNames.GetEventPipeName(endpoint), PipeDirection.In);
            // Each Connect waits up to 30 seconds and throws if the host has not opened that pipe
            // by then. The command pipe must connect first.
            command.Connect(30000);
            events.Connect(30000);
            // AutoFlush makes each WriteLine reach the host at once, because nothing else flushes
            // the writer.
            var writer = new StreamWriter(command) { AutoFlush = true };
            var reader = new StreamReader(events);
            // send is called from this loop, from the stdin thread through _control, and from pool
            // threads answering arguments. The lock keeps each envelope on its own whole line.
            object writeLock = new object();
            Action<AuroraPipeMessageKind, string, object, string> send = (kind, type, payload, correlationId) =>
            {
                var message = new AuroraPipeMessage
                {
                    Kind = kind,
                    MessageType = type,
                    CorrelationId = correlationId ?? Guid.NewGuid().ToString("N"),
                    PayloadJson = payload == null ? null : AuroraPipeMessageSerializer.SerializePayload(payload)
                };
                lock (writeLock)
                    writer.WriteLine(AuroraPipeMessageSerializer.SerializeEnvelope(message));
            };
            // A control word is sent as the message type itself, with no payload.
            _control = line => send(AuroraPipeMessageKind.Command, line, null, null);

            // Initialize is sent before the job command. LogLevel 6 is the same value the remoting
            // path sets.
            send(AuroraPipeMessageKind.Command, AuroraPipeMessageType.Initialize,
                new AuroraHostInitializeCommand { LogLevel = 6, ShowPrint = true, ShowScriptLines = true }, null);
            send(AuroraPipeMessageKind.Command, validate ? AuroraPipeMessageType.Validate : AuroraPipeMessageType.Execute,
                new AuroraHostExecuteCommand { JobData = jobData, JobName = jobName }, null);

            // Makes SetTablesReceived go out only once, at the first progress event whose
            // IsRunning is false.
            bool tablesReceived = false;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var message = AuroraPipeMessageSerializer.DeserializeEnvelope(line);
                switch (message.MessageType)
                {
                    case AuroraPipeMessageType.ProgressChanged:
                        var progress = AuroraPipeMessageSerializer.DeserializePayload<AuroraHostProgressEvent>(message.PayloadJson);
                        Console.WriteLine("progress: {0} {1}/{2}", progress.ProgressStage, progress.ProgressPosition, progress.ProgressEnd);
                        if (!progress.IsRunning && !tablesReceived)
                        {
                            send(AuroraPipeMessageKind.Command, AuroraPipeMessageType.SetTablesReceived, null, null);
                            tablesReceived = true;
                        }
                        break;
                    case AuroraPipeMessageType.LogsAvailable:
                        // The host lists the newest line first.
                        foreach (string log in Enumerable.Reverse(AuroraPipeMessageSerializer.DeserializePayload<AuroraHostLogsAvailableEvent>(message.PayloadJson).Logs))
                            Console.WriteLine("log: " + log);
                        break;
                    case AuroraPipeMessageType.ErrorsAvailable:
                        foreach (string error in AuroraPipeMessageSerializer.DeserializePayload<AuroraHostErrorsAvailableEvent>(message.PayloadJson).Errors)
                            Console.WriteLine("error: " + error);
                        // Each batch of errors is acknowledged after it is printed.
                        send(AuroraPipeMessageKind.Command, AuroraPipeMessageType.AcknowledgeError, null, null);
                        break;
                    case AuroraPipeMessageType.ArgumentRequested:
                        int index = AuroraPipeMessageSerializer.DeserializePayload<AuroraHostArgumentRequestedEvent>(message.PayloadJson).ArgumentIndex;
                        Console.WriteLine("argument requested: " + index);
                        // The answer is sent later from a pool thread, through the same locked
                        // send.
                        AnswerArgument(value => send(AuroraPipeMessageKind.Command, AuroraPipeMessageType.SetArgumentValue,
                            new AuroraHostSetArgumentValueCommand { Value = value }, null));
                        break;
                    case AuroraPipeMessageType.ResolveVarRequest:
                        string path = AuroraPipeMessageSerializer.DeserializePayload<AuroraHostResolveVarRequest>(message.PayloadJson).Path;
                        Console.WriteLine("variable requested: " + path);
                        // Sent as a Response carrying the request's CorrelationId. A missing file
                        // answers with empty content.
                        send(AuroraPipeMessageKind.Response, AuroraPipeMessageType.ResolveVarResponse,
                            new AuroraHostResolveVarResponse { Path = path, Content = ReadVariable(path) }, message.CorrelationId);
                        break;
                    case AuroraPipeMessageType.CalculatedTablesAvailable:
                        PrintTables(AuroraPipeMessageSerializer.DeserializePayload<AuroraHostCalculatedTablesAvailableEvent>(message.PayloadJson).CalculatedXmlList);
                        break;
                    case AuroraPipeMessageType.Fault:
                        Console.WriteLine("fault: " + AuroraPipeMessageSerializer.DeserializePayload<AuroraHostFaultEvent>(message.PayloadJson).Message);
                        break;
                    case AuroraPipeMessageType.ExecutionCompleted:
                        int status = AuroraPipeMessageSerializer.DeserializePayload<AuroraHostExecutionCompletedEvent>(message.PayloadJson).Status;
                        // Shutdown is sent before returning, and Main then waits for the host to
                        // exit.
                        send(AuroraPipeMessageKind.Command, AuroraPipeMessageType.Shutdown, new AuroraHostShutdownCommand { Reason = "done" }, null);
                        return status;
                }
            }

            // The host closed the event pipe without reporting completion.
            return -1;
        }

        /// <summary>Answers the host's variable requests in remoting mode.</summary>
        private sealed class Bridge : MarshalByRefObject, IAuroraBridge
        {
            /// <summary>
            /// Called by the host through the IPC channel; it prints the path and answers like the
            /// pipes path does.
            /// </summary>
            public string GetVar(string path)
            {
                Console.WriteLine("variable requested: " + path);
                return ReadVariable(path);
            }

            /// <summary>
            /// A null lease keeps the bridge alive for the whole run instead of letting remoting
            /// discard it after its default lease time.
            /// </summary>
            public override object InitializeLifetimeService() => null;
        }

        private static int RunOverRemoting(Process host, string endpoint, string jobData, string jobName, bool validate)
        {
            // The bridge is published under this fresh id, and the host receives the id through
            // proxy.Guid.
            string guid = Guid.NewGuid().ToString("N");
            // The channel's port name is this process id, for example "4321", and the host
            // receives the same id through proxy.ProcessId.
            ChannelServices.RegisterChannel(new IpcChannel(Process.GetCurrentProcess().Id.ToString()), false);
            RemotingServices.Marshal(new Bridge(), guid);

            var proxy = (IAuroraProxy)Activator.GetObject(typeof(IAuroraProxy), "ipc://" + host.Id + "/" + endpoint);
            // The first property set doubles as the connection test. Up to 100 failures are
            // retried 200 ms apart, about 20 seconds; the 101st failure fails the filter and
            // propagates out of Main.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    proxy.LogLevel = 6;
                    break;
                }
                catch (Exception) when (attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
            proxy.ShowPrint = true;
            proxy.ShowScriptLines = true;
            proxy.ProcessId = Process.GetCurrentProcess().Id;
            proxy.Guid = guid;
            // Only the three control words reach this delegate, so anything other than cancel or
            // pause means resume.
            _control = line =>
            {
                if (line == "cancel") proxy.CancelJob();
                else if (line == "pause") proxy.Pause();
                else proxy.ResumeExecution();
            };

            if (validate)
                proxy.Validate(jobData, jobName);
            else
                proxy.Execute(jobData, jobName, false);

            // The host ends once the job has ended, so in each round what it reported is read before
            // whether the job still runs, and one more round follows the end before the tables are
            // acknowledged; any failed call means the host is gone and ends the run with the last
            // status seen.
            string lastProgress = null;
            // lastArgument starts at -1 so that a first request with index 0 is still seen as new.
            // tablesSeen counts the tables already printed.
            int lastArgument = -1, tablesSeen = 0, status = -1;
            bool ended = false;
            try
            {
                while (true)
                {
                    // Logs are printed oldest first, and a null list prints nothing.
                    foreach (string log in Enumerable.Reverse(proxy.Logs ?? new string[0]))
                        Console.WriteLine("log: " + log);
                    var errors = proxy.Errors;
                    foreach (string error in errors ?? new string[0])
                        Console.WriteLine("error: " + error);
                    // Status is read every round so that the catch can return the last value seen.
                    status = proxy.Status;
                    // Any non-null error list is acknowledged, even an empty one.
                    if (errors != null)
                        proxy.AcknowledgeError();
                    string progress = string.Format("progress: {0} {1}/{2}", proxy.ProgressStage, proxy.ProgressPosition, proxy.ProgressEnd);
                    // Progress is printed only when the formatted line changes.
                    if (progress != lastProgress)
                        Console.WriteLine(lastProgress = progress);
                    int argument = proxy.ArgumentIndex;
                    // The same index seen in consecutive rounds counts as one request. Because
                    // lastArgument follows every round, a sequence like 2, -1, 2 queues two
                    // answers.
                    if (argument >= 0 && argument != lastArgument)
                    {
                        Console.WriteLine("argument requested: " + argument);
                        AnswerArgument(proxy.SetArgumentValue);
                    }
                    lastArgument = argument;
                    var tables = proxy.CalculatedXmlList;
                    // Only entries past the count from the last round are printed. If 3 were seen
                    // and the list now holds 5, the last 2 print.
                    PrintTables(tables.Skip(tablesSeen));
                    tablesSeen = tables.Count;
                    if (ended)
                    {
                        // Reached one full round after IsRunning turned false, so this round's
                        // reads have already been printed.
                        proxy.SetTablesReceived();
                        return status;
                    }

                    ended = !proxy.IsRunning;
                    if (!ended)
                        proxy.WaitForActions(250);
                }
            }
            catch (Exception)
            {
                // Waits up to 10 seconds for the host process and prints whether it exited.
                Console.WriteLine("host ended: " + host.WaitForExit(10000));
                return status;
            }
        }
    }
}
