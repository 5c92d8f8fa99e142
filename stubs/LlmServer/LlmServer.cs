// Stand-in for the LLM services the plug-ins call (OpenAI, Google Gemini and a local Ollama
// server), which cannot be reached here. It serves only the routes the plug-ins request, on
// 127.0.0.1, and computes every answer from the request:
//   mono LlmServer.exe <port> [--key API_KEY] [--ollama-model NAME]...
// A VAR-block classification prompt gets the JSON object the prompt asks for, classified from the
// block's answer codes; any other prompt gets a plain reply derived from its text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace LlmServer
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly List<string> OpenAiModels = new List<string> { "gpt-5-mini", "gpt-4.1-mini" };
        private static readonly List<string> GeminiModels = new List<string> { "gemini-2.5-flash", "gemini-2.0-flash" };
        private static readonly List<string> OllamaModels = new List<string>();
        private static string _apiKey;
        private static int _port;

        private static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out _port))
            {
                Console.Error.WriteLine("usage: LlmServer <port> [--key API_KEY] [--ollama-model NAME]...");
                return 2;
            }

            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--key") _apiKey = args[i + 1];
                else if (args[i] == "--ollama-model") OllamaModels.Add(args[i + 1]);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
            listener.Start();
            Console.WriteLine("LLM stand-in server listening on 127.0.0.1:" + _port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                Route(context, context.Request.Url.AbsolutePath, body);
            }
            catch (Exception ex)
            {
                Reply(context, 500, new { error = new { message = ex.Message } });
            }
        }

        private static void Route(HttpListenerContext context, string path, string body)
        {
            HttpListenerRequest request = context.Request;
            string method = request.HttpMethod;

            // Ollama: no key.
            if (path == "/" && method == "GET") { ReplyText(context, 200, "Ollama is running"); return; }
            // Real Ollama reports its own version here; this stub always reports the same fixed
            // string.
            if (path == "/api/version") { Reply(context, 200, new { version = "0.0.0-standin" }); return; }
            if (path == "/api/tags") { Reply(context, 200, new { models = ModelsOf(OllamaModels).Select(m => new { name = m, model = m }) }); return; }
            // Ollama streams generate replies unless "stream" is false. This stub ignores "stream"
            // and always sends one JSON object, with text from Answer rather than a model.
            if (path == "/api/generate" && method == "POST") { OllamaGenerate(context, body); return; }
            // Any name is accepted and added, with sizes computed from the name's length, whereas
            // Ollama fails the pull of a model its registry lacks.
            if (path == "/api/pull" && method == "POST") { OllamaPull(context, body); return; }
            if (path == "/install.sh") { ReplyText(context, 200, InstallScript()); return; }

            // Google Gemini: the key is a query parameter.
            if (path.EndsWith(":generateContent") || (path.EndsWith("/models") && request.QueryString["key"] != null))
            {
                // Gemini also accepts the key in an x-goog-api-key header. This stub checks only
                // the key query parameter.
                if (request.QueryString["key"] != _apiKey)
                {
                    Reply(context, 401, new { error = new { code = 401, message = "API key not valid. Please pass a valid API key.", status = "UNAUTHENTICATED" } });
                    return;
                }
                if (method == "GET")
                {
                    Reply(context, 200, new { models = ModelsOf(GeminiModels).Select(m => new { name = "models/" + m, displayName = m }) });
                    return;
                }
                string model = path.Substring(path.LastIndexOf("/models/", StringComparison.Ordinal) + 8);
                model = model.Substring(0, model.Length - ":generateContent".Length);
                if (!ModelsOf(GeminiModels).Contains(model))
                {
                    Reply(context, 404, new { error = new { code = 404, message = "models/" + model + " is not found for API version v1beta, or is not supported for generateContent.", status = "NOT_FOUND" } });
                    return;
                }
                var request2 = Json.Deserialize<Dictionary<string, object>>(body);
                // Only the first part of the first content is read, while Gemini uses every
                // content and part of the request.
                string prompt = Text(request2, "contents", "parts");
                Reply(context, 200, new { candidates = new[] { new { content = new { role = "model", parts = new[] { new { text = Answer(model, prompt) } } } } } });
                return;
            }

            // OpenAI: a bearer key.
            if (path.EndsWith("/models") || path.EndsWith("/responses"))
            {
                if (request.Headers["Authorization"] != "Bearer " + _apiKey)
                {
                    Reply(context, 401, new { error = new { message = "Incorrect API key provided.", type = "invalid_request_error", code = "invalid_api_key" } });
                    return;
                }
                if (method == "GET")
                {
                    Reply(context, 200, new { @object = "list", data = ModelsOf(OpenAiModels).Select(m => new { id = m, @object = "model", owned_by = "standin" }) });
                    return;
                }
                var parsed = Json.Deserialize<Dictionary<string, object>>(body);
                string model = Convert.ToString(parsed["model"]);
                if (!ModelsOf(OpenAiModels).Contains(model))
                {
                    Reply(context, 404, new { error = new { message = "The model `" + model + "` does not exist or you do not have access to it.", code = "model_not_found" } });
                    return;
                }
                // The input is converted as one value. The OpenAI Responses API also accepts a
                // list of input items, which this stub does not unpack.
                string answer = Answer(model, Convert.ToString(parsed["input"]));
                Reply(context, 200, new
                {
                    id = "resp_" + Guid.NewGuid().ToString("N"),
                    @object = "response",
                    model,
                    output = new[] { new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text = answer } } } }
                });
                return;
            }

            Reply(context, 404, new { error = "not found: " + path });
        }

        private static void OllamaGenerate(HttpListenerContext context, string body)
        {
            var parsed = Json.Deserialize<Dictionary<string, object>>(body);
            string model = Convert.ToString(parsed["model"]);
            if (!ModelsOf(OllamaModels).Contains(model))
            {
                Reply(context, 404, new { error = "model '" + model + "' not found, try pulling it first" });
                return;
            }
            Reply(context, 200, new { model, created_at = DateTime.UtcNow.ToString("o"), response = Answer(model, Convert.ToString(parsed["prompt"])), done = true });
        }

        /// <summary>Adds the model; a streamed pull reports its progress a line at a time.</summary>
        private static void OllamaPull(HttpListenerContext context, string body)
        {
            var parsed = Json.Deserialize<Dictionary<string, object>>(body);
            string model = Convert.ToString(parsed.ContainsKey("model") ? parsed["model"] : parsed["name"]);
            bool stream = !parsed.ContainsKey("stream") || !false.Equals(parsed["stream"]);
            long total = Encoding.UTF8.GetByteCount(model) * 1000L;
            var lines = new List<object> { new { status = "pulling manifest" } };
            for (long done = 0; done <= total; done += total / 4)
                lines.Add(new { status = "pulling " + model, digest = "sha256:" + model.GetHashCode().ToString("x8"), total, completed = done });
            lines.Add(new { status = "success" });
            lock (OllamaModels)
                if (!OllamaModels.Contains(model))
                    OllamaModels.Add(model);
            if (!stream)
            {
                Reply(context, 200, lines.Last());
                return;
            }
            ReplyText(context, 200, string.Join("\n", lines.Select(line => Json.Serialize(line))) + "\n", "application/x-ndjson");
        }

        private static List<string> ModelsOf(List<string> models)
        {
            lock (models)
                return models.ToList();
        }

        /// <summary>The first "text" found under the given keys, as Gemini's request nests it.</summary>
        private static string Text(Dictionary<string, object> request, string contents, string parts)
        {
            var first = (Dictionary<string, object>)((System.Collections.IList)request[contents])[0];
            var part = (Dictionary<string, object>)((System.Collections.IList)first[parts])[0];
            return Convert.ToString(part["text"]);
        }

        private static string Answer(string model, string prompt)
        {
            prompt = prompt ?? string.Empty;
            int blockStart = prompt.IndexOf("VAR block:\n", StringComparison.Ordinal);
            if (prompt.Contains("Classify this VAR block") && blockStart >= 0)
                return Json.Serialize(Classify(prompt.Substring(blockStart + "VAR block:\n".Length)));

            string[] words = prompt.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Format(CultureInfo.InvariantCulture, "{0} read {1} words; the last one was \"{2}\".", model, words.Length, words.LastOrDefault() ?? string.Empty);
        }

        private static readonly Regex AnswerLine = new Regex(@"^\s*(?<code>\d+)\s*[:=.)-]?\s*(?<label>.*)$");
        private static readonly Regex MissingLabel = new Regex(@"know|hard to say|refus|not applicable|n/?a\b|no answer|trudno|nie wiem|odmowa|nie dotyczy|weiß nicht", RegexOptions.IgnoreCase);

        /// <summary>
        /// Finds the run of scale codes; the other codes, and codes labelled as missing answers, are
        /// excluded. A block whose question line is marked *MULTI is multiple choice, never a scale.
        /// </summary>
        private static Dictionary<string, object> Classify(string block)
        {
            var answers = new SortedDictionary<int, string>();
            bool recommend = false, multi = false;
            foreach (string line in block.Split('\n'))
            {
                Match match = AnswerLine.Match(line);
                if (match.Success)
                    answers[int.Parse(match.Groups["code"].Value, CultureInfo.InvariantCulture)] = match.Groups["label"].Value.Trim();
                else
                {
                    recommend |= line.IndexOf("recommend", StringComparison.OrdinalIgnoreCase) >= 0 || line.IndexOf("polecił", StringComparison.OrdinalIgnoreCase) >= 0;
                    multi |= line.IndexOf("*MULTI", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }

            var points = answers.Where(a => !MissingLabel.IsMatch(a.Value)).Select(a => a.Key).ToList();
            int first = points.Count > 0 && points[0] <= 1 ? points[0] : 1;
            int run = 0;
            while (points.Contains(first + run)) run++;
            var excluded = answers.Keys.Where(code => code < first || code >= first + run).ToList();

            string type = "none";
            if (!multi)
            {
                if (first == 0 && run == 11 || first == 1 && run == 11 && recommend) type = "nps";
                else if (first == 1 && (run == 4 || run == 5 || run == 7)) type = "scale_" + run;
                else if (first == 1 && run == 10) type = recommend ? "nps" : "scale_10";
            }

            return new Dictionary<string, object>
            {
                ["scale_type"] = type,
                ["exclude_codes"] = type == "none" ? new List<int>() : excluded,
                ["confidence"] = type == "none" ? 0.5 : excluded.All(code => MissingLabel.IsMatch(answers[code])) ? 0.9 : 0.6,
                ["reason"] = multi ? "a *MULTI block is multiple choice"
                    : type == "none" ? "codes do not form an ordered 4, 5, 7, 10 or 11 point run"
                    : string.Format(CultureInfo.InvariantCulture, "codes {0}-{1} form the scale", first, first + run - 1)
            };
        }

        /// <summary>The stand-in Ollama installer: it installs the stand-in ollama program (ollama.sh).</summary>
        private static string InstallScript()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string program = File.ReadAllText(Path.Combine(directory, "ollama.sh")).Replace("@SERVER@", Path.Combine(directory, "LlmServer.exe"));
            return "#!/bin/sh\n# Stand-in Ollama installer served by the LLM stand-in server.\nset -e\n"
                + "target=\"${OLLAMA_INSTALL_DIR:-$HOME/.local/bin}\"\nmkdir -p \"$target\"\n"
                + "cat > \"$target/ollama\" <<'STANDIN_EOF'\n" + program + "STANDIN_EOF\n"
                + "chmod +x \"$target/ollama\"\necho \"Installed ollama to $target/ollama\"\n";
        }

        private static void Reply(HttpListenerContext context, int status, object body)
        {
            ReplyText(context, status, Json.Serialize(body), "application/json");
        }

        private static void ReplyText(HttpListenerContext context, int status, string text, string contentType = "text/plain")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }
    }
}
