using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Aurora.Plugins.Llm
{
  /// <summary>
  /// Installs Ollama, starts its server and pulls the configured model. Every action returns a JSON
  /// object that the plugin hands back as its payload.
  /// </summary>
  internal sealed class OllamaSetupService
  {
    private const string DefaultUnixInstallerUrl = "https://ollama.com/install.sh";
    private const string DefaultWindowsInstallerUrl = "https://ollama.com/download/OllamaSetup.exe";
    private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();

    /// <summary>
    /// Installs Ollama when it is missing, starts the server when it is down, then ensures the model.
    /// </summary>
    public string Setup(PluginSettings settings)
    {
      List<object> steps = new List<object>();
      if (FindOllama() == null)
      {
        steps.Add(_serializer.DeserializeObject(InstallOllama()));
      }

      if (GetVersion(settings) == null)
      {
        steps.Add(StartServer(settings));
      }

      steps.Add(_serializer.DeserializeObject(EnsureModel(settings)));
      Dictionary<string, object> result = BuildStatus(settings);
      result["steps"] = steps;
      return _serializer.Serialize(result);
    }

    public string GetStatus(PluginSettings settings)
    {
      return _serializer.Serialize(BuildStatus(settings));
    }

    /// <summary>
    /// Downloads the installer from the configured address and runs it; the installer is told to
    /// install into the folder where FindOllama looks.
    /// </summary>
    public string InstallOllama()
    {
      bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
      string url = PluginSettings.ReadSetting("AURORA_OLLAMA_INSTALLER_URL", "AuroraOllamaInstallerUrl", windows ? DefaultWindowsInstallerUrl : DefaultUnixInstallerUrl);
      string installer = Path.Combine(Path.GetTempPath(), "ollama-installer-" + Guid.NewGuid().ToString("N") + (windows ? ".exe" : ".sh"));
      using (WebClient client = new WebClient())
      {
        client.DownloadFile(url, installer);
      }

      try
      {
        ProcessStartInfo start = windows
          ? new ProcessStartInfo(installer, "/VERYSILENT /NORESTART")
          : new ProcessStartInfo("sh", "\"" + installer + "\"");
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.EnvironmentVariables["OLLAMA_INSTALL_DIR"] = GetDefaultInstallDirectory();
        using (Process process = Process.Start(start))
        {
          // Standard error is read alongside, so that neither full pipe holds up the installer.
          Task<string> error = process.StandardError.ReadToEndAsync();
          string output = process.StandardOutput.ReadToEnd() + error.Result;
          process.WaitForExit();
          string executable = FindOllama();
          return _serializer.Serialize(new Dictionary<string, object>
          {
            { "action", "install" },
            { "installed", executable != null },
            { "executable", executable },
            { "exitCode", process.ExitCode },
            { "output", output.Trim() }
          });
        }
      }
      finally
      {
        File.Delete(installer);
      }
    }

    /// <summary>
    /// Pulls the configured model through the server's pull API when the server does not have it;
    /// each progress line is kept for GetPullStatus.
    /// </summary>
    public string EnsureModel(PluginSettings settings)
    {
      Dictionary<string, object> result = new Dictionary<string, object> { { "action", "ensureModel" }, { "model", settings.Model } };
      if (HasModel(settings))
      {
        result["available"] = true;
        result["pulled"] = false;
        return _serializer.Serialize(result);
      }

      Dictionary<string, object> payload = new Dictionary<string, object> { { "model", settings.Model }, { "stream", true } };
      byte[] bytes = Encoding.UTF8.GetBytes(_serializer.Serialize(payload));
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(settings.Endpoint + "/api/pull");
      request.Method = "POST";
      request.ContentType = "application/json; charset=utf-8";
      request.ContentLength = bytes.Length;
      request.Timeout = settings.TimeoutSeconds * 1000;
      request.ReadWriteTimeout = settings.TimeoutSeconds * 1000;
      using (Stream stream = request.GetRequestStream())
      {
        stream.Write(bytes, 0, bytes.Length);
      }

      string lastStatus = null;
      Dictionary<string, object> state = new Dictionary<string, object> { { "model", settings.Model } };
      using (WebResponse response = request.GetResponse())
      using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
      {
        string line;
        while ((line = reader.ReadLine()) != null)
        {
          if (string.IsNullOrWhiteSpace(line))
          {
            continue;
          }

          // A line carries only what changed, so the sizes of earlier lines are kept.
          foreach (KeyValuePair<string, object> pair in _serializer.Deserialize<Dictionary<string, object>>(line))
          {
            state[pair.Key] = pair.Value;
          }

          WritePullStatus(state);
          lastStatus = Convert.ToString(state.ContainsKey("error") ? state["error"] : state["status"]);
        }
      }

      result["available"] = HasModel(settings);
      result["pulled"] = true;
      result["status"] = lastStatus;
      return _serializer.Serialize(result);
    }

    /// <summary>
    /// The last progress line of a pull of the configured model, with its percentage; "none" when
    /// no pull of it was made.
    /// </summary>
    public string GetPullStatus(PluginSettings settings)
    {
      return _serializer.Serialize(ReadPullStatus(settings));
    }

    private Dictionary<string, object> BuildStatus(PluginSettings settings)
    {
      string executable = FindOllama();
      string version = GetVersion(settings);
      return new Dictionary<string, object>
      {
        { "installed", executable != null },
        { "executable", executable },
        { "serverRunning", version != null },
        { "version", version },
        { "endpoint", settings.Endpoint },
        { "model", settings.Model },
        { "modelAvailable", version != null && HasModel(settings) },
        { "pull", ReadPullStatus(settings) }
      };
    }

    private Dictionary<string, object> ReadPullStatus(PluginSettings settings)
    {
      string path = GetPullStatusPath();
      Dictionary<string, object> status = File.Exists(path)
        ? _serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path))
        : null;
      if (status == null || !string.Equals(Convert.ToString(status["model"]), settings.Model, StringComparison.OrdinalIgnoreCase))
      {
        return new Dictionary<string, object> { { "model", settings.Model }, { "status", "none" } };
      }

      object total;
      object completed;
      if (status.TryGetValue("total", out total) && status.TryGetValue("completed", out completed) && Convert.ToDouble(total) > 0)
      {
        status["percent"] = Math.Round(100.0 * Convert.ToDouble(completed) / Convert.ToDouble(total), 1);
      }

      return status;
    }

    private void WritePullStatus(Dictionary<string, object> progress)
    {
      Directory.CreateDirectory(PluginSettings.GetSettingsDirectory());
      File.WriteAllText(GetPullStatusPath(), _serializer.Serialize(progress));
    }

    /// <summary>
    /// Starts "ollama serve" on the endpoint's address and waits up to 30 seconds for it to answer.
    /// </summary>
    private Dictionary<string, object> StartServer(PluginSettings settings)
    {
      string executable = FindOllama();
      if (executable == null)
      {
        throw new InvalidOperationException("Ollama is not installed.");
      }

      Uri endpoint = new Uri(settings.Endpoint);
      // The server's output is redirected, so it does not hold the caller's output open, and is
      // read and dropped as it comes, so that a full pipe does not hold up the server.
      ProcessStartInfo start = new ProcessStartInfo(executable, "serve") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
      start.EnvironmentVariables["OLLAMA_HOST"] = endpoint.Host + ":" + endpoint.Port;
      Process server = Process.Start(start);
      server.BeginOutputReadLine();
      server.BeginErrorReadLine();
      string version = null;
      for (int attempt = 0; attempt < 60 && version == null; attempt++)
      {
        Thread.Sleep(500);
        version = GetVersion(settings);
      }

      return new Dictionary<string, object> { { "action", "startServer" }, { "serverRunning", version != null } };
    }

    private static string GetVersion(PluginSettings settings)
    {
      try
      {
        using (WebClient client = new WebClient())
        {
          Dictionary<string, object> parsed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(client.DownloadString(settings.Endpoint + "/api/version"));
          return Convert.ToString(parsed["version"]);
        }
      }
      catch (WebException)
      {
        return null;
      }
    }

    private bool HasModel(PluginSettings settings)
    {
      Dictionary<string, object> tags = _serializer.Deserialize<Dictionary<string, object>>(new OllamaClient(settings).GetModels());
      foreach (object item in (System.Collections.IEnumerable)tags["models"])
      {
        string name = Convert.ToString(((Dictionary<string, object>)item)["name"]);
        // A model asked for without a tag matches its ":latest" tag.
        if (string.Equals(name, settings.Model, StringComparison.OrdinalIgnoreCase)
          || string.Equals(name, settings.Model + ":latest", StringComparison.OrdinalIgnoreCase))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// The configured path, then the PATH, then the folder the installer is told to use.
    /// </summary>
    private static string FindOllama()
    {
      string name = Environment.OSVersion.Platform == PlatformID.Win32NT ? "ollama.exe" : "ollama";
      List<string> candidates = new List<string>();
      string configured = PluginSettings.ReadSetting("AURORA_OLLAMA_PATH", "AuroraOllamaPath", null);
      if (configured != null)
      {
        candidates.Add(configured);
      }

      foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
      {
        if (!string.IsNullOrWhiteSpace(directory))
        {
          candidates.Add(Path.Combine(directory, name));
        }
      }

      candidates.Add(Path.Combine(GetDefaultInstallDirectory(), name));
      return candidates.Find(File.Exists);
    }

    private static string GetDefaultInstallDirectory()
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama");
    }

    private static string GetPullStatusPath()
    {
      return Path.Combine(PluginSettings.GetSettingsDirectory(), "pull-status.json");
    }
  }
}
