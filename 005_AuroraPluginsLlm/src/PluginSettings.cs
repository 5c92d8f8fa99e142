/*
 * Builds the plugin's settings in layers: Defaults, then the saved settings.json, then environment
 * variables and app settings through ReadSetting, and finally Normalize, which trims values and
 * fills blanks. FromArgs and FromExplicitValues start from Load, put the caller's values on top
 * and normalize again. Save and Reset write ToDictionary back to the profile. GetSettingsDirectory
 * and ReadSetting are also used by the setup service, which keeps its pull-status.json in the same
 * folder and reads its installer and executable paths the same way.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace Aurora.Plugins.Llm
{
  /// <summary>
  /// Settings of the local LLM plugin: the saved profile (settings.json under the user's
  /// application-data folder), then environment variables and app settings, then normalization.
  /// </summary>
  internal sealed class PluginSettings
  {
    private const string DefaultProvider = "ollama";
    private const string DefaultEndpoint = "http://localhost:11434";
    private const string DefaultModel = "llama3.2";
    private const int DefaultTimeoutSeconds = 120;
    private const double DefaultTemperature = 0.1;
    private const string DefaultGpuMode = "auto";

    public string Provider { get; private set; }
    public string Endpoint { get; private set; }
    public string Model { get; private set; }
    public int TimeoutSeconds { get; private set; }
    public double Temperature { get; private set; }
    public string GpuMode { get; private set; }
    /// <summary>
    /// Zero is a valid value here, because ParseNonNegativeInt accepts it where the timeout parser
    /// would not.
    /// </summary>
    public int GpuLayers { get; private set; }

    public static PluginSettings Defaults()
    {
      return new PluginSettings
      {
        Provider = DefaultProvider,
        Endpoint = DefaultEndpoint,
        Model = DefaultModel,
        TimeoutSeconds = DefaultTimeoutSeconds,
        Temperature = DefaultTemperature,
        GpuMode = DefaultGpuMode,
        GpuLayers = 0
      };
    }

    /// <summary>
    /// A profile key that is missing or null keeps the default. Temperature is the one value with
    /// no environment or app-setting override, so only the profile or FromExplicitValues can change
    /// it.
    /// </summary>
    public static PluginSettings Load()
    {
      PluginSettings settings = Defaults();
      string path = GetSettingsPath();
      if (File.Exists(path))
      {
        try
        {
          // A JSON number such as 0.1 comes back as a number object rather than text; ReadValue
          // turns it into invariant text so that the invariant parsers below can read it back.
          Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
          settings.Provider = ReadValue(values, "provider", settings.Provider);
          settings.Endpoint = ReadValue(values, "endpoint", settings.Endpoint);
          settings.Model = ReadValue(values, "model", settings.Model);
          // The numeric values are read with a null fallback and passed to the parsers, so a bad
          // value such as 0 or -3 keeps the default instead of being stored.
          settings.TimeoutSeconds = ParsePositiveInt(ReadValue(values, "timeoutSeconds", null), settings.TimeoutSeconds);
          settings.Temperature = ParseTemperature(ReadValue(values, "temperature", null), settings.Temperature);
          settings.GpuMode = ReadValue(values, "gpuMode", settings.GpuMode);
          settings.GpuLayers = ParseNonNegativeInt(ReadValue(values, "gpuLayers", null), settings.GpuLayers);
        }
        catch
        {
          // A corrupt profile falls back to the defaults rather than failing the call.
          settings = Defaults();
        }
      }

      // Environment variables, then app settings, override the saved profile.
      settings.Provider = ReadSetting("AURORA_LLM_PROVIDER", "AuroraLlmProvider", settings.Provider);
      // A blank or whitespace variable counts as unset, so the app setting and then the profile
      // value still apply.
      settings.Endpoint = ReadSetting("AURORA_LLM_ENDPOINT", "AuroraLlmEndpoint", settings.Endpoint);
      settings.Model = ReadSetting("AURORA_LLM_MODEL", "AuroraLlmModel", settings.Model);
      // An override such as "0" or "abc" fails ParsePositiveInt and leaves the profile's timeout
      // in place.
      settings.TimeoutSeconds = ParsePositiveInt(ReadSetting("AURORA_LLM_TIMEOUT_SECONDS", "AuroraLlmTimeoutSeconds", null), settings.TimeoutSeconds);
      settings.GpuMode = ReadSetting("AURORA_LLM_GPU_MODE", "AuroraLlmGpuMode", settings.GpuMode);
      settings.GpuLayers = ParseNonNegativeInt(ReadSetting("AURORA_LLM_GPU_LAYERS", "AuroraLlmGpuLayers", null), settings.GpuLayers);
      settings.Normalize();
      return settings;
    }

    /// <summary>
    /// Starts from Load; a non-blank model or endpoint argument replaces the loaded one.
    /// </summary>
    public static PluginSettings FromArgs(string[] args, int modelIndex, int endpointIndex)
    {
      PluginSettings settings = Load();
      // An index past the end of args, or a blank argument there, leaves the loaded value
      // untouched.
      if (args != null && args.Length > modelIndex && !string.IsNullOrWhiteSpace(args[modelIndex]))
      {
        settings.Model = args[modelIndex];
      }

      if (args != null && args.Length > endpointIndex && !string.IsNullOrWhiteSpace(args[endpointIndex]))
      {
        settings.Endpoint = args[endpointIndex];
      }

      settings.Normalize();
      return settings;
    }

    /// <summary>
    /// Blank values keep the loaded ones; a timeout or temperature that does not parse is ignored.
    /// </summary>
    public static PluginSettings FromExplicitValues(string provider, string endpoint, string model, string timeoutSeconds, string temperature)
    {
      PluginSettings settings = Load();
      if (!string.IsNullOrWhiteSpace(provider))
      {
        settings.Provider = provider;
      }

      if (!string.IsNullOrWhiteSpace(endpoint))
      {
        settings.Endpoint = endpoint;
      }

      if (!string.IsNullOrWhiteSpace(model))
      {
        settings.Model = model;
      }

      // A null, unparsable or non-positive text keeps the loaded timeout, so callers can pass null
      // to mean "unchanged".
      settings.TimeoutSeconds = ParsePositiveInt(timeoutSeconds, settings.TimeoutSeconds);
      settings.Temperature = ParseTemperature(temperature, settings.Temperature);
      settings.Normalize();
      return settings;
    }

    public void Save()
    {
      string path = GetSettingsPath();
      // The folder may not exist on first save; CreateDirectory does nothing when it already does.
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, new JavaScriptSerializer().Serialize(ToDictionary()));
    }

    /// <summary>
    /// Saves and returns the defaults; environment overrides are not applied to the result.
    /// </summary>
    public static PluginSettings Reset()
    {
      // Defaults are already normalized, so no Normalize call is needed before saving them.
      PluginSettings settings = Defaults();
      settings.Save();
      return settings;
    }

    public Dictionary<string, object> ToDictionary()
    {
      return new Dictionary<string, object>
      {
        { "provider", Provider },
        { "endpoint", Endpoint },
        { "model", Model },
        { "timeoutSeconds", TimeoutSeconds },
        { "temperature", Temperature },
        { "gpuMode", GpuMode },
        { "gpuLayers", GpuLayers }
      };
    }

    internal static string GetSettingsDirectory()
    {
      // Roaming application data is used, unlike the local folders used for the Ollama install and
      // the WebView2 data.
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Aurora", "Plugins", "LLMInference");
    }

    /// <summary>
    /// The environment variable first, then the app setting, else the fallback.
    /// </summary>
    internal static string ReadSetting(string environmentName, string appSettingName, string fallback)
    {
      string value = Environment.GetEnvironmentVariable(environmentName);
      if (!string.IsNullOrWhiteSpace(value))
      {
        return value;
      }

      // The app setting is read only when the environment variable is missing or blank.
      value = ConfigurationManager.AppSettings[appSettingName];
      return !string.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    /// <summary>
    /// The provider is kept as given (lower case), so another provider reaches the client and is
    /// refused there; blanks take the defaults and GPU modes other than cpu and gpu read as auto.
    /// </summary>
    private void Normalize()
    {
      // For example " Ollama " becomes "ollama", and a blank provider becomes the default.
      Provider = string.IsNullOrWhiteSpace(Provider) ? DefaultProvider : Provider.Trim().ToLowerInvariant();
      // The trailing slash is dropped so that appending "/api/pull" or "/api/version" yields a
      // single slash.
      Endpoint = string.IsNullOrWhiteSpace(Endpoint) ? DefaultEndpoint : Endpoint.Trim().TrimEnd('/');
      Model = string.IsNullOrWhiteSpace(Model) ? DefaultModel : Model.Trim();
      // GpuMode may be null after a profile or override sets it that way, hence the null guard
      // before trimming.
      string gpuMode = (GpuMode ?? string.Empty).Trim().ToLowerInvariant();
      // For example "GPU " becomes "gpu", while "cuda" or "" becomes "auto".
      GpuMode = gpuMode == "cpu" || gpuMode == "gpu" ? gpuMode : DefaultGpuMode;
    }

    private static string GetSettingsPath()
    {
      return Path.Combine(GetSettingsDirectory(), "settings.json");
    }

    private static string ReadValue(Dictionary<string, object> values, string key, string fallback)
    {
      object value;
      // Invariant culture keeps a decimal such as 0.1 as "0.1" rather than "0,1" on machines with
      // a comma separator.
      return values != null && values.TryGetValue(key, out value) && value != null
        ? Convert.ToString(value, CultureInfo.InvariantCulture)
        : fallback;
    }

    private static int ParsePositiveInt(string value, int fallback)
    {
      int parsed;
      // Both null and "0" return the fallback, because TryParse fails on null and the check needs
      // a value above zero.
      return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0 ? parsed : fallback;
    }

    private static int ParseNonNegativeInt(string value, int fallback)
    {
      int parsed;
      // "0" is accepted here, but "-1" or "1.5" returns the fallback.
      return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed >= 0 ? parsed : fallback;
    }

    /// <summary>
    /// Only a number from 0 to 2 is taken.
    /// </summary>
    private static double ParseTemperature(string value, double fallback)
    {
      double parsed;
      // NumberStyles.Float has no thousands separator, so "1,5" fails and keeps the fallback; "0",
      // "2" and "0.7" pass, and "2.5" does not.
      return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && parsed >= 0 && parsed <= 2 ? parsed : fallback;
    }
  }
}
