/*
 * Tests the ILogger provider that writes into the current request's document, and how a category's
 * minimum level is chosen from the LogLevel configuration keys.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Xunit;

namespace ElastiLog.Tests
{
  public class LoggerBridgeTests
  {
    [Fact]
    public async Task AnILoggerWritesIntoTheRequestsDocument()
    {
      // The category passes Information, the instance only Warning and up (the Default key).
      var (app, client, sent) = await TestApp.StartAsync(a => a.MapGet("/log", (ILogger<LoggerBridgeTests> logger) =>
      {
        logger.LogInformation("info line");
        logger.LogWarning("warn line");
        return "ok";
      }), null, ("LogLevel:ElastiLog.Tests", "Information"), ("LogLevel:Default", "Warning"));
      // This is logged before any request, with no current document, so it must not appear in the
      // request's message.
      app.Services.GetRequiredService<ILogger<LoggerBridgeTests>>().LogWarning("outside line");

      await client.GetAsync("/log");

      var body = Assert.Single(await sent.WaitFor(1)).Body;
      var message = body.GetProperty("message").GetString();
      Assert.Contains("warn line", message);
      Assert.DoesNotContain("info line", message);
      Assert.DoesNotContain("outside line", message);
      // The warning raises the document's loglevel from the Information a plain request gets.
      Assert.Equal("Warning", body.GetProperty("loglevel").GetString());
      await app.DisposeAsync();
    }

    [Fact]
    public void ACategoryTakesItsLevelFromTheFirstMatchingKeyElseDefaultElseWarning()
    {
      var provider = new LoggerProvider(TestApp.Services(("LogLevel:Default", "Debug"), ("LogLevel:Microsoft", "Error")).Services);
      // The lower-case "microsoft" still matches the "Microsoft" key, so matching ignores case and
      // Error is the minimum.
      var matched = provider.CreateLogger("microsoft.AspNetCore.Routing");
      Assert.False(matched.IsEnabled(LogLevel.Warning));
      Assert.True(matched.IsEnabled(LogLevel.Error));
      Assert.True(provider.CreateLogger("App.Jobs").IsEnabled(LogLevel.Debug));

      // With no LogLevel keys at all, the minimum falls back to Warning.
      var unset = new LoggerProvider(TestApp.Services().Services).CreateLogger("App.Jobs");
      Assert.False(unset.IsEnabled(LogLevel.Information));
      Assert.True(unset.IsEnabled(LogLevel.Warning));
    }
  }
}
