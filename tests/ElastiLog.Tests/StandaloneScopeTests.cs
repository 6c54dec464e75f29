/*
 * Tests that a StandaloneElastiLogScope, resolved from services or constructed directly, gives
 * ElastiLog a current document outside any request and sends it once when disposed.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Xunit;

namespace ElastiLog.Tests
{
  public class StandaloneScopeTests
  {
    [Fact]
    public async Task AStandaloneScopeSendsItsDocumentOnceOnDispose()
    {
      // No endpoints are mapped. Default Information lets logger.LogInformation reach the
      // document.
      var (app, _, sent) = await TestApp.StartAsync(a => { }, null, ("LogLevel:Default", "Information"));
      var log = app.Services.GetRequiredService<ElastiLog>();
      var logger = app.Services.GetRequiredService<ILogger<StandaloneScopeTests>>();

      var scope = app.Services.GetRequiredService<StandaloneElastiLogScope>();
      log["job"] = "nightly";
      logger.LogInformation("job ran");
      scope.Dispose();
      // The second Dispose sends nothing more: WaitFor(3) finds only two documents.
      scope.Dispose();
      // After disposal there is no current instance, so reads return null.
      Assert.Null(log["job"]);

      // The scope is built directly with the worktype "cli" and sends its own document with a new
      // correlation id.
      using (new StandaloneElastiLogScope(app.Services.GetRequiredService<ElastiLogFactory>(), app.Services.GetRequiredService<ElastiLogSender>(), "cli"))
      {
      }

      var docs = await sent.WaitFor(3);
      Assert.Equal(2, docs.Count);
      var body = docs[0].Body;
      Assert.Equal("standalone", body.GetProperty("worktype").GetString());
      Assert.Equal("nightly", body.GetProperty("job").GetString());
      Assert.Contains("job ran", body.GetProperty("message").GetString());
      // The correlation id is 32 characters long.
      Assert.Equal(32, body.GetProperty("correlation").GetString().Length);
      Assert.True(body.TryGetProperty("time", out _));
      Assert.Equal("cli", docs[1].Body.GetProperty("worktype").GetString());
      Assert.NotEqual(body.GetProperty("correlation").GetString(), docs[1].Body.GetProperty("correlation").GetString());
      await app.DisposeAsync();
    }
  }
}
