/*
 * Talks to an Ollama server over HTTP, using the settings for endpoint, model, timeout and GPU
 * mode. Generate posts a non-streaming /api/generate request with temperature and GPU options.
 * GetModels reads /api/tags, and Health wraps that listing with the current settings in a JSON
 * status object. Get and PostJson share CreateRequest for the URL and timeouts, and turn a
 * WebException into an InvalidOperationException that carries the HTTP status and any error body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Aurora.Plugins.Llm
{
  internal sealed class OllamaClient
  {
    private readonly PluginSettings _settings;
    private readonly JavaScriptSerializer _serializer;

    public OllamaClient(PluginSettings settings)
    {
      _settings = settings;
      _serializer = new JavaScriptSerializer();
      // Raised to the maximum so large model listings or generated texts do not hit the
      // serializer's default length limit.
      _serializer.MaxJsonLength = int.MaxValue;
    }

    public string Generate(string prompt, string systemPrompt, double temperature)
    {
      Dictionary<string, object> options = new Dictionary<string, object>();
      options["temperature"] = temperature;
      ApplyGpuOptions(options);

      Dictionary<string, object> payload = new Dictionary<string, object>();
      payload["model"] = _settings.Model;
      payload["prompt"] = prompt ?? string.Empty;
      // With streaming off the server answers with one JSON object, which the single Deserialize
      // below relies on.
      payload["stream"] = false;
      payload["options"] = options;
      // A blank system prompt leaves the field out of the payload entirely.
      if (!string.IsNullOrWhiteSpace(systemPrompt))
      {
        payload["system"] = systemPrompt;
      }

      string response = PostJson("/api/generate", _serializer.Serialize(payload));
      Dictionary<string, object> parsed = _serializer.Deserialize<Dictionary<string, object>>(response);
      // When the reply has no "response" field, the raw body is returned unchanged instead of
      // failing.
      if (parsed == null || !parsed.ContainsKey("response"))
      {
        return response;
      }

      return Convert.ToString(parsed["response"]);
    }

    public string GetModels()
    {
      return Get("/api/tags");
    }

    public string Health()
    {
      // If the tags request fails, the exception propagates, so "ok" is only ever reported as
      // true.
      string models = GetModels();
      Dictionary<string, object> status = new Dictionary<string, object>();
      status["ok"] = true;
      status["provider"] = _settings.Provider;
      status["endpoint"] = _settings.Endpoint;
      status["model"] = _settings.Model;
      status["gpuMode"] = _settings.GpuMode;
      status["gpuLayers"] = _settings.GpuLayers;
      status["modelsResponse"] = _serializer.DeserializeObject(models);
      return _serializer.Serialize(status);
    }

    /// <summary>
    /// GpuMode "cpu" forces num_gpu 0. "gpu" sends GpuLayers with a floor of 1, so 0 gives 1 and 35
    /// gives 35. Any other mode leaves num_gpu out; both checks ignore case.
    /// </summary>
    private void ApplyGpuOptions(Dictionary<string, object> options)
    {
      if (options == null)
      {
        return;
      }

      if (string.Equals(_settings.GpuMode, "cpu", StringComparison.OrdinalIgnoreCase))
      {
        options["num_gpu"] = 0;
        return;
      }

      if (string.Equals(_settings.GpuMode, "gpu", StringComparison.OrdinalIgnoreCase))
      {
        options["num_gpu"] = Math.Max(1, _settings.GpuLayers);
      }
    }

    private string Get(string path)
    {
      HttpWebRequest request = CreateRequest(path, "GET");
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

    private string PostJson(string path, string json)
    {
      byte[] bytes = Encoding.UTF8.GetBytes(json);
      HttpWebRequest request = CreateRequest(path, "POST");
      request.ContentType = "application/json; charset=utf-8";
      // The length is the UTF-8 byte count rather than the string length, so non-ASCII prompts are
      // declared correctly.
      request.ContentLength = bytes.Length;

      try
      {
        using (Stream stream = request.GetRequestStream())
        {
          stream.Write(bytes, 0, bytes.Length);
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

    private HttpWebRequest CreateRequest(string path, string method)
    {
      // The path is appended as is, so an endpoint ending in a slash yields a double slash in the
      // URL.
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_settings.Endpoint + path);
      request.Method = method;
      // Seconds become milliseconds for both the response wait and each read or write, so 30
      // seconds gives 30000 on both.
      request.Timeout = _settings.TimeoutSeconds * 1000;
      request.ReadWriteTimeout = _settings.TimeoutSeconds * 1000;
      return request;
    }

    private static InvalidOperationException CreateRequestException(string path, WebException ex)
    {
      string response = ReadErrorResponse(ex);
      HttpWebResponse httpResponse = ex.Response as HttpWebResponse;
      // Uses the numeric code and description, such as "404 Not Found", when the server answered,
      // otherwise the WebExceptionStatus name, such as ConnectFailure.
      string status = httpResponse == null ? ex.Status.ToString() : ((int)httpResponse.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + httpResponse.StatusDescription;
      string message = "Ollama request " + path + " failed: " + status + ".";
      if (!string.IsNullOrWhiteSpace(response))
      {
        message += " " + response.Trim();
      }

      return new InvalidOperationException(message, ex);
    }

    private static string ReadErrorResponse(WebException ex)
    {
      // Returns empty when there is no response to read, as with refused connections or timeouts.
      if (ex == null || ex.Response == null)
      {
        return string.Empty;
      }

      using (Stream stream = ex.Response.GetResponseStream())
      {
        if (stream == null)
        {
          return string.Empty;
        }

        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
        {
          return reader.ReadToEnd();
        }
      }
    }
  }
}
