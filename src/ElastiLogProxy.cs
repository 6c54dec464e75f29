/*
 * Stands in for an ElastiLog that can be held for a long time: each member looks up the current
 * instance through the factory on every call and delegates to it. With no current instance, reads
 * fall back to neutral values, and writes and messages are dropped.
 */
using Microsoft.Extensions.Logging;
using System;

namespace ElastiLog
{
  /// <summary>
  /// ElastiLogProxy offers the full API of the real ElastiLog, but actually uses the active ElastiLog
  /// as per GetInstance of the factory.
  /// </summary>
  internal class ElastiLogProxy : ElastiLog
  {
    private ElastiLogFactory factory;

    public ElastiLogProxy(ElastiLogFactory factory)
    {
      this.factory = factory;
    }

    private ElastiLog? Current { get => factory?.GetInstance(); }
    /// <summary>
    /// With no current instance, this reads the base auto-property, which stays at Information
    /// because this setter never writes it.
    /// </summary>
    public override LogLevel LogLevel { get => (Current?.LogLevel).GetValueOrDefault(base.LogLevel) ; set { var c = Current; if (c != null) c.LogLevel = value; } }

    public override LogLevel CurrentLogLevel { get => (Current?.CurrentLogLevel) ?? base.LogLevel; }
    public override long Elapsed { get => (Current?.Elapsed) ?? 0; }
    public override bool DontLog { get => (Current?.DontLog) ?? false; set { var c = Current; if (c != null) c.DontLog = value; } }
    public override object this[string key] { get => (Current?[key]); set { var c = Current; if (c != null) c[key] = value; } }

    public override void Message(string message)
    {
      Current?.Message(message);
    }

    public override void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
      Current?.Log(logLevel,eventId,state,exception,formatter);
    }

    public override bool IsEnabled(LogLevel logLevel)
    {
      // Reports disabled when no instance is current, so callers can skip building messages.
      return (Current?.IsEnabled(logLevel)).GetValueOrDefault(false);
    }

    public override IDisposable BeginScope<TState>(TState state)
    {
      return Current?.BeginScope(state);
    }
  }
}
