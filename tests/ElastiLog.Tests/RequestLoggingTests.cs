/*
 * Tests the middleware's per-request documents: the shape of the root document, exception
 * recording, optional start logging, the options that drop request data and run hooks, and
 * HttpDataService's masking of request and response data. The web tests read the JSON bodies that
 * the Recorder captured.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Xunit;

namespace ElastiLog.Tests
{
  public class RequestLoggingTests
  {
    [Fact]
    public async Task EachRequestSendsOneRootDocument()
    {
      var (app, client, sent) = await TestApp.StartAsync(a => a.MapGet("/hello", () => "ok"));
      await client.GetAsync("/hello?b=2");

      var doc = Assert.Single(await sent.WaitFor(1));
      Assert.Equal("POST", doc.Method);
      // Without an id the document is POSTed to the default index, "elastilog-" plus today's date
      // as yyyy.MM.dd.
      Assert.Equal($"/elastilog-{DateTime.Today:yyyy.MM.dd}", doc.Path);
      var body = doc.Body;
      var requestData = body.GetProperty("request");
      // The document's correlation id is the request's TraceIdentifier.
      Assert.Equal(body.GetProperty("correlation").GetString(), requestData.GetProperty("traceidentifier").GetString());
      Assert.Equal("http://localhost/hello?b=2", requestData.GetProperty("url").GetString());
      Assert.Equal("/hello", requestData.GetProperty("path").GetString());
      Assert.Equal("GET", requestData.GetProperty("method").GetString());
      Assert.Equal("webrequest", body.GetProperty("worktype").GetString());
      Assert.Equal(200, body.GetProperty("response").GetProperty("statuscode").GetInt32());
      Assert.Equal("Information", body.GetProperty("loglevel").GetString());
      Assert.True(body.TryGetProperty("time", out _));
      Assert.True(body.TryGetProperty("message", out _));
      // No scopes were opened, so the root's own duration equals its total.
      Assert.Equal(body.GetProperty("durationTotal").GetInt64(), body.GetProperty("duration").GetInt64());
      await app.DisposeAsync();
    }

    [Fact]
    public async Task AnEndpointsExceptionIsRecordedAndRethrown()
    {
      var (app, client, sent) = await TestApp.StartAsync(a => a.MapGet("/fail",
        string () => throw new InvalidOperationException("boom", new ArgumentException("inner"))));

      // The middleware rethrows after recording, so the client call fails with the same exception
      // type.
      await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetAsync("/fail"));

      var body = Assert.Single(await sent.WaitFor(1)).Body;
      var exception = body.GetProperty("exception");
      Assert.Equal("System.InvalidOperationException", exception.GetProperty("type").GetString());
      Assert.Equal("boom", exception.GetProperty("message").GetString());
      Assert.Contains("RequestLoggingTests", exception.GetProperty("stackTrace").GetString());
      // Inner exceptions are nested under "innerException" with the same fields.
      Assert.Equal("inner", exception.GetProperty("innerException").GetProperty("message").GetString());
      // An exception raises the document's loglevel to Critical.
      Assert.Equal("Critical", body.GetProperty("loglevel").GetString());
      await app.DisposeAsync();
    }

    [Fact]
    public async Task StartLoggingSendsStartThenCompletedUnderOneId()
    {
      // The endpoint answers how many documents had arrived when it ran.
      var (app, client, sent) = await TestApp.StartAsync(a => a.MapGet("/quick", (Recorder r) => r.Count),
        o => o.EnableStartLogging = true);
      // Every send waits 100 ms before it is recorded. The endpoint still sees a count of 1, so
      // the start document's send completes before the endpoint runs.
      sent.Delay = 100;

      Assert.Equal("1", await client.GetStringAsync("/quick"));

      var docs = await sent.WaitFor(2);
      Assert.Equal(2, docs.Count);
      var id = docs[0].Body.GetProperty("correlation").GetString();
      // Both phases are PUT under the same id, the correlation id, so the completed document is
      // written over the start document.
      Assert.All(docs, d => Assert.Equal($"/elastilog-{DateTime.Today:yyyy.MM.dd}/_doc/{id}", d.Path));
      Assert.All(docs, d => Assert.Equal("PUT", d.Method));
      Assert.Equal("start", docs[0].Body.GetProperty("phase").GetString());
      Assert.Equal("completed", docs[1].Body.GetProperty("phase").GetString());
      Assert.Equal(200, docs[1].Body.GetProperty("response").GetProperty("statuscode").GetInt32());
      await app.DisposeAsync();
    }

    [Fact]
    public async Task OptionsLeaveOutTheRequestAndRunTheHooks()
    {
      var (app, client, sent) = await TestApp.StartAsync(a => a.MapGet("/hooks", () => "ok"), o =>
      {
        // With AddDefaultRequest off, the "request" object is left out, but the hooks still run.
        o.AddDefaultRequest = false;
        o.OnPrerequest = (log, context) => log["pre"] = context.Request.Path.Value;
        // The async pre-hook runs after the sync one, because it copies the "pre" value that hook
        // has already set.
        o.OnPrerequestAsync = (log, context) => { log["preAsync"] = log["pre"]; return Task.CompletedTask; };
        // The post-hook runs once the response status is known.
        o.OnPostrequest = (log, context) => log["post"] = context.Response.StatusCode;
      });
      await client.GetAsync("/hooks");

      var body = Assert.Single(await sent.WaitFor(1)).Body;
      Assert.False(body.TryGetProperty("request", out _));
      Assert.Equal("/hooks", body.GetProperty("pre").GetString());
      Assert.Equal("/hooks", body.GetProperty("preAsync").GetString());
      Assert.Equal(200, body.GetProperty("post").GetInt32());
      await app.DisposeAsync();
    }

    [Fact]
    public void HttpDataMasksSecretsAndKeepsFirstValues()
    {
      var context = new DefaultHttpContext();
      // The leading dots of "..a" are dropped, and for the repeated "b" only the first value, "2",
      // is kept.
      context.Request.QueryString = new QueryString("?..a=1&b=2&b=3");
      // The Cookie header is left out of "header" and its cookies go to "cookie" with masked
      // values, while Authorization stays but is masked as "***".
      context.Request.Headers["Cookie"] = "sid=abc";
      context.Request.Headers["authorization"] = "Bearer secret";
      context.Request.Headers["X-Test"] = "v";
      // Claims of the same type are joined with commas, so "role" becomes "admin,user".
      context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("name", "bob"), new Claim("role", "admin"), new Claim("role", "user") }, "test"));
      context.Response.StatusCode = 404;
      // Response headers keep every value as StringValues, with Set-Cookie masked.
      context.Response.Headers["Set-Cookie"] = "sid=abc";
      context.Response.Headers["X-Out"] = new[] { "1", "2" };
      var service = new HttpDataService();

      var request = service.GetRequestData(context);
      var query = (Dictionary<string, string>)request["query"];
      Assert.Equal("1", query["a"]);
      Assert.Equal("2", query["b"]);
      var header = (Dictionary<string, string>)request["header"];
      Assert.DoesNotContain(header.Keys, k => k.Equals("cookie", StringComparison.OrdinalIgnoreCase));
      Assert.Equal("***", header["authorization"]);
      Assert.Equal("v", header["X-Test"]);
      Assert.Equal("***", ((Dictionary<string, string>)request["cookie"])["sid"]);
      var claims = (Dictionary<string, string>)request["claims"];
      Assert.Equal(("bob", "admin,user"), (claims["name"], claims["role"]));

      var response = service.GetResponseData(context);
      Assert.Equal(404, response["statuscode"]);
      var responseHeader = (Dictionary<string, StringValues>)response["header"];
      Assert.Equal("***", responseHeader["Set-Cookie"].Single());
      Assert.Equal(new[] { "1", "2" }, responseHeader["X-Out"].ToArray());
    }
  }
}
