/*
 * Checks three parts of Aurora.Core: how command and event pipe names are built from an endpoint
 * id, the round trip of pipe messages through AuroraPipeMessageSerializer, and which values of the
 * trace-debug environment variable turn it on.
 */
using System;
using Aurora.Core;
using Xunit;

namespace Aurora.Tests
{
    public class CoreProtocolTests
    {
        /// <summary>
        /// A null or blank id falls back to "default", and any other id is trimmed, so "  job-7 "
        /// gives "Aurora.Command.job-7".
        /// </summary>
        [Theory]
        [InlineData(null, "default")]
        [InlineData("   ", "default")]
        [InlineData("  job-7 ", "job-7")]
        public void PipeNamesShareOneNormalizedEndpoint(string endpointId, string expected)
        {
            Assert.Equal("Aurora.Command." + expected, AuroraPipeNames.GetCommandPipeName(endpointId));
            Assert.Equal("Aurora.Event." + expected, AuroraPipeNames.GetEventPipeName(endpointId));
        }

        [Fact]
        public void EnvelopeAndPayloadSurviveARoundTrip()
        {
            var payload = new AuroraHostExecuteCommand { JobData = "LOG a\r\n\"q\"", JobName = "job", ShowInfo = true };
            var envelope = new AuroraPipeMessage
            {
                Kind = AuroraPipeMessageKind.Command,
                MessageType = AuroraPipeMessageType.Execute,
                CorrelationId = "c1",
                PayloadJson = AuroraPipeMessageSerializer.SerializePayload(payload)
            };

            // The job data holds CRLF and quotes, but the envelope must still serialize to a
            // single line with no newline.
            string line = AuroraPipeMessageSerializer.SerializeEnvelope(envelope);
            Assert.DoesNotContain("\n", line);
            var read = AuroraPipeMessageSerializer.DeserializeEnvelope(line);
            var readPayload = AuroraPipeMessageSerializer.DeserializePayload<AuroraHostExecuteCommand>(read.PayloadJson);

            Assert.Equal(AuroraPipeMessageKind.Command, read.Kind);
            // The MessageType set from AuroraPipeMessageType.Execute is read back as the string
            // "execute".
            Assert.Equal("execute", read.MessageType);
            Assert.Equal("c1", read.CorrelationId);
            Assert.Equal(payload.JobData, readPayload.JobData);
            Assert.True(readPayload.ShowInfo);
            // Blank envelope text and an empty payload both deserialize to null instead of
            // throwing.
            Assert.Null(AuroraPipeMessageSerializer.DeserializeEnvelope("  "));
            Assert.Null(AuroraPipeMessageSerializer.DeserializePayload<AuroraHostExecuteCommand>(""));
        }

        /// <summary>
        /// Only 1, true, yes and on enable tracing, in any case and with surrounding spaces. Other
        /// words such as "enabled" and the empty string do not.
        /// </summary>
        [Theory]
        [InlineData("1", true)]
        [InlineData(" TRUE ", true)]
        [InlineData("yes", true)]
        [InlineData("On", true)]
        [InlineData("0", false)]
        [InlineData("false", false)]
        [InlineData("enabled", false)]
        [InlineData("", false)]
        public void TraceSwitchAcceptsOnlyItsWords(string value, bool enabled)
        {
            // The variable is process-wide, so its value is saved and restored in finally, keeping
            // other tests unaffected.
            string saved = Environment.GetEnvironmentVariable(AuroraTraceDebug.EnvironmentVariableName);
            try
            {
                Environment.SetEnvironmentVariable(AuroraTraceDebug.EnvironmentVariableName, value);
                Assert.Equal(enabled, AuroraTraceDebug.IsEnabled);
                // Applying false is expected to remove the variable, not set it to a false word.
                AuroraTraceDebug.ApplyProcessSetting(false);
                Assert.Null(Environment.GetEnvironmentVariable(AuroraTraceDebug.EnvironmentVariableName));
            }
            finally
            {
                Environment.SetEnvironmentVariable(AuroraTraceDebug.EnvironmentVariableName, saved);
            }
        }
    }
}
