/*
 * Plain message classes hold only public auto-properties and public parameterless constructors,
 * with no logic. That shape lets them be built and read through property setters by a
 * reflection-based serializer such as the JavaScriptSerializer in AuroraPipeMessageSerializer.
 * [Serializable] also allows runtime binary or remoting serialization. Every member keeps the C#
 * default until it is set: null strings and lists, zero ints and false bools.
 */
using System;
using System.Collections.Generic;

namespace Aurora.Core
{
    [Serializable]
    public sealed class AuroraHostInitializeCommand
    {
        public string JobPath { get; set; }
        public int LogLevel { get; set; }
        public bool PopupErrors { get; set; }
        public bool ShowPrint { get; set; }
        public bool ShowScriptLines { get; set; }
    }

    [Serializable]
    public sealed class AuroraHostExecuteCommand
    {
        public string JobData { get; set; }
        public string JobName { get; set; }
        public bool ShowInfo { get; set; }
    }

    [Serializable]
    public sealed class AuroraHostSetArgumentValueCommand
    {
        public string Value { get; set; }
    }

    [Serializable]
    public sealed class AuroraHostProgressEvent
    {
        public int ProgressPosition { get; set; }
        public int ProgressEnd { get; set; }
        public string ProgressStage { get; set; }
        public bool IsRunning { get; set; }
    }

    [Serializable]
    public sealed class AuroraHostExecutionCompletedEvent
    {
        public int Status { get; set; }
        public bool InfoSeen { get; set; }
    }

    [Serializable]
    public sealed class AuroraHostArgumentRequestedEvent
    {
        public int ArgumentIndex { get; set; }
    }

    /// <summary>
    /// The request carries only a path string; any lookup rule for it lives with whoever handles
    /// the request.
    /// </summary>
    [Serializable]
    public sealed class AuroraHostResolveVarRequest
    {
        public string Path { get; set; }
    }

    /// <summary>
    /// Path appears here as well as in the request, so a response holds both the key and its
    /// Content.
    /// </summary>
    [Serializable]
    public sealed class AuroraHostResolveVarResponse
    {
        public string Path { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// Logs stays null unless it is assigned or the incoming JSON supplies it, so a reader must
    /// check it for null before iterating. The same holds for Errors and CalculatedXmlList below.
    /// </summary>
    [Serializable]
    public sealed class AuroraHostLogsAvailableEvent
    {
        public List<string> Logs { get; set; }
    }

    [Serializable]
    public sealed class AuroraHostErrorsAvailableEvent
    {
        public List<string> Errors { get; set; }
    }

    [Serializable]
    public sealed class AuroraHostCalculatedTablesAvailableEvent
    {
        public List<string> CalculatedXmlList { get; set; }
    }

    [Serializable]
    public sealed class AuroraHostFaultEvent
    {
        public string Message { get; set; }
        public string Details { get; set; }
    }

    [Serializable]
    public sealed class AuroraHostReadyEvent
    {
        public string EndpointId { get; set; }
        public int HostProcessId { get; set; }
        public int ParentProcessId { get; set; }
        public string Transport { get; set; }
    }

    [Serializable]
    public sealed class AuroraHostShutdownCommand
    {
        public string Reason { get; set; }
    }
}
