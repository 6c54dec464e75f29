using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;

namespace ElastiLog
{
  /// <summary>
  /// Sends JSON documents to Elastic Search via an HTTP post.
  /// You configure the index for where the data goes. Use {yyyy},{mm},{dd} tokens for dates.
  /// 
  /// For example: 
  ///  elastilog-{yyyy}.{mm}.{dd}
  /// becomes
  ///  elastilog-2023.09.28
  /// 
  /// One index per day. This is standard practice and makes it easy to delete old indexes. 
  /// </summary>
  public class ElastiLogSender
  {
    private IOptions<ElastiLogConfiguration> configuration;
    private IHttpClientFactory httpClientFactory;
    /// <summary>
    /// IncludeFields also serializes public fields, not just properties.
    /// </summary>
    readonly JsonSerializerOptions _jsonOptions;

    public ElastiLogSender(IOptions<ElastiLogConfiguration> configuration, IHttpClientFactory httpClientFactory)
    {
      this.configuration = configuration;
      this.httpClientFactory = httpClientFactory;
      _jsonOptions = new JsonSerializerOptions
      {
        IncludeFields = true,
        WriteIndented = false,
      };
    }

    // ELASTILOG_DEBUG must be set; then a failed post is written to stderr instead of being thrown away.
    private static bool DebugToConsole => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELASTILOG_DEBUG"));

    private HttpClient CreateClient()
    {
      var config = configuration.Value;
      var httpclient = httpClientFactory.CreateClient("ElastiLog");
      httpclient.BaseAddress = new Uri(config.Endpoint);
      return httpclient;
    }

    private string BuildPath()
    {
      var config = configuration.Value;
      if (string.IsNullOrEmpty(config.Path))
      {
        return BuildIndex();
      }
      else
      {
        var path = config.Path;
        if (path.Contains("{index}")) { path = path.Replace("{index}", BuildIndex()); }
        // A null Token removes the placeholder.
        if (path.Contains("{token}")) { path = path.Replace("{token}", config.Token); }
        return path;
      }
    }

    private string BuildIndex()
    {
      var index = configuration.Value.Index;
      var today = DateTime.Today;
      // This uses the local date, zero-padded. 5 September 2023 with the default Index gives
      // "elastilog-2023.09.05".
      return index.Replace("{yyyy}", today.Year.ToString())
        .Replace("{mm}", (today.Month < 10 ? "0" : "") + today.Month)
        .Replace("{dd}", (today.Day < 10 ? "0" : "") + today.Day);
    }

    /// <summary>
    /// Send the JSON document, and allow Elasticsearch to generate the ID for the document.
    /// Default behaviour.
    /// </summary>
    /// <param name="document"></param>
    /// <returns></returns>
    public Task SendAsync(Dictionary<string, object> document)
    {
      return SendCoreAsync(document, null);
    }

    /// <summary>
    /// Send the JSON document, and set the ID of the document to the given string.
    /// </summary>
    /// <param name="document"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public Task SendAsync(Dictionary<string, object> document, string id)
    {
      return SendCoreAsync(document, id);
    }

    private async Task SendCoreAsync(Dictionary<string, object> document, string? id)
    {
      // Declared outside the try so that a failure can be reported with them.
      var debug = DebugToConsole;
      // Stays empty until serialization succeeds, so earlier failures print no body.
      var json = string.Empty;
      var target = "(not built)";
      try
      {
        var config = configuration.Value;
        // When disabled, nothing is serialized and no client is created.
        if (!config.Enabled)
        {
          return;
        }
        var client = CreateClient();
        json = JsonSerializer.Serialize(document, _jsonOptions);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        // An explicit id always targets the dated index and ignores Path.
        var path = id != null ? BuildExplicitIdPath(id) : BuildPath();
        // POST only when no explicit id is being set. PUT with an id would update on re-send.
        var method = (id == null && config.Method.GetValueOrDefault() != ElastiLogMethod.PUT)
          ? HttpMethod.Post : HttpMethod.Put;
        // The token is masked only in diagnostic output; the real path is still requested.
        var shownPath = string.IsNullOrEmpty(config.Token) ? path : path.Replace(config.Token, "***");
        target = $"{method} {client.BaseAddress}{shownPath}";

        var request = new HttpRequestMessage(method, path) { Content = content };
        var auth = config.AuthHeader;
        if (!string.IsNullOrEmpty(auth))
        {
          // Without validation, the value is sent unparsed, whatever its scheme.
          request.Headers.TryAddWithoutValidation("Authorization", auth);
        }

        if (!debug)
        {
          // Exceptions from this call still reach the catch below and are dropped there.
          (await client.SendAsync(request)).Dispose(); // the response is not inspected
          return;
        }

        // Await the response so a rejected request can be reported.
        using var response = await client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
          var error = await response.Content.ReadAsStringAsync();
          Console.Error.WriteLine($"[ElastiLog] {(int)response.StatusCode} {response.ReasonPhrase} <- {target}");
          Console.Error.WriteLine("[ElastiLog] response body: " + error);
          Console.Error.WriteLine("[ElastiLog] request body: " + json);
        }
      }
      catch (Exception ex)
      {
        // Every exception is swallowed, so logging never throws into the caller. Without debug,
        // failures are silent.
        if (debug)
        {
          Console.Error.WriteLine("[ElastiLog] send failed <- " + target);
          Console.Error.WriteLine($"[ElastiLog] {ex}");
          if (!string.IsNullOrEmpty(json))
          {
            Console.Error.WriteLine("[ElastiLog] request body: " + json);
          }
        }
      }
    }

    // _id on the end of the path
    private string BuildExplicitIdPath(string id)
    {
      // Escaping keeps the id in one path segment. For example, "a/b" becomes "a%2Fb".
      return BuildIndex() + "/_doc/" + Uri.EscapeDataString(id);
    }
  }
}
