/*
 * Converts pipe envelopes and their payloads to and from JSON through one shared
 * JavaScriptSerializer. Callers serialize the payload first, store it in
 * AuroraPipeMessage.PayloadJson, and then serialize the envelope, so a reader reverses the two
 * steps.
 */
using System.Web.Script.Serialization;

namespace Aurora.Core
{
    public static class AuroraPipeMessageSerializer
    {
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static string SerializeEnvelope(AuroraPipeMessage message)
        {
            return Serializer.Serialize(message);
        }

        /// <summary>
        /// Blank or whitespace input returns null instead of throwing. Malformed non-blank JSON
        /// still throws from Deserialize.
        /// </summary>
        public static AuroraPipeMessage DeserializeEnvelope(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? null : Serializer.Deserialize<AuroraPipeMessage>(json);
        }

        public static string SerializePayload<T>(T payload)
        {
            return Serializer.Serialize(payload);
        }

        /// <summary>
        /// Blank input yields default(T): null for classes, zero or false for value types.
        /// </summary>
        public static T DeserializePayload<T>(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? default(T) : Serializer.Deserialize<T>(json);
        }
    }
}
