/*
 * Starts the host process that serves AuroraProxy to a parent process. Main reads the parent
 * process id, an endpoint id and optional flags, points native DLL loading at the right runtime
 * folder, and writes a trace line. With the pipes flag it hands control to
 * NamedPipeAuroraHostServer until Run returns; otherwise it publishes AuroraProxy over a .NET
 * Remoting IPC channel, polls until the parent exits or WaitFinished reports completion, then
 * unregisters the channel.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using Aurora.Core;

namespace Aurora.Host
{
    internal static class Program
    {
        /// <summary>
        /// Set only on the Remoting path; CleanUpProcess unregisters it.
        /// </summary>
        private static IpcChannel _ipcServer;
        private static int _parentProcessId;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        [MTAThread]
        private static void Main(string[] args)
        {
            var options = ParseOptions(args);
            // With fewer than two arguments there is no parent or endpoint to work with, so the
            // host exits at once.
            if (options == null)
                return;

            ConfigureNativeRuntimeDirectory(options);
            AppendHostTrace(string.Format(
                CultureInfo.InvariantCulture,
                "program.runtime\ttransport={0}\tdebugFlag={1}\tnative-runtime={2}",
                options.TransportMode,
                options.DebugEnabled,
                options.DebugEnabled ? "debug" : "release"));

            if (options.TransportMode == AuroraHostTransportMode.NamedPipes)
            {
                using (var pipeServer = new NamedPipeAuroraHostServer(options.EndpointId, options.ParentProcessId))
                {
                    pipeServer.Run();
                }

                // The pipe server owns the whole session, so the Remoting setup and CleanUpProcess
                // below are skipped.
                return;
            }

            // Clears any channels already registered in this process, so only the channel created
            // below serves requests.
            foreach (IChannel registeredChannel in ChannelServices.RegisteredChannels)
                ChannelServices.UnregisterChannel(registeredChannel);

            var channelProperties = new Hashtable
            {
                ["portName"] = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture),
                ["authorizedGroup"] = GetCurrentUserAccountName()
            };
            var serverProvider = new BinaryServerFormatterSinkProvider
            {
                TypeFilterLevel = TypeFilterLevel.Low
            };
            _ipcServer = new IpcChannel(channelProperties, null, serverProvider);
            ChannelServices.RegisterChannel(_ipcServer, false);
            // Singleton mode routes every client call on the endpoint URI to one shared
            // AuroraProxy instance.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(AuroraProxy), options.EndpointId, WellKnownObjectMode.Singleton);

            _parentProcessId = options.ParentProcessId;

            // Each pass gives WaitFinished 2000; the loop ends when the parent is no longer alive
            // or WaitFinished returns true, whichever comes first.
            while (IsParentAlive() && !AuroraProxy.WaitFinished(2000))
            {
            }

            CleanUpProcess();
        }

        private static HostStartupOptions ParseOptions(string[] args)
        {
            if (args == null || args.Length < 2)
                return null;

            // A non-numeric first argument makes int.Parse throw, ending Main with an unhandled
            // exception.
            var options = new HostStartupOptions
            {
                TransportMode = AuroraHostTransportMode.Remoting,
                ParentProcessId = int.Parse(args[0], CultureInfo.InvariantCulture),
                EndpointId = args[1]
            };

            // For example, the arguments 1234 jobs debug --transport=pipes give parent 1234,
            // endpoint jobs, debug on and the pipe transport; unrecognized flags are ignored.
            for (var index = 2; index < args.Length; ++index)
            {
                var arg = args[index];
                if (string.IsNullOrWhiteSpace(arg))
                    continue;

                if (string.Equals(arg, "debug", StringComparison.OrdinalIgnoreCase))
                {
                    options.DebugEnabled = true;
                    continue;
                }

                if (string.Equals(arg, "--transport=pipes", StringComparison.OrdinalIgnoreCase))
                {
                    options.TransportMode = AuroraHostTransportMode.NamedPipes;
                    continue;
                }
            }

            return options;
        }

        private static void ConfigureNativeRuntimeDirectory(HostStartupOptions options)
        {
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrEmpty(baseDirectory))
                return;

            // The debug build of the adapter carries a trailing d in its file name.
            var immutableRuntimeDllName = options.DebugEnabled
                ? "Aurora.Adapterd.dll"
                : "Aurora.Adapter.dll";
            var immutableRuntimePath = Path.Combine(baseDirectory, immutableRuntimeDllName);
            // An adapter next to the executable wins; the AuroraNativeDebug or AuroraNativeRelease
            // subfolder is used only when that adapter is absent, and nothing changes when neither
            // exists.
            if (File.Exists(immutableRuntimePath))
            {
                SetDllDirectory(baseDirectory);
                return;
            }

            var runtimeDirectory = Path.Combine(
                baseDirectory,
                options.DebugEnabled ? "AuroraNativeDebug" : "AuroraNativeRelease");
            if (!Directory.Exists(runtimeDirectory))
                return;

            SetDllDirectory(runtimeDirectory);
        }

        private static void AppendHostTrace(string message)
        {
            // AuroraTraceDebug.IsEnabled gates all file access, so with it off no directory is
            // created.
            if (!AuroraTraceDebug.IsEnabled)
                return;

            // Any failure is swallowed, so tracing cannot stop the host from starting.
            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Aurora",
                    "AuroraDiagnostics");
                Directory.CreateDirectory(directory);

                // Each line holds local time, tick count, thread id and message, separated by
                // tabs.
                var line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}{4}",
                    DateTime.Now,
                    Environment.TickCount,
                    System.Threading.Thread.CurrentThread.ManagedThreadId,
                    message ?? string.Empty,
                    Environment.NewLine);
                File.AppendAllText(Path.Combine(directory, "aurora_pipe_host_trace.tsv"), line, System.Text.Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static string GetCurrentUserAccountName()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return identity.Name;
            }
        }

        private static bool IsParentAlive()
        {
            var alive = true;
            try
            {
                // Mono keeps the handle of a process it has opened, so only HasExited tells
                // that the parent is gone.
                using (var parent = Process.GetProcessById(_parentProcessId))
                    alive = !parent.HasExited;
            }
            catch
            {
                // Any exception, such as there being no process with that id, counts as the parent
                // having exited.
                alive = false;
            }
            return alive;
        }

        private static void CleanUpProcess()
        {
            try
            {
                ChannelServices.UnregisterChannel(_ipcServer);
            }
            catch (Exception exception)
            {
                // A failure to unregister is written to the Windows event log under this source
                // name.
                EventLog.WriteEntry("Aurora Remoting Host", exception.Message, EventLogEntryType.Error);
            }
        }

        private sealed class HostStartupOptions
        {
            public AuroraHostTransportMode TransportMode { get; set; }

            public int ParentProcessId { get; set; }

            public string EndpointId { get; set; }

            public bool DebugEnabled { get; set; }
        }
    }
}
