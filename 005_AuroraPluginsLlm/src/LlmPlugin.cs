/*
 * Exposes a local language model backend to the host through one string-dispatched entry point,
 * PerformPluginAction, which maps a method name and positional string arguments onto settings
 * handling, Ollama setup tasks and text generation. Each branch builds or loads PluginSettings and
 * hands them to an OllamaClient or an OllamaSetupService. Each branch returns a two-item list:
 * "OK" or "ERROR", then the payload or message. Classifying a survey VAR block sends a fixed
 * instruction prompt at temperature 0.0, cuts the reply to its JSON object and re-serializes it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;
using Aurora.Runtime;

namespace Aurora.Plugins.Llm
{
  /// <summary>
  /// Backend plugin for local LLM inference.
  /// Ollama is the built in provider.
  /// </summary>
  public sealed class LlmPlugin : IPlugin
  {
    /// <summary>
    /// Shared by the settings branches and by NormalizeJsonResponse to turn dictionaries and parsed
    /// replies into JSON strings.
    /// </summary>
    private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

    public string Name
    {
      get { return "LLM Inference Backend Plugin"; }
    }

    public string InternalName
    {
      get { return "LLMInference"; }
    }

    public string Description
    {
      get { return "Backend plugin for local LLM inference providers such as Ollama."; }
    }

    public string Version
    {
      get
      {
        // Parses the executing assembly's full name, so the reported version is the plugin
        // assembly's own version.
        AssemblyName name = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
        return name.Version.ToString();
      }
    }

    /// <summary>
    /// Method names match case-insensitively, and a null name is treated as empty, so it falls
    /// through to the unsupported-method error. Exceptions raised inside the branches are caught
    /// below and become an ERROR result.
    /// </summary>
    public List<string> PerformPluginAction(string methodName, string[] pars)
    {
      List<string> result = new List<string>();
      try
      {
        string method = methodName ?? string.Empty;
        if (method.Equals("health", StringComparison.OrdinalIgnoreCase))
        {
          // Settings are taken through FromArgs at positions 0 and 1; health and models read no
          // other arguments.
          PluginSettings settings = PluginSettings.FromArgs(pars, 0, 1);
          result.Add("OK");
          result.Add(CreateClient(settings).Health());
          return result;
        }

        if (method.Equals("models", StringComparison.OrdinalIgnoreCase))
        {
          PluginSettings settings = PluginSettings.FromArgs(pars, 0, 1);
          result.Add("OK");
          result.Add(CreateClient(settings).GetModels());
          return result;
        }

        if (method.Equals("generate", StringComparison.OrdinalIgnoreCase))
        {
          // Here pars[0] is the prompt and pars[3] the optional system prompt, while FromArgs is
          // given positions 1 and 2. A missing prompt or system prompt becomes an empty string.
          // The temperature sent is fixed at 0.1.
          PluginSettings settings = PluginSettings.FromArgs(pars, 1, 2);
          string prompt = pars != null && pars.Length > 0 ? pars[0] : string.Empty;
          string system = pars != null && pars.Length > 3 ? pars[3] : string.Empty;
          string response = CreateClient(settings).Generate(prompt, system, 0.1);
          result.Add("OK");
          result.Add(response);
          return result;
        }

        if (method.Equals("getSettings", StringComparison.OrdinalIgnoreCase))
        {
          PluginSettings settings = PluginSettings.Load();
          result.Add("OK");
          // No client is created; the loaded settings are returned as a JSON object built from
          // ToDictionary.
          result.Add(_serializer.Serialize(settings.ToDictionary()));
          return result;
        }

        if (method.Equals("saveSettings", StringComparison.OrdinalIgnoreCase))
        {
          // Positions 0 to 4 are provider, endpoint, model, timeout seconds and temperature as raw
          // strings. Any missing position is passed on as an empty string.
          string provider = pars != null && pars.Length > 0 ? pars[0] : string.Empty;
          string endpoint = pars != null && pars.Length > 1 ? pars[1] : string.Empty;
          string model = pars != null && pars.Length > 2 ? pars[2] : string.Empty;
          string timeoutSeconds = pars != null && pars.Length > 3 ? pars[3] : string.Empty;
          string temperature = pars != null && pars.Length > 4 ? pars[4] : string.Empty;
          PluginSettings settings = PluginSettings.FromExplicitValues(provider, endpoint, model, timeoutSeconds, temperature);
          settings.Save();
          result.Add("OK");
          // The echoed JSON comes from the saved settings object, so the caller sees the values as
          // FromExplicitValues interpreted them.
          result.Add(_serializer.Serialize(settings.ToDictionary()));
          return result;
        }

        if (method.Equals("resetSettings", StringComparison.OrdinalIgnoreCase))
        {
          PluginSettings settings = PluginSettings.Reset();
          result.Add("OK");
          result.Add(_serializer.Serialize(settings.ToDictionary()));
          return result;
        }

        if (method.Equals("setupOllama", StringComparison.OrdinalIgnoreCase))
        {
          string provider = pars != null && pars.Length > 0 ? pars[0] : string.Empty;
          string endpoint = pars != null && pars.Length > 1 ? pars[1] : string.Empty;
          string model = pars != null && pars.Length > 2 ? pars[2] : string.Empty;
          string timeoutSeconds = pars != null && pars.Length > 3 ? pars[3] : string.Empty;
          string temperature = pars != null && pars.Length > 4 ? pars[4] : string.Empty;
          // Same argument layout as saveSettings. Because Save runs before Setup, the settings
          // stay stored even if Setup then throws.
          PluginSettings settings = PluginSettings.FromExplicitValues(provider, endpoint, model, timeoutSeconds, temperature);
          settings.Save();
          OllamaSetupService setup = new OllamaSetupService();
          string output = setup.Setup(settings);
          result.Add("OK");
          result.Add(output);
          return result;
        }

        if (method.Equals("getSetupStatus", StringComparison.OrdinalIgnoreCase))
        {
          PluginSettings settings = PluginSettings.Load();
          OllamaSetupService setup = new OllamaSetupService();
          result.Add("OK");
          result.Add(setup.GetStatus(settings));
          return result;
        }

        if (method.Equals("installOllama", StringComparison.OrdinalIgnoreCase))
        {
          OllamaSetupService setup = new OllamaSetupService();
          result.Add("OK");
          result.Add(setup.InstallOllama());
          return result;
        }

        if (method.Equals("ensureModel", StringComparison.OrdinalIgnoreCase))
        {
          // ensureModel and getModelPullStatus ignore pars and work from the loaded settings.
          PluginSettings settings = PluginSettings.Load();
          OllamaSetupService setup = new OllamaSetupService();
          result.Add("OK");
          result.Add(setup.EnsureModel(settings));
          return result;
        }

        if (method.Equals("getModelPullStatus", StringComparison.OrdinalIgnoreCase))
        {
          PluginSettings settings = PluginSettings.Load();
          OllamaSetupService setup = new OllamaSetupService();
          result.Add("OK");
          result.Add(setup.GetPullStatus(settings));
          return result;
        }

        if (method.Equals("classifyVarBlock", StringComparison.OrdinalIgnoreCase))
        {
          // Same layout as generate: pars[0] is the VAR block text, positions 1 and 2 go to
          // FromArgs, and pars[3] is an optional language hint.
          PluginSettings settings = PluginSettings.FromArgs(pars, 1, 2);
          string block = pars != null && pars.Length > 0 ? pars[0] : string.Empty;
          string languageHint = pars != null && pars.Length > 3 ? pars[3] : string.Empty;
          string response = ClassifyVarBlock(CreateClient(settings), block, languageHint);
          result.Add("OK");
          result.Add(response);
          return result;
        }

        // Reached only when no branch matched; with a null method name the message ends right
        // after the colon.
        result.Add("ERROR");
        result.Add("Unsupported LLM plugin method: " + methodName);
      }
      catch (Exception ex)
      {
        // Clearing is needed because several branches add "OK" before the call that can fail.
        // Without it, a failed health check would return "OK", "ERROR" and the message.
        result.Clear();
        result.Add("ERROR");
        result.Add(ex.GetType().Name + ": " + ex.Message);
      }

      return result;
    }

    private OllamaClient CreateClient(PluginSettings settings)
    {
      // The match is case-insensitive, so "Ollama" passes; any other provider raises
      // NotSupportedException, which PerformPluginAction reports as an ERROR result.
      if (!settings.Provider.Equals("ollama", StringComparison.OrdinalIgnoreCase))
      {
        throw new NotSupportedException("Only the 'ollama' provider is supported in this plugin version.");
      }

      return new OllamaClient(settings);
    }

    /// <summary>
    /// Lists the allowed scale_type values and the required JSON shape, appends the caller's block
    /// verbatim at the end, and asks for temperature 0.0. Only the JSON object is returned, so
    /// prose or markdown around it does not reach the caller. The field values are not checked
    /// against the listed types.
    /// </summary>
    private string ClassifyVarBlock(OllamaClient client, string block, string languageHint)
    {
      string system = "You classify survey VAR answer scale blocks. Return only strict JSON. Do not explain. Do not use markdown.";
      string prompt =
        "Classify this VAR block. Decide only whether it is one of these scale types:\n" +
        "- scale_4: a 4-point evaluation/agreement/satisfaction scale using codes 1-4, optionally with extra missing answers such as don't know / hard to say.\n" +
        "- scale_5: a 5-point evaluation/agreement/satisfaction scale using codes 1-5, optionally with extra missing answers such as don't know / hard to say.\n" +
        "- scale_7: a 7-point evaluation/agreement/satisfaction scale using codes 1-7, optionally with extra missing answers such as don't know / hard to say.\n" +
        "- scale_10: a 10-point evaluation/agreement/satisfaction/likelihood scale using codes 1-10, optionally with extra missing answers such as don't know / hard to say.\n" +
        "- nps: Net Promoter Score using codes 0-10 or shifted codes 1-11.\n" +
        "- none: anything else, including brands, demographics, multiple-choice, rankings, numeric/text fields, locations, age bands, or unordered nominal lists.\n\n" +
        "Language hint: " + (string.IsNullOrWhiteSpace(languageHint) ? "auto" : languageHint) + "\n\n" +
        "Return JSON with this exact shape:\n" +
        "{\n" +
        "  \"scale_type\": \"scale_4|scale_5|scale_7|scale_10|nps|none\",\n" +
        "  \"exclude_codes\": [9],\n" +
        "  \"confidence\": 0.0,\n" +
        "  \"reason\": \"short reason\"\n" +
        "}\n\n" +
        "Rules:\n" +
        "- Return scale_4 only when codes 1-4 are ordered from negative/low to positive/high or the reverse.\n" +
        "- Return scale_5 only when codes 1-5 are ordered from negative/low to positive/high or the reverse.\n" +
        "- Return scale_7 only when codes 1-7 are ordered from negative/low to positive/high or the reverse.\n" +
        "- Return scale_10 only when codes 1-10 are ordered from negative/low to positive/high or the reverse and the question is not a standard recommendation/NPS question.\n" +
        "- Return nps only for the standard recommendation likelihood question, even when the codes are shifted to 1-11.\n" +
        "- Put all missing / don't know / hard to say / refused / not applicable answer codes in exclude_codes, in the language used by the block.\n" +
        "- For multilingual blocks, infer exclude_codes from answer meaning, not only from Polish or English wording.\n" +
        "- Do not include normal scale point codes in exclude_codes.\n" +
        "- Return none when the block is an unordered list, even if it has 5, 7, or 11 codes.\n\n" +
        "VAR block:\n" + block;

      string response = client.Generate(prompt, system, 0.0);
      return NormalizeJsonResponse(response);
    }

    private string NormalizeJsonResponse(string raw)
    {
      // A null reply is treated as empty, which then fails extraction with the "did not contain a
      // JSON object" error.
      string json = ExtractJsonObject(raw ?? string.Empty);
      object parsed = _serializer.DeserializeObject(json);
      // The round trip rejects malformed JSON, because DeserializeObject throws, and returns valid
      // JSON in compact form, so a pretty-printed object comes back on one line.
      return _serializer.Serialize(parsed);
    }

    private static string ExtractJsonObject(string text)
    {
      // Takes the span from the first '{' to the last '}', so "Answer: {\"scale_type\":\"none\"}
      // ok" yields {"scale_type":"none"}, with nested objects kept whole.
      int start = text.IndexOf('{');
      int end = text.LastIndexOf('}');
      // Fails when either brace is missing, or when the last '}' comes before the first '{', as in
      // "} {".
      if (start < 0 || end <= start)
      {
        throw new InvalidOperationException("The LLM response did not contain a JSON object.");
      }

      return text.Substring(start, end - start + 1);
    }
  }
}
