/*
 * Provides the shared harness. It builds configuration with the "ElastiLog" section enabled,
 * registers the library with a Recorder as the primary handler of the "ElastiLog" HttpClient, and
 * either returns a bare service provider or starts a WebApplication on a TestServer. The Recorder
 * stores each sent request under a lock, and tests poll it with WaitFor. Test parallelisation is
 * disabled, so console and environment changes cannot leak between tests.
 */
using ElastiLog.Middleware;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElastiLog.Tests
{
  /// <summary>
  /// The Body is the parsed JSON of the request content, and Auth is null when no Authorization
  /// header was sent.
  /// </summary>
  public record Sent(string Method, string Path, string Auth, JsonElement Body);

  /// <summary>
  /// Records what the library sends, in place of the primary handler of the "ElastiLog" HttpClient.
  /// </summary>
  public class Recorder : HttpMessageHandler
  {
    private readonly List<Sent> _sent = new List<Sent>();
    /// <summary>
    /// The status returned for every recorded send; tests set Unauthorized to make the sender
    /// report a failure.
    /// </summary>
    public HttpStatusCode Status = HttpStatusCode.Created;
    /// <summary>
    /// When set, the handler throws before anything is recorded, so the send leaves no entry.
    /// </summary>
    public bool Fail;
    /// <summary>
    /// Milliseconds waited before a send is recorded, so Count lags by this much.
    /// </summary>
    public int Delay;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
      if (Fail)
      {
        throw new HttpRequestException("connection refused");
      }
      await Task.Delay(Delay);
      var body = JsonDocument.Parse(await request.Content.ReadAsStringAsync()).RootElement;
      // Sends run unawaited, so they can overlap with each other and with WaitFor and Count, which
      // take the same lock.
      lock (_sent)
      {
        _sent.Add(new Sent(request.Method.Method, request.RequestUri.AbsolutePath, request.Headers.Authorization?.ToString(), body));
      }
      return new HttpResponseMessage(Status);
    }

    /// <summary>The sends are not awaited by the library, so wait for them, for at most five seconds.</summary>
    public async Task<List<Sent>> WaitFor(int count)
    {
      var timer = Stopwatch.StartNew();
      // Polls every 10 ms for up to five seconds, then returns whatever arrived. A test asking for
      // more documents than will come, such as WaitFor(3) for two, waits the full time and then
      // checks the count itself.
      while (Count < count && timer.ElapsedMilliseconds < 5000)
      {
        await Task.Delay(10);
      }
      // The extra 50 ms lets documents beyond the count arrive, so Assert.Single can catch extras.
      await Task.Delay(50);
      lock (_sent)
      {
        return _sent.ToList();
      }
    }

    public int Count { get { lock (_sent) { return _sent.Count; } } }
  }

  public static class TestApp
  {
    /// <summary>The configuration section "ElastiLog", enabled, with the given keys added.</summary>
    private static IConfiguration Configuration(params (string Key, string Value)[] settings)
    {
      // "Enabled" is set first, so a setting such as ("Enabled", "false") overrides it.
      var values = new Dictionary<string, string> { ["ElastiLog:Enabled"] = "true" };
      foreach (var (key, value) in settings)
      {
        values["ElastiLog:" + key] = value;
      }
      return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
    }

    private static Recorder Register(IServiceCollection services, IConfiguration configuration, Action<ElastiLogOptions> options)
    {
      services.Configure<ElastiLogConfiguration>(configuration.GetSection("ElastiLog"));
      services.AddElastiLog(options);
      var recorder = new Recorder();
      // The recorder becomes the primary handler of the "ElastiLog" client. It is also a
      // singleton, so endpoints can inject it, as /quick does.
      services.AddHttpClient("ElastiLog").ConfigurePrimaryHttpMessageHandler(() => recorder);
      services.AddSingleton(recorder);
      return recorder;
    }

    /// <summary>The library's services without a web app, for the sender and standalone scopes.</summary>
    public static (IServiceProvider Services, Recorder Sent) Services(params (string Key, string Value)[] settings)
    {
      var services = new ServiceCollection();
      // No options delegate is passed, so AddElastiLog runs with its defaults.
      var recorder = Register(services, Configuration(settings), null);
      return (services.BuildServiceProvider(), recorder);
    }

    /// <summary>A web app on a TestServer that joins the library as an app does.</summary>
    public static async Task<(WebApplication App, HttpClient Client, Recorder Sent)> StartAsync(Action<WebApplication> map, Action<ElastiLogOptions> options = null, params (string Key, string Value)[] settings)
    {
      // The Production environment is fixed so that the host does not change with the machine's
      // settings.
      var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
      builder.WebHost.UseTestServer();
      builder.Configuration.AddConfiguration(Configuration(settings));
      var recorder = Register(builder.Services, builder.Configuration, options);
      var app = builder.Build();
      // The middleware is added before the endpoints are mapped, so every endpoint runs inside it.
      app.UseElastiLog();
      map(app);
      // The app is started before its test client is handed out.
      await app.StartAsync();
      return (app, app.GetTestClient(), recorder);
    }
  }
}
