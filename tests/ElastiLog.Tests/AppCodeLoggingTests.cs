/*
 * Tests that endpoint code writing through the injected ElastiLog lands in the request's root
 * document, and that nested scopes send separate child documents. Each test starts a TestApp with
 * its own endpoints, calls them through the test client, then waits on the Recorder for what the
 * library sent, because sends are not awaited.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ElastiLog.Tests
{
  public class AppCodeLoggingTests
  {
    [Fact]
    public async Task AnEndpointWritesThroughTheInjectedElastiLog()
    {
      var (app, client, sent) = await TestApp.StartAsync(a =>
      {
        // Setting DontLog suppresses this request's document, so only the /hello document arrives
        // later.
        a.MapGet("/quiet", (ElastiLog log) => { log.DontLog = true; return log.DontLog.ToString(); });
        a.MapGet("/hello", (ElastiLog log) =>
        {
          log["user"] = "bob";
          // Keys are normalised the same way for writes and reads: "a..b" is sent as "a._.b", and
          // ".c" loses its leading dot, so log["c"] reads back 2.
          log["a..b"] = 1;
          log[".c"] = 2;
          log.Message("hello from the endpoint");
          // Elapsed is at least zero inside a request; outside one it stays 0, as the checks below
          // show.
          return $"{log["c"]} {log["a..b"]} {log.IsEnabled(LogLevel.Information)} {log.LogLevel} {log.CurrentLogLevel} {log.Elapsed >= 0}";
        });
      });

      Assert.Equal("True", await client.GetStringAsync("/quiet"));
      Assert.Equal("2 1 True Information Information True", await client.GetStringAsync("/hello"));

      // WaitFor(2) waits out its full timeout because only one document comes, and Assert.Single
      // proves the quiet request sent nothing.
      var body = Assert.Single(await sent.WaitFor(2)).Body;
      Assert.Equal("bob", body.GetProperty("user").GetString());
      Assert.Equal(1, body.GetProperty("a._.b").GetInt32());
      Assert.Equal(2, body.GetProperty("c").GetInt32());
      // The message is followed by a line with the elapsed milliseconds, for example "--- 12 ms
      // ---".
      Assert.Matches(@"^hello from the endpoint\r?\n--- \d+ ms ---", body.GetProperty("message").GetString());

      // Outside a request there is no current instance: the calls do nothing.
      var outside = app.Services.GetRequiredService<ElastiLog>();
      outside["user"] = "bob";
      outside.Message("nowhere");
      outside.DontLog = true;
      Assert.Null(outside["user"]);
      Assert.False(outside.IsEnabled(LogLevel.Critical));
      Assert.False(outside.DontLog);
      Assert.Null(outside.BeginScope("step"));
      Assert.Equal(0, outside.Elapsed);
      await app.DisposeAsync();
    }

    [Fact]
    public async Task NestedScopesSendChildDocuments()
    {
      var (app, client, sent) = await TestApp.StartAsync(a => a.MapGet("/steps", (ElastiLog log) =>
      {
        Thread.Sleep(20);
        using (log.BeginScope("step"))
        {
          log["inner"] = 1;
          Thread.Sleep(60);
        }
        using (log.BeginScope("quiet"))
        {
          log.DontLog = true;
          Thread.Sleep(40);
        }
        return "ok";
      }));
      await client.GetAsync("/steps");

      // Three are waited for so that an extra document would show up; the "quiet" scope set
      // DontLog, so only the root and the "step" child arrive.
      var docs = (await sent.WaitFor(3)).Select(d => d.Body).ToList();
      Assert.Equal(2, docs.Count);
      var root = docs.Single(d => d.TryGetProperty("request", out _));
      var child = docs.Single(d => d.TryGetProperty("inner", out _));
      Assert.Equal(root.GetProperty("correlation").GetString(), child.GetProperty("correlation").GetString());
      Assert.True(child.TryGetProperty("time", out _));
      Assert.StartsWith("step", child.GetProperty("message").GetString());
      // The root's message records that the step ran, even though the step sent its own document.
      Assert.Contains("step", root.GetProperty("message").GetString());
      var childTotal = child.GetProperty("durationTotal").GetInt64();
      Assert.True(childTotal >= 60);
      // The child has no children of its own, so its own duration equals its total.
      Assert.Equal(childTotal, child.GetProperty("duration").GetInt64());
      var rootTotal = root.GetProperty("durationTotal").GetInt64();
      Assert.True(rootTotal >= 120);
      // The root's duration excludes only the sent child's time. With sleeps of 20, 60 and 40 ms,
      // the total is at least 120 and the suppressed scope's 40 ms stays in the root's own
      // duration.
      Assert.Equal(rootTotal - childTotal, root.GetProperty("duration").GetInt64());
      await app.DisposeAsync();
    }
  }
}
