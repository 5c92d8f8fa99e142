/*
 * Exposes cloud LLM calls to the Aurora host through a dispatcher keyed by method name, which
 * always answers with a status entry ("OK" or "ERROR") followed by one payload string. Apart from
 * the fixed model list, each action first builds a settings object: defaults, then the saved JSON
 * file, then environment variables or app settings, and for some actions per-call arguments, with
 * normalization after each override step. A new client is then built from those settings. It sends
 * a request to either an OpenAI-style "/responses" endpoint or Gemini's generateContent, chosen by
 * the provider string. It pulls the reply text out of nested JSON and returns the raw body when
 * that shape is absent. HTTP failures become InvalidOperationException with status and response
 * body, which the dispatcher turns into an ERROR pair.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Aurora.Runtime;

namespace Aurora.Plugins.CloudLlm
{
    /// <summary>
    /// Wraps one settings snapshot and performs all HTTP traffic. Any provider value other than
    /// "google-gemini" (compared case-insensitively) takes the OpenAI path, both for generation and
    /// for model listing.
    /// </summary>
    internal sealed class CloudLlmClient
    {
        private readonly CloudLlmSettings _settings;
        private readonly JavaScriptSerializer _serializer;

        public CloudLlmClient(CloudLlmSettings settings)
        {
            _settings = settings;
            _serializer = new JavaScriptSerializer();
            // MaxJsonLength applies to both Serialize and Deserialize, so raising it lets long
            // model listings and generated texts pass through without the serializer's default
            // length limit throwing.
            _serializer.MaxJsonLength = Int32.MaxValue;
        }

        public string Generate(string prompt, string systemPrompt, double temperature)
        {
            if (String.Equals(_settings.Provider, "google-gemini", StringComparison.OrdinalIgnoreCase))
            {
                return GenerateGemini(prompt, systemPrompt, temperature);
            }

            return GenerateOpenAi(prompt, systemPrompt, temperature);
        }

        public string GetModels()
        {
            if (String.Equals(_settings.Provider, "google-gemini", StringComparison.OrdinalIgnoreCase))
            {
                return GetGeminiModels();
            }

            return GetOpenAiModels();
        }

        /// <summary>
        /// Builds a JSON status object from the current settings plus a live model listing. "ok" is
        /// always true here because GetModels throws on any failure, and the dispatcher then
        /// reports ERROR instead. The listing is deserialized first so it nests as a JSON object
        /// rather than as an escaped string, and only a boolean says whether a key is set.
        /// </summary>
        public string Health()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            result["ok"] = true;
            result["provider"] = _settings.Provider;
            result["endpoint"] = _settings.Endpoint;
            result["model"] = _settings.Model;
            result["hasApiKey"] = !String.IsNullOrWhiteSpace(_settings.ApiKey);
            result["modelsResponse"] = _serializer.DeserializeObject(GetModels());
            return _serializer.Serialize(result);
        }

        /// <summary>
        /// Sends model, input and, when non-blank, instructions to "/responses". The top-level
        /// output_text is used when present; otherwise the first content text of the first output
        /// item is used; if neither exists, the raw response body is returned unchanged.
        /// </summary>
        private string GenerateOpenAi(string prompt, string systemPrompt, double temperature)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["model"] = _settings.Model;
            request["input"] = prompt ?? String.Empty;
            if (!String.IsNullOrWhiteSpace(systemPrompt))
            {
                request["instructions"] = systemPrompt;
            }

            string response = PostJson("/responses", _serializer.Serialize(request), CreateOpenAiHeaders());
            Dictionary<string, object> parsed = _serializer.Deserialize<Dictionary<string, object>>(response);
            object outputText;
            if (parsed != null && parsed.TryGetValue("output_text", out outputText))
            {
                return Convert.ToString(outputText);
            }

            string text = ExtractOpenAiOutputText(parsed);
            return text ?? response;
        }

        /// <summary>
        /// Builds a Gemini request with a single user turn holding the prompt, a generationConfig
        /// carrying the temperature, and an optional systemInstruction. It returns the first
        /// candidate's first text part, or the raw body when that path is absent.
        /// </summary>
        private string GenerateGemini(string prompt, string systemPrompt, double temperature)
        {
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["generationConfig"] = new Dictionary<string, object>
            {
                { "temperature", temperature }
            };
            request["contents"] = new object[]
            {
                new Dictionary<string, object>
                {
                    { "role", "user" },
                    { "parts", new object[] { new Dictionary<string, object> { { "text", prompt ?? String.Empty } } } }
                }
            };
            if (!String.IsNullOrWhiteSpace(systemPrompt))
            {
                request["systemInstruction"] = new Dictionary<string, object>
                {
                    { "parts", new object[] { new Dictionary<string, object> { { "text", systemPrompt } } } }
                };
            }

            // Accepts model names with or without the "models/" prefix. Both "gemini-2.5-flash"
            // and "models/gemini-2.5-flash" produce "/models/gemini-2.5-flash".
            string modelPath = _settings.Model.StartsWith("models/", StringComparison.OrdinalIgnoreCase)
                ? "/" + _settings.Model
                : "/models/" + _settings.Model;
            // Gemini authenticates through the escaped key query parameter instead of a header,
            // which is why PostJson gets null headers below.
            string path = modelPath + ":generateContent?key=" + Uri.EscapeDataString(_settings.ApiKey ?? String.Empty);

            string response = PostJson(path, _serializer.Serialize(request), null);
            Dictionary<string, object> parsed = _serializer.Deserialize<Dictionary<string, object>>(response);
            string text = ExtractGeminiText(parsed);
            return text ?? response;
        }

        private string GetOpenAiModels()
        {
            return Get("/models", CreateOpenAiHeaders());
        }

        /// <summary>
        /// The model listing also authenticates with the key in the query string, so no headers are
        /// passed.
        /// </summary>
        private string GetGeminiModels()
        {
            string path = "/models?key=" + Uri.EscapeDataString(_settings.ApiKey ?? String.Empty);
            return Get(path, null);
        }

        /// <summary>
        /// A null key gives "Bearer " here, but CreateRequest rejects a blank key before any
        /// request is made.
        /// </summary>
        private Dictionary<string, string> CreateOpenAiHeaders()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers["Authorization"] = "Bearer " + (_settings.ApiKey ?? String.Empty);
            return headers;
        }

        /// <summary>
        /// Reads the whole body as UTF-8. HttpWebRequest raises WebException for non-success status
        /// codes as well as for network failures, and both are converted into the same exception
        /// type.
        /// </summary>
        private string Get(string path, Dictionary<string, string> headers)
        {
            HttpWebRequest request = CreateRequest(path, "GET", headers);
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                throw CreateRequestException(path, ex);
            }
        }

        /// <summary>
        /// ContentLength is the UTF-8 byte count, not the character count: "é" counts as 2. Writing
        /// the body and reading the response are both inside the try, so connection failures during
        /// either step are converted too.
        /// </summary>
        private string PostJson(string path, string json, Dictionary<string, string> headers)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            HttpWebRequest request = CreateRequest(path, "POST", headers);
            request.ContentType = "application/json; charset=utf-8";
            request.ContentLength = data.Length;

            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                throw CreateRequestException(path, ex);
            }
        }

        private HttpWebRequest CreateRequest(string path, string method, Dictionary<string, string> headers)
        {
            if (String.IsNullOrWhiteSpace(_settings.ApiKey))
            {
                throw new InvalidOperationException("API key is required for cloud LLM requests.");
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_settings.Endpoint + path);
            request.Method = method;
            request.Timeout = _settings.TimeoutSeconds * 1000;
            request.ReadWriteTimeout = _settings.TimeoutSeconds * 1000;
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> pair in headers)
                {
                    // The indexer adds the header or replaces an existing value with the same
                    // name.
                    request.Headers[pair.Key] = pair.Value;
                }
            }
            return request;
        }

        /// <summary>
        /// Follows candidates[0].content.parts[0].text. Only the first candidate and its first part
        /// are read, and any missing or wrongly typed step makes the result null.
        /// </summary>
        private static string ExtractGeminiText(Dictionary<string, object> parsed)
        {
            object candidates;
            object firstCandidate;
            object content;
            object parts;
            object firstPart;
            object text;

            if (parsed != null &&
                parsed.TryGetValue("candidates", out candidates) &&
                TryGetArrayItem(candidates, 0, out firstCandidate) &&
                TryGetDictionaryValue(firstCandidate, "content", out content) &&
                TryGetDictionaryValue(content, "parts", out parts) &&
                TryGetArrayItem(parts, 0, out firstPart) &&
                TryGetDictionaryValue(firstPart, "text", out text))
            {
                return Convert.ToString(text);
            }

            return null;
        }

        /// <summary>
        /// Follows output[0].content[0].text, returning null as soon as one step is missing or has
        /// an unexpected type.
        /// </summary>
        private static string ExtractOpenAiOutputText(Dictionary<string, object> parsed)
        {
            object output;
            object firstItem;
            object content;
            object firstContent;
            object text;

            if (parsed != null &&
                parsed.TryGetValue("output", out output) &&
                TryGetArrayItem(output, 0, out firstItem) &&
                TryGetDictionaryValue(firstItem, "content", out content) &&
                TryGetArrayItem(content, 0, out firstContent) &&
                TryGetDictionaryValue(firstContent, "text", out text))
            {
                return Convert.ToString(text);
            }

            return null;
        }

        /// <summary>
        /// Accepts both object[] and any IList, so arrays are handled whichever collection type the
        /// serializer produced. A negative or out-of-range index returns false with a null item.
        /// </summary>
        private static bool TryGetArrayItem(object value, int index, out object item)
        {
            object[] directArray = value as object[];
            if (directArray != null && index >= 0 && index < directArray.Length)
            {
                item = directArray[index];
                return true;
            }

            IList list = value as IList;
            if (list != null && index >= 0 && index < list.Count)
            {
                item = list[index];
                return true;
            }

            item = null;
            return false;
        }

        /// <summary>
        /// Only Dictionary&lt;string, object&gt; is recognized; any other value, including null,
        /// yields false.
        /// </summary>
        private static bool TryGetDictionaryValue(object value, string key, out object child)
        {
            Dictionary<string, object> dictionary = value as Dictionary<string, object>;
            if (dictionary != null && dictionary.TryGetValue(key, out child))
            {
                return true;
            }

            child = null;
            return false;
        }

        /// <summary>
        /// The status reads like "404 Not Found" when an HTTP response exists. Otherwise it is the
        /// WebException status name, such as "Timeout". The response body is appended trimmed.
        /// </summary>
        private static InvalidOperationException CreateRequestException(string path, WebException ex)
        {
            string responseText = ReadErrorResponse(ex);
            HttpWebResponse response = ex.Response as HttpWebResponse;
            string status = response == null
                ? ex.Status.ToString()
                : ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " " + response.StatusDescription;

            string message = "Cloud LLM request " + path + " failed: " + status + ".";
            if (!String.IsNullOrWhiteSpace(responseText))
            {
                message += " " + responseText.Trim();
            }

            // responseText is never null here because ReadErrorResponse returns an empty string
            // when there is no body. The hint is added only for generateContent calls whose error
            // body contains "not found for API version".
            if (path.IndexOf(":generateContent", StringComparison.OrdinalIgnoreCase) >= 0 &&
                responseText.IndexOf("not found for API version", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                message += " Check that the selected model belongs to the selected cloud provider.";
            }

            return new InvalidOperationException(message, ex);
        }

        /// <summary>
        /// Returns an empty string when there is no response at all, for example after a timeout or
        /// name-resolution failure, or when the response has no stream.
        /// </summary>
        private static string ReadErrorResponse(WebException ex)
        {
            if (ex == null || ex.Response == null)
            {
                return String.Empty;
            }

            using (Stream stream = ex.Response.GetResponseStream())
            {
                if (stream == null)
                {
                    return String.Empty;
                }

                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }

    /// <summary>
    /// Host-facing plugin. Apart from the predefined model list, each call builds fresh settings
    /// and a fresh client, so no per-call state survives between calls.
    /// </summary>
    public sealed class CloudLlmPlugin : IPlugin
    {
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

        public string Name
        {
            get { return "Cloud LLM Inference Backend Plugin"; }
        }

        public string InternalName
        {
            get { return "CloudLLMInference"; }
        }

        public string Description
        {
            get { return "Backend plugin for cloud LLM inference providers: OpenAI and Google Gemini."; }
        }

        /// <summary>
        /// Taken from the executing assembly's version metadata, formatted by Version.ToString.
        /// </summary>
        public string Version
        {
            get
            {
                AssemblyName name = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
                return name.Version.ToString();
            }
        }

        /// <summary>
        /// Method names match case-insensitively. Argument layouts: health and models take model
        /// and endpoint at 0 and 1; generate and classifyVarBlock take text at 0, model at 1,
        /// endpoint at 2, and system prompt or language hint at 3; saveSettings takes provider,
        /// endpoint, model, key and timeout at 0 to 4. Any exception clears partial output and
        /// becomes "ERROR" plus "TypeName: message".
        /// </summary>
        public List<string> PerformPluginAction(string methodName, string[] pars)
        {
            List<string> result = new List<string>();

            try
            {
                // A null name becomes empty, so the Equals calls cannot throw; it then falls
                // through to the unsupported-method error.
                string method = methodName ?? String.Empty;

                if (method.Equals("health", StringComparison.OrdinalIgnoreCase))
                {
                    CloudLlmSettings settings = CloudLlmSettings.FromArgs(pars, 0, 1);
                    result.Add("OK");
                    result.Add(CreateClient(settings).Health());
                    return result;
                }

                if (method.Equals("models", StringComparison.OrdinalIgnoreCase))
                {
                    CloudLlmSettings settings = CloudLlmSettings.FromArgs(pars, 0, 1);
                    result.Add("OK");
                    result.Add(CreateClient(settings).GetModels());
                    return result;
                }

                if (method.Equals("generate", StringComparison.OrdinalIgnoreCase))
                {
                    CloudLlmSettings settings = CloudLlmSettings.FromArgs(pars, 1, 2);
                    string prompt = pars != null && pars.Length > 0 ? pars[0] : String.Empty;
                    string systemPrompt = pars != null && pars.Length > 3 ? pars[3] : String.Empty;
                    // Free-form generation uses a fixed temperature of 0.1.
                    string response = CreateClient(settings).Generate(prompt, systemPrompt, 0.1);

                    result.Add("OK");
                    result.Add(response);
                    return result;
                }

                if (method.Equals("classifyVarBlock", StringComparison.OrdinalIgnoreCase))
                {
                    CloudLlmSettings settings = CloudLlmSettings.FromArgs(pars, 1, 2);
                    string block = pars != null && pars.Length > 0 ? pars[0] : String.Empty;
                    string languageHint = pars != null && pars.Length > 3 ? pars[3] : String.Empty;
                    string response = ClassifyVarBlock(CreateClient(settings), block, languageHint);

                    result.Add("OK");
                    result.Add(response);
                    return result;
                }

                if (method.Equals("getSettings", StringComparison.OrdinalIgnoreCase))
                {
                    CloudLlmSettings settings = CloudLlmSettings.Load();
                    result.Add("OK");
                    // ToDictionary(true) puts the stored key into the payload as apiKey, next to
                    // hasApiKey.
                    result.Add(_serializer.Serialize(settings.ToDictionary(true)));
                    return result;
                }

                if (method.Equals("saveSettings", StringComparison.OrdinalIgnoreCase))
                {
                    string provider = pars != null && pars.Length > 0 ? pars[0] : String.Empty;
                    string endpoint = pars != null && pars.Length > 1 ? pars[1] : String.Empty;
                    string model = pars != null && pars.Length > 2 ? pars[2] : String.Empty;
                    // null and empty are different here: a missing argument gives null and keeps
                    // the loaded key, while an empty string passed explicitly replaces it with an
                    // empty key.
                    string apiKey = pars != null && pars.Length > 3 ? pars[3] : null;
                    string timeout = pars != null && pars.Length > 4 ? pars[4] : String.Empty;

                    // Values that Load took from environment variables or app settings are part of
                    // these settings, so Save writes them to the file too.
                    CloudLlmSettings settings = CloudLlmSettings.FromExplicitValues(provider, endpoint, model, apiKey, timeout);
                    settings.Save();

                    result.Add("OK");
                    result.Add(_serializer.Serialize(settings.ToDictionary(true)));
                    return result;
                }

                if (method.Equals("resetSettings", StringComparison.OrdinalIgnoreCase))
                {
                    // Reset returns plain defaults without environment or app-setting overrides,
                    // so a later getSettings can show different values when those overrides are
                    // set.
                    CloudLlmSettings settings = CloudLlmSettings.Reset();
                    result.Add("OK");
                    result.Add(_serializer.Serialize(settings.ToDictionary(true)));
                    return result;
                }

                if (method.Equals("predefinedModels", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add("OK");
                    result.Add(_serializer.Serialize(BuildPredefinedModels()));
                    return result;
                }

                result.Add("ERROR");
                result.Add("Unsupported Cloud LLM plugin method: " + methodName);
            }
            catch (Exception ex)
            {
                result.Clear();
                result.Add("ERROR");
                result.Add(ex.GetType().Name + ": " + ex.Message);
            }

            return result;
        }

        private static CloudLlmClient CreateClient(CloudLlmSettings settings)
        {
            return new CloudLlmClient(settings);
        }

        /// <summary>
        /// Asks the model for a fixed JSON shape (scale_type, exclude_codes, confidence, reason) at
        /// temperature 0.0. A blank language hint is sent as "auto", and the reply is reduced to
        /// its JSON object and re-serialized.
        /// </summary>
        private string ClassifyVarBlock(CloudLlmClient client, string block, string languageHint)
        {
            string systemPrompt = "You classify survey VAR answer scale blocks. Return only strict JSON. Do not explain. Do not use markdown.";
            string prompt =
                "Classify this VAR block. Decide only whether it is one of these scale types:\n"
                + "- scale_4: a 4-point evaluation/agreement/satisfaction scale using codes 1-4, optionally with extra missing answers such as don't know / hard to say.\n"
                + "- scale_5: a 5-point evaluation/agreement/satisfaction scale using codes 1-5, optionally with extra missing answers such as don't know / hard to say.\n"
                + "- scale_7: a 7-point evaluation/agreement/satisfaction scale using codes 1-7, optionally with extra missing answers such as don't know / hard to say.\n"
                + "- scale_10: a 10-point evaluation/agreement/satisfaction/likelihood scale using codes 1-10, optionally with extra missing answers such as don't know / hard to say.\n"
                + "- nps: Net Promoter Score using codes 0-10 or shifted codes 1-11.\n"
                + "- none: anything else, including brands, demographics, multiple-choice, rankings, numeric/text fields, locations, age bands, or unordered nominal lists.\n\n"
                + "Language hint: " + (String.IsNullOrWhiteSpace(languageHint) ? "auto" : languageHint) + "\n\n"
                + "Return JSON with this exact shape:\n"
                + "{\n"
                + "  \"scale_type\": \"scale_4|scale_5|scale_7|scale_10|nps|none\",\n"
                + "  \"exclude_codes\": [9],\n"
                + "  \"confidence\": 0.0,\n"
                + "  \"reason\": \"short reason\"\n"
                + "}\n\n"
                + "Rules:\n"
                + "- Return scale_4 only when codes 1-4 are ordered from negative/low to positive/high or the reverse.\n"
                + "- Return scale_5 only when codes 1-5 are ordered from negative/low to positive/high or the reverse.\n"
                + "- Return scale_7 only when codes 1-7 are ordered from negative/low to positive/high or the reverse.\n"
                + "- Return scale_10 only when codes 1-10 are ordered from negative/low to positive/high or the reverse and the question is not a standard recommendation/NPS question.\n"
                + "- Return nps only for the standard recommendation likelihood question, even when the codes are shifted to 1-11.\n"
                + "- Put all missing / don't know / hard to say / refused / not applicable answer codes in exclude_codes, in the language used by the block.\n"
                + "- For multilingual blocks, infer exclude_codes from answer meaning, not only from Polish or English wording.\n"
                + "- Do not include normal scale point codes in exclude_codes.\n"
                + "- Return none when the block is an unordered list, even if it has 5, 7, or 11 codes.\n\n"
                + "VAR block:\n"
                + block;

            string response = client.Generate(prompt, systemPrompt, 0.0);
            return NormalizeJsonResponse(response);
        }

        /// <summary>
        /// A fixed list keyed by provider id for selection lists; it is not checked against the
        /// providers' live model listings.
        /// </summary>
        private Dictionary<string, object> BuildPredefinedModels()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("openai", new string[]
            {
                "gpt-5.2",
                "gpt-5.2-pro",
                "gpt-5.1",
                "gpt-5",
                "gpt-5-mini",
                "gpt-5-nano",
                "gpt-4.1",
                "gpt-4.1-mini",
                "gpt-4.1-nano",
                "gpt-4o",
                "gpt-4o-mini"
            });
            result.Add("google-gemini", new string[]
            {
                "gemini-2.5-pro",
                "gemini-2.5-flash",
                "gemini-2.5-flash-lite",
                "gemini-2.0-flash",
                "gemini-2.0-flash-lite"
            });
            return result;
        }

        /// <summary>
        /// Cuts the JSON object out of surrounding text, parses it and re-serializes it compactly.
        /// For example, a fenced reply "```json {"scale_type":"nps"} ```" becomes
        /// {"scale_type":"nps"}. Text that is still not valid JSON makes DeserializeObject throw,
        /// which the dispatcher reports as ERROR.
        /// </summary>
        private string NormalizeJsonResponse(string raw)
        {
            string json = ExtractJsonObject(raw ?? String.Empty);
            object parsed = _serializer.DeserializeObject(json);
            return _serializer.Serialize(parsed);
        }

        /// <summary>
        /// Spans from the first "{" to the last "}", which keeps nested objects intact. In "ok {a}
        /// x", start is 3 and end is 5, so the substring has length 3. Two separate objects would
        /// be captured together with the text between them, and that span then fails to parse.
        /// </summary>
        private static string ExtractJsonObject(string text)
        {
            int start = text.IndexOf('{');
            int end = text.LastIndexOf('}');
            if (start < 0 || end <= start)
            {
                throw new InvalidOperationException("The LLM response did not contain a JSON object.");
            }

            return text.Substring(start, end - start + 1);
        }
    }

    /// <summary>
    /// Override order, from lowest to highest: constants, then the settings file, then app
    /// settings, then environment variables, then per-call arguments (FromArgs) or explicit values
    /// (FromExplicitValues). Normalize runs after overrides, so Provider is always one of two ids,
    /// and a model clearly belonging to the other provider is replaced.
    /// </summary>
    internal sealed class CloudLlmSettings
    {
        private const string DefaultProvider = "openai";
        private const string DefaultOpenAiEndpoint = "https://api.openai.com/v1";
        private const string DefaultGeminiEndpoint = "https://generativelanguage.googleapis.com/v1beta";
        private const string DefaultOpenAiModel = "gpt-5-mini";
        private const string DefaultGeminiModel = "gemini-2.5-flash";

        public string Provider { get; private set; }
        public string Endpoint { get; private set; }
        public string Model { get; private set; }
        public string ApiKey { get; private set; }
        public int TimeoutSeconds { get; private set; }

        public static CloudLlmSettings Defaults()
        {
            return new CloudLlmSettings
            {
                Provider = DefaultProvider,
                Endpoint = DefaultOpenAiEndpoint,
                Model = DefaultOpenAiModel,
                ApiKey = String.Empty,
                TimeoutSeconds = 120
            };
        }

        /// <summary>
        /// A present file replaces defaults field by field. Any exception while reading or parsing
        /// it discards the whole file and restarts from defaults. The timeout is taken only when it
        /// is a positive integer: 30 or "30" becomes 30, while "0" or "abc" keeps 120.
        /// </summary>
        public static CloudLlmSettings Load()
        {
            CloudLlmSettings settings = Defaults();
            string path = GetSettingsPath();

            if (File.Exists(path))
            {
                try
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                    // Null values are skipped, and non-string values are turned into text with
                    // Convert.ToString.
                    ApplyValue(values, "provider", delegate (string value) { settings.Provider = value; });
                    ApplyValue(values, "endpoint", delegate (string value) { settings.Endpoint = value; });
                    ApplyValue(values, "model", delegate (string value) { settings.Model = value; });
                    ApplyValue(values, "apiKey", delegate (string value) { settings.ApiKey = value; });

                    object timeout;
                    int parsedTimeout;
                    if (values != null
                        && values.TryGetValue("timeoutSeconds", out timeout)
                        && Int32.TryParse(Convert.ToString(timeout), out parsedTimeout)
                        && parsedTimeout > 0)
                    {
                        settings.TimeoutSeconds = parsedTimeout;
                    }
                }
                catch
                {
                    settings = Defaults();
                }
            }

            // Runs after the file is read so environment and app settings win over saved values,
            // and runs before Normalize so overridden values are cleaned as well.
            settings.ApplyEnvironmentAndAppSettings();
            settings.Normalize();
            return settings;
        }

        public static CloudLlmSettings FromArgs(string[] args, int modelIndex, int endpointIndex)
        {
            CloudLlmSettings settings = Load();
            if (args != null && args.Length > modelIndex && !String.IsNullOrWhiteSpace(args[modelIndex]))
            {
                settings.Model = args[modelIndex];
            }
            if (args != null && args.Length > endpointIndex && !String.IsNullOrWhiteSpace(args[endpointIndex]))
            {
                settings.Endpoint = args[endpointIndex];
            }
            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Blank provider, endpoint or model keep the loaded values, a null key keeps the loaded
        /// key, and the timeout changes only when it parses to a positive integer. Normalize fills
        /// the endpoint only when it is blank, so changing the provider here without an endpoint
        /// keeps the loaded endpoint.
        /// </summary>
        public static CloudLlmSettings FromExplicitValues(string provider, string endpoint, string model, string apiKey, string timeoutSeconds)
        {
            CloudLlmSettings settings = Load();
            if (!String.IsNullOrWhiteSpace(provider))
            {
                settings.Provider = provider;
            }
            if (!String.IsNullOrWhiteSpace(endpoint))
            {
                settings.Endpoint = endpoint;
            }
            if (!String.IsNullOrWhiteSpace(model))
            {
                settings.Model = model;
            }
            if (apiKey != null)
            {
                settings.ApiKey = apiKey;
            }

            int timeout;
            if (Int32.TryParse(timeoutSeconds, out timeout) && timeout > 0)
            {
                settings.TimeoutSeconds = timeout;
            }

            settings.Normalize();
            return settings;
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the whole file, including the key and the
        /// derived hasApiKey, which Load does not read back.
        /// </summary>
        public void Save()
        {
            string path = GetSettingsPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            File.WriteAllText(path, serializer.Serialize(ToDictionary(true)));
        }

        public static CloudLlmSettings Reset()
        {
            CloudLlmSettings settings = Defaults();
            settings.Save();
            return settings;
        }

        /// <summary>
        /// hasApiKey is always computed from the current key. The key itself is included only on
        /// request, with null written as an empty string.
        /// </summary>
        public Dictionary<string, object> ToDictionary(bool includeSecret)
        {
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                { "provider", Provider },
                { "endpoint", Endpoint },
                { "model", Model },
                { "timeoutSeconds", TimeoutSeconds },
                { "hasApiKey", !String.IsNullOrWhiteSpace(ApiKey) }
            };
            if (includeSecret)
            {
                result["apiKey"] = ApiKey ?? String.Empty;
            }
            return result;
        }

        public string GetDefaultEndpointForProvider()
        {
            return String.Equals(Provider, "google-gemini", StringComparison.OrdinalIgnoreCase)
                ? DefaultGeminiEndpoint
                : DefaultOpenAiEndpoint;
        }

        /// <summary>
        /// Provider is normalized first because the endpoint and model defaults depend on it:
        /// "Gemini " becomes "google-gemini", and any unknown name becomes "openai". Trailing
        /// slashes are removed from the endpoint so request paths join cleanly.
        /// </summary>
        private void Normalize()
        {
            Provider = NormalizeProvider(Provider);
            Endpoint = String.IsNullOrWhiteSpace(Endpoint) ? GetDefaultEndpointForProvider() : Endpoint.TrimEnd('/');
            Model = String.IsNullOrWhiteSpace(Model) ? GetDefaultModelForProvider(Provider) : Model.Trim();
            if (IsModelFromDifferentProvider(Provider, Model))
            {
                Model = GetDefaultModelForProvider(Provider);
            }
        }

        private void ApplyEnvironmentAndAppSettings()
        {
            // Provider is overridden before the key is read so the key source follows the
            // effective provider; it is not normalized yet, which is why ReadProviderApiKey
            // normalizes its copy.
            Provider = ReadSetting("AURORA_CLOUD_LLM_PROVIDER", "AuroraCloudLlmProvider", Provider);
            Model = ReadSetting("AURORA_CLOUD_LLM_MODEL", "AuroraCloudLlmModel", Model);
            Endpoint = ReadSetting("AURORA_CLOUD_LLM_ENDPOINT", "AuroraCloudLlmEndpoint", Endpoint);
            ApiKey = ReadProviderApiKey(Provider, ApiKey);
            TimeoutSeconds = ReadIntSetting("AURORA_CLOUD_LLM_TIMEOUT_SECONDS", "AuroraCloudLlmTimeoutSeconds", TimeoutSeconds);
        }

        /// <summary>
        /// A generic Aurora key takes precedence. Otherwise a provider-specific environment
        /// variable or app setting is used, and only then the key already loaded from the file.
        /// </summary>
        private static string ReadProviderApiKey(string provider, string fallback)
        {
            string explicitKey = ReadSetting("AURORA_CLOUD_LLM_API_KEY", "AuroraCloudLlmApiKey", null);
            if (!String.IsNullOrWhiteSpace(explicitKey))
            {
                return explicitKey;
            }

            return String.Equals(NormalizeProvider(provider), "google-gemini", StringComparison.OrdinalIgnoreCase)
                ? ReadSetting("GOOGLE_API_KEY", "GoogleApiKey", fallback)
                : ReadSetting("OPENAI_API_KEY", "OpenAiApiKey", fallback);
        }

        /// <summary>
        /// Accepts "gemini", "google" and "google-gemini" in any case and with surrounding spaces;
        /// every other value, including empty, maps to the OpenAI default.
        /// </summary>
        private static string NormalizeProvider(string value)
        {
            string normalized = (value ?? String.Empty).Trim().ToLowerInvariant();
            if (normalized == "gemini" || normalized == "google" || normalized == "google-gemini")
            {
                return "google-gemini";
            }

            return DefaultProvider;
        }

        private static string GetDefaultModelForProvider(string provider)
        {
            return String.Equals(provider, "google-gemini", StringComparison.OrdinalIgnoreCase)
                ? DefaultGeminiModel
                : DefaultOpenAiModel;
        }

        /// <summary>
        /// Matches by lower-cased prefix only. Under Gemini, names starting with "gpt-", "o1", "o3"
        /// or "o4" are treated as foreign. Under OpenAI, "gemini-" and "models/gemini-" are
        /// foreign, so "models/gemini-2.0-flash" is reset to "gpt-5-mini". Names matching none of
        /// these prefixes are kept as they are.
        /// </summary>
        private static bool IsModelFromDifferentProvider(string provider, string model)
        {
            string normalized = (model ?? String.Empty).Trim().ToLowerInvariant();
            if (String.Equals(provider, "google-gemini", StringComparison.OrdinalIgnoreCase))
            {
                return normalized.StartsWith("gpt-", StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith("o1", StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith("o3", StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith("o4", StringComparison.OrdinalIgnoreCase);
            }

            return normalized.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("models/gemini-", StringComparison.OrdinalIgnoreCase);
        }

        private static void ApplyValue(Dictionary<string, object> values, string key, Action<string> apply)
        {
            object value;
            if (values != null && values.TryGetValue(key, out value) && value != null)
            {
                apply(Convert.ToString(value));
            }
        }

        /// <summary>
        /// The file lives under Aurora\Plugins\CloudLLMInference in the current user's application
        /// data folder, a path shared by Load, Save and Reset.
        /// </summary>
        private static string GetSettingsPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Aurora",
                "Plugins",
                "CloudLLMInference",
                "settings.json"
            );
        }

        /// <summary>
        /// An environment variable wins over the app setting of the same purpose. Whitespace-only
        /// values count as absent at both levels, so the fallback is returned.
        /// </summary>
        private static string ReadSetting(string environmentName, string appSettingName, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(environmentName);
            if (!String.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            value = ConfigurationManager.AppSettings[appSettingName];
            if (!String.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Missing, non-numeric, zero or negative values fall back: "0" keeps the fallback, while
        /// "45" yields 45.
        /// </summary>
        private static int ReadIntSetting(string environmentName, string appSettingName, int fallback)
        {
            int value;
            if (!Int32.TryParse(ReadSetting(environmentName, appSettingName, null), out value) || value <= 0)
            {
                return fallback;
            }

            return value;
        }
    }
}
