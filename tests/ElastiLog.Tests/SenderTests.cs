/*
 * Tests ElastiLogSender directly against a bare service provider: the dated index and request
 * paths, the auth header, the certificate check of the named client's handler, the Enabled, Index,
 * Path, Token and Method settings, and debug output when a send fails. Sends go to the Recorder,
 * which the tests then wait on.
 */
using Microsoft.Extensions.DependencyInjection;
using ElastiLog.Middleware;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;
using Xunit;

namespace ElastiLog.Tests
{
  public class SenderTests
  {
    /// <summary>
    /// This matches the date format of the default index name.
    /// </summary>
    private static readonly string Today = $"{DateTime.Today:yyyy.MM.dd}";

    private static ElastiLogSender Sender(IServiceProvider services) => services.GetRequiredService<ElastiLogSender>();

    private static Dictionary<string, object> Document() => new Dictionary<string, object> { ["message"] = "hi" };

    [Fact]
    public async Task DocumentsGoToTheDatedIndexWithTheAuthHeader()
    {
      var (services, sent) = TestApp.Services(("AuthHeader", "ApiKey abc"));
      await Sender(services).SendAsync(Document());
      // An id switches the send to PUT on "_doc/{id}", with the id escaped: "a/b c" becomes
      // "a%2Fb%20c".
      await Sender(services).SendAsync(Document(), "a/b c");

      var docs = await sent.WaitFor(2);
      Assert.Equal(("POST", $"/elastilog-{Today}"), (docs[0].Method, docs[0].Path));
      Assert.Equal(("PUT", $"/elastilog-{Today}/_doc/a%2Fb%20c"), (docs[1].Method, docs[1].Path));
      Assert.All(docs, d => Assert.Equal("ApiKey abc", d.Auth));
      Assert.Equal("hi", docs[0].Body.GetProperty("message").GetString());
    }

    [Fact]
    public void TheServerCertificateMustPassValidation()
    {
      var services = new ServiceCollection();
      services.AddElastiLog();
      var handler = services.BuildServiceProvider().GetRequiredService<IHttpMessageHandlerFactory>().CreateHandler("ElastiLog");
      // Only AddElastiLog is registered here, so unwrapping the delegating handlers reaches the
      // library's own primary SocketsHttpHandler.
      while (handler is DelegatingHandler outer)
      {
        handler = outer.InnerHandler;
      }
      var validate = ((SocketsHttpHandler)handler).SslOptions.RemoteCertificateValidationCallback;
      // The callback rejects any policy error and accepts only None.
      Assert.False(validate(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
      Assert.True(validate(null, null, null, SslPolicyErrors.None));
    }

    [Fact]
    public async Task SettingsChooseWhetherAndWhereToSend()
    {
      // With Enabled false, nothing reaches the handler.
      var (disabled, none) = TestApp.Services(("Enabled", "false"));
      await Sender(disabled).SendAsync(Document());
      Assert.Equal(0, none.Count);

      // The Index template fills {yyyy}, {mm} and {dd}, and the Path template fills {index} and
      // {token}.
      var (services, sent) = TestApp.Services(("Index", "logs-{yyyy}-{mm}-{dd}"), ("Path", "{index}/_create/{token}"), ("Token", "t1"), ("Method", "PUT"));
      await Sender(services).SendAsync(Document());
      await Sender(services).SendAsync(Document(), "id1");

      var docs = await sent.WaitFor(2);
      Assert.Equal(("PUT", $"/logs-{Today.Replace('.', '-')}/_create/t1"), (docs[0].Method, docs[0].Path));
      // With an id, the path is "{index}/_doc/{id}" and the Path template is not used; the dots of
      // the date become dashes, as in "logs-yyyy-MM-dd".
      Assert.Equal(("PUT", $"/logs-{Today.Replace('.', '-')}/_doc/id1"), (docs[1].Method, docs[1].Path));
    }

    [Fact]
    public async Task DebugReportsFailuresWithTheTokenMaskedAndNeverThrows()
    {
      var (services, sent) = TestApp.Services(("Path", "{index}/{token}"), ("Token", "secret-token"));
      var error = Console.Error;
      var output = new StringWriter();
      // ELASTILOG_DEBUG makes failures go to Console.Error. Both are restored in finally, because
      // the console and the environment are shared by all tests.
      Environment.SetEnvironmentVariable("ELASTILOG_DEBUG", "1");
      Console.SetError(output);
      try
      {
        sent.Fail = true;
        // The handler throws here, yet SendAsync still completes without throwing.
        await Sender(services).SendAsync(Document());
        sent.Fail = false;
        sent.Status = HttpStatusCode.Unauthorized;
        await Sender(services).SendAsync(Document());
      }
      finally
      {
        Console.SetError(error);
        Environment.SetEnvironmentVariable("ELASTILOG_DEBUG", null);
      }

      var text = output.ToString();
      // The reported URL uses the default host and masks the token as "***".
      Assert.Contains($"send failed <- POST http://localhost:9200/elastilog-{Today}/***", text);
      Assert.Contains("connection refused", text);
      Assert.Contains("401 Unauthorized", text);
      Assert.DoesNotContain("secret-token", text);
    }
  }
}
