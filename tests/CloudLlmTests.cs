using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Aurora.Tests
{
    /// <summary>CloudLLMInference through PluginHost against the LLM stand-in server.</summary>
    [Collection("LLM stand-in")]
    public class CloudLlmTests
    {
        /// <summary>
        /// A single-choice question with codes 1 to 5 and a "Hard to say" code 9, which the
        /// classification test expects to be excluded from a five-point scale.
        /// </summary>
        private const string Block = "*Q5 *SNG: How satisfied are you?\n1: Very dissatisfied\n2: Dissatisfied\n3: Neutral\n4: Satisfied\n5: Very satisfied\n9: Hard to say";

        /// <summary>
        /// Wraps each argument in double quotes and backslash-escapes any inner quotes, so "Hello
        /// big world" reaches the plugin as one argument. The output's trailing newlines are
        /// trimmed and it is split only at the first newline, so "OK\n{...}\n" gives ["OK",
        /// "{...}"]. Output with no newline gives a single element.
        /// </summary>
        private static string[] Call(Dictionary<string, string> environment, params string[] args)
        {
            string arguments = "CloudLLMInference " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
            var run = Processes.Run(Processes.Mono("PluginHost.exe", arguments, environment));
            return run.Output.TrimEnd('\n').Split(new[] { '\n' }, 2);
        }

        private static Dictionary<string, string> Environment(string provider, string key = LlmStandIn.ApiKey, string endpoint = null)
        {
            var environment = Processes.HomeIn(Processes.NewTempDirectory());
            environment["AURORA_CLOUD_LLM_PROVIDER"] = provider;
            environment["AURORA_CLOUD_LLM_ENDPOINT"] = endpoint ?? LlmStandIn.Url + "/v1";
            environment["AURORA_CLOUD_LLM_API_KEY"] = key;
            return environment;
        }

        /// <summary>
        /// Each provider is paired with the model name its health output and generation reply are
        /// expected to carry when no model is given.
        /// </summary>
        [Theory]
        [InlineData("openai", "gpt-5-mini")]
        [InlineData("gemini", "gemini-2.5-flash")]
        public void HealthModelsGenerateAndClassifyReachTheProvider(string provider, string model)
        {
            var environment = Environment(provider);

            var health = Call(environment, "health");
            Assert.Equal("OK", health[0]);
            Assert.Contains("\"model\":\"" + model + "\"", health[1]);
            Assert.Contains("\"hasApiKey\":true", health[1]);

            var models = Call(environment, "models");
            Assert.Equal("OK", models[0]);
            Assert.Contains(model, models[1]);

            Assert.Equal(new[] { "OK", model + " read 3 words; the last one was \"world\"." }, Call(environment, "generate", "Hello big world"));

            var classified = Call(environment, "classifyVarBlock", Block);
            Assert.Equal(new[] { "OK", "{\"scale_type\":\"scale_5\",\"exclude_codes\":[9],\"confidence\":0.9,\"reason\":\"codes 1-5 form the scale\"}" }, classified);
        }

        [Fact]
        public void SettingsAreSavedKeptAndReset()
        {
            var environment = Processes.HomeIn(Processes.NewTempDirectory());
            string endpoint = LlmStandIn.Url + "/v1beta";

            // The arguments are provider, endpoint, model, API key and timeout. The reply maps
            // "gemini" to "google-gemini", turns the timeout "30" into a number, and includes the
            // key itself.
            var saved = Call(environment, "saveSettings", "gemini", endpoint, "gemini-2.0-flash", LlmStandIn.ApiKey, "30");
            Assert.Equal("OK", saved[0]);
            Assert.Equal("{\"provider\":\"google-gemini\",\"endpoint\":\"" + endpoint + "\",\"model\":\"gemini-2.0-flash\",\"timeoutSeconds\":30,\"hasApiKey\":true,\"apiKey\":\"" + LlmStandIn.ApiKey + "\"}", saved[1]);
            // getSettings must return exactly the status and JSON that saveSettings returned.
            Assert.Equal(saved, Call(environment, "getSettings"));
            Assert.StartsWith("gemini-2.0-flash read", Call(environment, "generate", "from saved settings")[1]);

            // Without the key argument the saved key stays; a model of the other provider is replaced.
            var kept = Call(environment, "saveSettings", "openai", LlmStandIn.Url + "/v1", "gemini-2.0-flash");
            Assert.Contains("\"model\":\"gpt-5-mini\"", kept[1]);
            Assert.Contains("\"apiKey\":\"" + LlmStandIn.ApiKey + "\"", kept[1]);

            // Resetting must drop the saved key, both in its own reply and in a later getSettings.
            var reset = Call(environment, "resetSettings");
            Assert.Contains("\"hasApiKey\":false", reset[1]);
            Assert.Contains("\"hasApiKey\":false", Call(environment, "getSettings")[1]);

            var predefined = Call(environment, "predefinedModels");
            Assert.Contains("\"google-gemini\":[\"gemini-2.5-pro\"", predefined[1]);
        }

        [Fact]
        public void FailuresComeBackAsErrors()
        {
            // With an empty key the plugin fails with its own message rather than an HTTP status.
            Assert.Equal(new[] { "ERROR", "InvalidOperationException: API key is required for cloud LLM requests." }, Call(Environment("openai", key: ""), "models"));

            var wrongKey = Call(Environment("openai", key: "wrong"), "models");
            Assert.Equal("ERROR", wrongKey[0]);
            Assert.Contains("401 Unauthorized", wrongKey[1]);

            var wrongGeminiKey = Call(Environment("gemini", key: "wrong"), "generate", "hi");
            Assert.Contains("401 Unauthorized", wrongGeminiKey[1]);

            var unknownModel = Call(Environment("gemini"), "generate", "hi", "gemini-9");
            Assert.Contains("404 Not Found", unknownModel[1]);
            Assert.EndsWith("Check that the selected model belongs to the selected cloud provider.", unknownModel[1]);

            // Points the endpoint at a port from LlmStandIn.FreePort, where the test expects
            // nothing to be listening, so the request fails with ConnectFailure.
            var down = Call(Environment("openai", endpoint: "http://127.0.0.1:" + LlmStandIn.FreePort() + "/v1"), "health");
            Assert.Equal(new[] { "ERROR", "InvalidOperationException: Cloud LLM request /models failed: ConnectFailure." }, down);

            // An unknown method name yields an error line that repeats the method name.
            Assert.Equal(new[] { "ERROR", "Unsupported Cloud LLM plugin method: nothing" }, Call(Environment("openai"), "nothing"));
        }
    }
}
