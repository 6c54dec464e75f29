using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ElastiLog
{
  /// <summary>
  /// The core of ElastiLog. You build up a log message using Message, and set data into fields, that are searchable in Elasticsearch.
  ///
  /// Calls as part of a background service, or elsewhere in code can access an instance via ElastiLogFactory, using CurrentAsyncLocalInstance.
  /// StandaloneElastiLogScope sets this up and sends the log when it is disposed.
  /// </summary>
  public class ElastiLog : ILogger
  {
    /// <summary>
    /// The scope that fields and messages are currently written to.
    /// Each BeginScope creates a child scope; fields named in PromotedFields are copied into it.
    /// A ".." in a field key becomes "._." so that nested locations read like _.ab._.cd in Elastic Search.
    /// </summary>
    internal ElastiLogScope _activeScope;
    /// <summary>
    /// Null until the first BeginScope; from then on it holds the root scope first, then every
    /// child scope in the order it was created.
    /// </summary>
    private List<ElastiLogScope> _scopes;

    public ElastiLog()
    {
      // The root starts at 0 because the timer starts with this instance. Its level is copied from
      // LogLevel now, so setting LogLevel later does not change it.
      _activeScope = new ElastiLogScope() { _startTime = 0, _lastTime = 0, _currentLogLevel = LogLevel, _logger = this, _parent = null };
    }

    /// <summary>
    /// The log entry level. Aggregate minimum for loggers is stored here.
    /// Log levels of contained data are underneath.
    /// </summary>
    public virtual LogLevel CurrentLogLevel => _activeScope._currentLogLevel;

    /// <summary>The mimimum log level set by the logging category system.</summary>
    public virtual LogLevel LogLevel { get; set; } = LogLevel.Information;

    /// <summary>
    /// When using the Message logging functions, the messages are appended to the message value
    /// </summary>
    /// <param name="message">The string to write into the message - i.e. for searching using Elastic Search</param>
    public virtual void Message(string message)
    {
      _activeScope._builder.AppendLine(message);
      // The delta is the time since the previous mark in this scope. For example, a message at 120
      // ms after a mark at 40 ms writes "--- 80 ms ---".
      var elapsed = _timer.ElapsedMilliseconds;
      var delta = elapsed - _activeScope._lastTime;
      _activeScope._lastTime = elapsed;
      _activeScope._builder.AppendLine($"--- {delta} ms ---");
    }

    /// <summary>
    /// Gets or sets a field in the current scope.
    /// </summary>
    /// <param name="key">The string key for the field - i.e. for searching using Elastic Search</param>
    public virtual object this[string key] {
      get
      {
        // "a..b" becomes "a._.b" and a single leading dot is dropped, so ".x" and "x" name the
        // same field. For example, "..ab" becomes "._.ab" and then "_.ab".
        if(key.Contains(".."))
        {
          key = key.Replace("..","._.");
        }
        if(key.StartsWith('.'))
        {
          key = key.Substring(1);
        }
        if(_activeScope._fields.TryGetValue(key,out var value))
        {
          return value;
        }
        return null;
      }
      set { 
        key = key.Replace("..","._.");
        if(key.StartsWith('.'))
        {
          key = key.Substring(1);
        }
        _activeScope._fields[key] = value; 
      }
    }

    internal readonly Stopwatch _timer = Stopwatch.StartNew();

    /// <summary>
    /// Return the time in milliseconds since the current scope started.
    /// </summary>
    public virtual long Elapsed {
      // This is measured from the active scope's start, not from when the instance was created.
      get{ return _timer.ElapsedMilliseconds - _activeScope._startTime; }
    }

    /// <summary>
    /// Set to true to prevent the current scope of this ElastiLog making any logs.
    /// </summary>
    public virtual bool DontLog { 
      get { return _activeScope._dontlog; }
      set { _activeScope._dontlog = value; }
    }

    /// <summary>
    /// Results are produced lazily. Every logged child must already be disposed, because its
    /// durationTotal is read directly. Exclusive duration is the total minus the totals of logged
    /// children. For example, a root of 100 ms with children of 30 ms and 20 ms gets 50 ms.
    /// </summary>
    internal IEnumerable<(bool IsRoot, Dictionary<string, object> Fields)> BuildLogMessages()
    {
      if(_scopes != null )
      {
        var childDurations = new Dictionary<ElastiLogScope, long>();

        foreach(var scope in _scopes)
        {
          // A child marked DontLog is not subtracted from its parent's duration.
          if(!scope._dontlog && scope._parent!=null)
          {
            childDurations[scope._parent] =
              childDurations.GetValueOrDefault(scope._parent)
              + (long)scope._fields[CommonFieldNames.TotalDuration];
          }
        }

        foreach (var scope in _scopes)
        {
          if (!scope._dontlog)
          {
            scope.Build();
            scope._fields[CommonFieldNames.Duration] = (long)scope._fields[CommonFieldNames.TotalDuration] - childDurations.GetValueOrDefault(scope);
            yield return (scope.IsRoot,scope._fields);
          }
        }
      }
      else
      {
        if (!_activeScope._dontlog)
        {
          _activeScope.Build();
          // There are no children, so the exclusive duration is the same as total.
          _activeScope._fields[CommonFieldNames.Duration] = _activeScope._fields[CommonFieldNames.TotalDuration];
          yield return (true, _activeScope._fields);
        }
      }

    }

    /// <summary>
    /// Fields that are promoted into child scopes automatically. Define these in the external API if you want a shared list of fields.
    /// </summary>
    public static string[] PromotedFields = new[] { "correlation", "server" };

    /// <summary>
    /// Returns a snapshot of the active scope's fields.
    /// </summary>
    /// <returns>A new dictionary copy of the fields; mutating it does not affect the logger.</returns>
    internal Dictionary<string, object> SnapshotRootFields()
    {
      return new Dictionary<string, object>(_activeScope._fields);
    }

    public virtual void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
      // Filtering uses LogLevel. The scope level only ever rises, so it records the most severe
      // entry seen.
      if (LogLevel <= logLevel)
      {
        if (logLevel > _activeScope._currentLogLevel)
        {
          _activeScope._currentLogLevel = logLevel;
        }
        this.Message(formatter(state, exception));
        if (exception != null)
        {
          // Only the most recent exception is kept; a later one overwrites the field.
          this["exception"] = BuildExceptionData(exception);
        }
      }
    }

    /// <summary>Record an exception into this log entry's 'exception' field and raise the level, without needing try/catch — e.g. for HTTP status-code errors.</summary>
    internal virtual void RecordException(Exception exception, LogLevel logLevel = LogLevel.Critical)
    {
      if (logLevel > _activeScope._currentLogLevel)
      {
        _activeScope._currentLogLevel = logLevel;
      }
      this["exception"] = BuildExceptionData(exception);
    }

    private static object BuildExceptionData(Exception exception)
    {
      // This is an anonymous object, so System.Text.Json serializes its properties. Inner
      // exceptions nest recursively.
      return new
      {
        type = exception.GetType().FullName,
        message = exception.Message,
        stackTrace = exception.StackTrace,
        innerException = exception.InnerException != null ? BuildExceptionData(exception.InnerException) : null
      };
    }

    public virtual bool IsEnabled(LogLevel logLevel)
    {
      return this.LogLevel <= logLevel;
    }

    public virtual IDisposable BeginScope<TState>(TState state)
    {
      if (_scopes == null)
      {
        // The root goes in first, so the duration pass can treat it as the parent of the first
        // children.
        _scopes = new List<ElastiLogScope> { _activeScope };
      }

      // The child's clock starts at the parent's last mark, not at the current timer value.
      var scope = new ElastiLogScope() { _logger = this, _parent = _activeScope, _startTime = _activeScope._lastTime, _lastTime = _activeScope._lastTime, _currentLogLevel = LogLevel };
      _scopes.Add(scope);
      // New scope gets a time and the promoted fields.
      scope._fields["time"] = DateTime.Now;
      foreach(var fieldname in PromotedFields)
      {
        if(_activeScope._fields.TryGetValue(fieldname,out var value))
        {
          scope._fields[fieldname] = value;
        }
      }

      // The parent gets the state text, or an empty line for non-string state, before the active
      // scope switches.
      _activeScope._builder.AppendLine(state as string ?? "");
      _activeScope = scope;

      // String state therefore appears in both the parent and the child. In the child it is
      // followed by "---".
      var text = state as string;
      if (text != null)
      {
        _activeScope._builder.AppendLine(text);
        _activeScope._builder.AppendLine("---");
      }

      return scope;
    }
  }
}
