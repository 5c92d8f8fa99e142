/*
 * Defines the shared vocabulary of the host link: which transport the host uses, how a pipe
 * message is classed, and the string names that identify each message type, most of which match
 * IAuroraProxy members.
 */
namespace Aurora.Core
{
    /// <summary>
    /// Explicit values fix each member's number, so reordering the members does not change it.
    /// </summary>
    public enum AuroraHostTransportMode
    {
        Remoting = 0,
        NamedPipes = 1
    }

    public enum AuroraPipeMessageKind
    {
        Command = 0,
        Event = 1,
        Response = 2
    }

    public static class AuroraPipeMessageType
    {
        /// <summary>
        /// The names from here to Shutdown cover IAuroraProxy's commands plus initialization and
        /// shutdown; the group below carries notifications and variable lookups.
        /// </summary>
        public const string Initialize = "initialize";
        public const string Execute = "execute";
        public const string Validate = "validate";
        public const string Cancel = "cancel";
        public const string Pause = "pause";
        public const string Resume = "resume";
        public const string AcknowledgeError = "acknowledge-error";
        public const string SetArgumentValue = "set-argument-value";
        public const string SetTablesReceived = "set-tables-received";
        public const string Shutdown = "shutdown";

        public const string Ready = "ready";
        public const string ProgressChanged = "progress-changed";
        public const string LogsAvailable = "logs-available";
        public const string ErrorsAvailable = "errors-available";
        public const string ArgumentRequested = "argument-requested";
        public const string CalculatedTablesAvailable = "calculated-tables-available";
        public const string ExecutionCompleted = "execution-completed";
        public const string ResolveVarRequest = "resolve-var-request";
        public const string ResolveVarResponse = "resolve-var-response";

        public const string Fault = "fault";
    }
}
