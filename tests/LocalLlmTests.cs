/*
 * Runs PluginHost.exe under Mono once per call with the LLMInference plug-in, a method name and
 * its arguments, and splits the output into a status line and a payload. Environment gives each
 * test a fresh home and points the endpoint and the installer URL at the LlmServer.exe process
 * that the collection fixture runs. The tests cover model pulls, generation and classification,
 * saved and reset settings, install and server setup, and error replies.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Aurora.Tests
{
    /// <summary>LLMInference through PluginHost against the Ollama routes of the LLM stand-in server.</summary>
    [Collection("LLM stand-in")]
    public class LocalLlmTests
    {
        private static string[] Call(Dictionary<string, string> environment, params string[] args)
        {
            // Each argument is wrapped in double quotes with its inner quotes escaped, so text
            // with spaces or quotes reaches the plug-in as one argument.
            string arguments = "LLMInference " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
            // Trailing newlines are dropped, and the output is then split at its first newline
            // only, so a payload holding newlines stays whole.
            return Processes.Run(Processes.Mono("PluginHost.exe", arguments, environment), 120000).Output.TrimEnd('\n').Split(new[] { '\n' }, 2);
        }

        private static Dictionary<string, string> Environment(string endpoint = null)
        {
            var environment = Processes.HomeIn(Processes.NewTempDirectory());
            // A null endpoint falls back to the fixture's server, while the installer URL always
            // points at that server's install.sh.
            environment["AURORA_LLM_ENDPOINT"] = endpoint ?? LlmStandIn.Url;
            environment["AURORA_OLLAMA_INSTALLER_URL"] = LlmStandIn.Url + "/install.sh";
            return environment;
        }

        [Fact]
        public void ModelsArePulledThenGenerateAndClassify()
        {
            var environment = Environment();
            environment["AURORA_LLM_MODEL"] = "phi3";

            // Status is none before any pull. The first ensureModel pulls the model, after which
            // the status reports 100 percent and a second ensureModel reports pulled false.
            Assert.Equal(new[] { "OK", "{\"model\":\"phi3\",\"status\":\"none\"}" }, Call(environment, "getModelPullStatus"));
            Assert.Equal(new[] { "OK", "{\"action\":\"ensureModel\",\"model\":\"phi3\",\"available\":true,\"pulled\":true,\"status\":\"success\"}" }, Call(environment, "ensureModel"));
            Assert.Contains("\"percent\":100", Call(environment, "getModelPullStatus")[1]);
            Assert.Contains("\"pulled\":false", Call(environment, "ensureModel")[1]);
            Assert.Contains("{\"name\":\"phi3\",\"model\":\"phi3\"}", Call(environment, "models")[1]);

            var health = Call(environment, "health");
            Assert.Equal("OK", health[0]);
            Assert.Contains("\"model\":\"phi3\"", health[1]);

            // The model named in the call, llama3.2, is the one that answers, not the phi3 set in
            // AURORA_LLM_MODEL.
            Assert.Equal(new[] { "OK", "llama3.2 read 2 words; the last one was \"there\"." }, Call(environment, "generate", "hello there", "llama3.2"));
            var classified = Call(environment, "classifyVarBlock", "*Q1 *SNG: Rate\n1: bad\n2: meh\n3: ok\n4: good\n5: great\n6: superb\n7: best\n98: Don't know");
            // Codes 1 to 7 are classed as a 7-point scale, and 98 is listed for exclusion.
            Assert.Equal(new[] { "OK", "{\"scale_type\":\"scale_7\",\"exclude_codes\":[98],\"confidence\":0.9,\"reason\":\"codes 1-7 form the scale\"}" }, classified);
        }

        [Fact]
        public void SettingsAreSavedAndReset()
        {
            // No endpoint variables are set here, so only the saved settings count.
            var environment = Processes.HomeIn(Processes.NewTempDirectory());
            // The arguments are provider, endpoint, model, timeout seconds and temperature. The
            // reply shows the provider lower-cased and the endpoint's trailing slash removed.
            var saved = Call(environment, "saveSettings", "Ollama", LlmStandIn.Url + "/", "mistral", "60", "0.4");
            Assert.Equal(new[] { "OK", "{\"provider\":\"ollama\",\"endpoint\":\"" + LlmStandIn.Url + "\",\"model\":\"mistral\",\"timeoutSeconds\":60,\"temperature\":0.4,\"gpuMode\":\"auto\",\"gpuLayers\":0}" }, saved);
            // getSettings returns exactly what saveSettings replied, so the values were stored
            // under the temporary home.
            Assert.Equal(saved, Call(environment, "getSettings"));

            // A bad timeout or temperature keeps the saved value.
            Assert.Contains("\"timeoutSeconds\":60,\"temperature\":0.4", Call(environment, "saveSettings", "", "", "", "-5", "7")[1]);

            // Reset restores the defaults: the local endpoint, model llama3.2, 120 s and
            // temperature 0.1.
            Assert.Equal(new[] { "OK", "{\"provider\":\"ollama\",\"endpoint\":\"http://localhost:11434\",\"model\":\"llama3.2\",\"timeoutSeconds\":120,\"temperature\":0.1,\"gpuMode\":\"auto\",\"gpuLayers\":0}" }, Call(environment, "resetSettings"));
        }

        [Fact]
        public void SetupInstallsStartsAndPullsAndStatusTellsIt()
        {
            // Nothing listens on this port yet, so setup must install and start a server of its
            // own; the finally block kills that server by its command line because it is not the
            // fixture's process.
            int port = LlmStandIn.FreePort();
            string endpoint = "http://127.0.0.1:" + port;
            var environment = Environment(endpoint);
            try
            {
                var before = Call(environment, "getSetupStatus");
                Assert.Contains("\"installed\":false,\"executable\":null,\"serverRunning\":false", before[1]);

                // The reply holds one JSON object per step: install, startServer and ensureModel.
                var setup = Call(environment, "setupOllama", "ollama", endpoint, "qwen2.5", "", "");
                Assert.Equal("OK", setup[0]);
                Assert.Contains("{\"action\":\"install\",\"installed\":true", setup[1]);
                Assert.Contains("{\"action\":\"startServer\",\"serverRunning\":true}", setup[1]);
                Assert.Contains("{\"action\":\"ensureModel\",\"model\":\"qwen2.5\",\"available\":true,\"pulled\":true", setup[1]);

                var after = Call(environment, "getSetupStatus");
                Assert.Contains("\"installed\":true", after[1]);
                Assert.Contains("\"serverRunning\":true,\"version\":\"0.0.0-standin\"", after[1]);
                Assert.Contains("\"model\":\"qwen2.5\",\"modelAvailable\":true", after[1]);

                // An installer that fills its standard error pipe before it writes its output.
                string executable = Path.Combine(environment["XDG_DATA_HOME"], "Programs", "Ollama", "ollama");
                // Removing the executable that setup installed means installOllama has to install
                // it again.
                File.Delete(executable);
                string installer = Path.Combine(environment["HOME"], "install.sh");
                // 204800 bytes go to standard error before any standard output, so the plug-in
                // must drain both streams while it waits for the installer, or the run would
                // stall.
                File.WriteAllText(installer, "head -c 204800 /dev/zero | tr '\\0' '#' >&2\nprintf '#!/bin/sh\\n' > \"$OLLAMA_INSTALL_DIR/ollama\"\nchmod +x \"$OLLAMA_INSTALL_DIR/ollama\"\necho installed\n");
                // A file URI, so the installer is read from disk rather than fetched from the
                // server.
                environment["AURORA_OLLAMA_INSTALLER_URL"] = new System.Uri(installer).AbsoluteUri;
                Assert.Contains("\"installed\":true,\"executable\":\"" + executable + "\",\"exitCode\":0", Call(environment, "installOllama")[1]);
            }
            finally
            {
                Process.Start("pkill", "-f \"LlmServer.exe " + port + "\"").WaitForExit();
            }
        }

        [Fact]
        public void FailuresComeBackAsErrors()
        {
            var environment = Environment();
            environment["AURORA_LLM_PROVIDER"] = "openai";
            // Any provider other than ollama is refused with NotSupportedException.
            Assert.Equal(new[] { "ERROR", "NotSupportedException: Only the 'ollama' provider is supported in this plugin version." }, Call(environment, "health"));

            // A free port with nothing listening gives ConnectFailure.
            var down = Call(Environment("http://127.0.0.1:" + LlmStandIn.FreePort()), "generate", "hi");
            Assert.Equal(new[] { "ERROR", "InvalidOperationException: Ollama request /api/generate failed: ConnectFailure." }, down);

            // A model the server has not pulled gives a 404, and the server's text is kept in the
            // message.
            var missing = Call(Environment(), "generate", "hi", "not-pulled");
            Assert.Contains("/api/generate failed: 404 Not Found.", missing[1]);
            Assert.Contains("not found, try pulling it first", missing[1]);

            // An unknown method name comes back with no exception type before its message.
            Assert.Equal(new[] { "ERROR", "Unsupported LLM plugin method: nothing" }, Call(Environment(), "nothing"));
        }
    }
}
