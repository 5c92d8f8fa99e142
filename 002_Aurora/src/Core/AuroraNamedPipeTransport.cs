/*
 * Builds the pair of pipe names for one endpoint and defines the envelope that carries a typed
 * payload as a JSON string.
 */
using System;

namespace Aurora.Core
{
    public static class AuroraPipeNames
    {
        /// <summary>
        /// Command and event names share one normalized id, for example " job1 " gives
        /// "Aurora.Command.job1" and "Aurora.Event.job1".
        /// </summary>
        public static string GetCommandPipeName(string endpointId)
        {
            return "Aurora.Command." + NormalizeEndpointId(endpointId);
        }

        public static string GetEventPipeName(string endpointId)
        {
            return "Aurora.Event." + NormalizeEndpointId(endpointId);
        }

        /// <summary>
        /// Null, empty or whitespace-only ids all map to "default", so callers that omit an id
        /// still land on the same pair of names.
        /// </summary>
        private static string NormalizeEndpointId(string endpointId)
        {
            return string.IsNullOrWhiteSpace(endpointId) ? "default" : endpointId.Trim();
        }
    }

    /// <summary>
    /// PayloadJson holds a second, separately serialized object, and MessageType is the only field
    /// in the envelope that names it.
    /// </summary>
    [Serializable]
    public sealed class AuroraPipeMessage
    {
        public AuroraPipeMessageKind Kind { get; set; }
        public string MessageType { get; set; }
        public string JobId { get; set; }
        public string CorrelationId { get; set; }
        public string PayloadJson { get; set; }
    }
}
