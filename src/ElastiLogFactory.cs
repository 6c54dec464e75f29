/*
 * Finds and creates the ElastiLog for the current request or async chain. GetInstance checks the
 * static AsyncLocal slot first, so an instance set there wins over one stored in HttpContext.Items
 * under "ElastiLog", and it returns null when neither exists. CreateInstance seeds the correlation
 * field and applies the configured Default level.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using System;
using System.Threading;

namespace ElastiLog
{
  /// <summary>
  /// The factory for ElastiLog instances. Look up an instance per HTTP request.
  /// Use AsyncLocal to make a logger per chain of async calls.
  /// </summary>
  public class ElastiLogFactory
  {
    private IHttpContextAccessor httpContextAccessor;
    private IOptions<ElastiLogConfiguration> configuration;

    public ElastiLogFactory(IHttpContextAccessor httpContextAccessor,IOptions<ElastiLogConfiguration> configuration)
    {
      this.httpContextAccessor = httpContextAccessor;
      this.configuration = configuration;
    }

    public ElastiLog GetInstance()
    {
      var instance = CurrentElastiLog.Value;
      if(instance == null)
      {
        if (httpContextAccessor.HttpContext?.Items.TryGetValue("ElastiLog",out var value) ?? false)
        {
          instance = (ElastiLog)value;
        }
        else
        {
          return null;
        }
      }
      return instance;
    }

    internal ElastiLog CreateInstance(string correlationId)
    {
      var instance = new ElastiLog() { ["correlation"] = correlationId };
      // Without a Default entry, the instance keeps its own Information default.
      if (configuration.Value?.LogLevel?.TryGetValue("Default", out var level) ?? false)
      {
        instance.LogLevel = level;
      }
      return instance;
    }

    public ElastiLog? CurrentHttpContextInstance 
    {
      get => httpContextAccessor.HttpContext?.Items["ElastiLog"] as ElastiLog; 
      set {
        var context = httpContextAccessor.HttpContext;
        if (context != null)
        {
          // Gives the request a trace identifier if it has none, as a 32-character hex Guid
          // without dashes.
          if (string.IsNullOrEmpty(context.TraceIdentifier))
          {
            context.TraceIdentifier = Guid.NewGuid().ToString("N");
          }
          context.Items["ElastiLog"] = value;
        } 
      } 
    }

    /// <summary>
    /// Static, so every factory shares one slot; the value flows into async continuations started
    /// after it was set.
    /// </summary>
    private static readonly AsyncLocal<ElastiLog?> CurrentElastiLog = new AsyncLocal<ElastiLog?>();

    public ElastiLog? CurrentAsyncLocalInstance { get => CurrentElastiLog.Value; set => CurrentElastiLog.Value = value; }
  }
}
