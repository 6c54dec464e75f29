/*
 * Forwards each ILogger call to the ElastiLog that the factory resolves at call time for the
 * current async chain or HTTP request, after filtering by a level fixed at construction, so one
 * logger can serve every request.
 */
using Microsoft.Extensions.Logging;
using System;

namespace ElastiLog
{
  public class DynamicContextElastiLogger : ILogger
  {
    private ElastiLogFactory _elastiLogFactory;
    private LogLevel level;

    public DynamicContextElastiLogger(ElastiLogFactory elastiLogFactory, LogLevel level)
    {
      this._elastiLogFactory = elastiLogFactory;
      this.level = level;
    }

    public IDisposable BeginScope<TState>(TState state)
    {
      return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
      // Enabled at and above the fixed level: with Warning, the levels Warning, Error and Critical
      // pass.
      return this.level <= logLevel;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
      if (this.level <= logLevel)
      {
        var instance = _elastiLogFactory.GetInstance();
        if (instance == null)
        {
          return; // No active ElastiLog for this request or async chain, so the message is discarded.
        }
        instance.Log(logLevel, eventId, state, exception, formatter);
      }
    }
  }
}
