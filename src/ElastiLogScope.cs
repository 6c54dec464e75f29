/*
 * Holds one scope's fields, message text and timing for an ElastiLog. Build writes the total
 * duration, level name and message into the field dictionary. Dispose records the scope's total
 * duration and hands control back to the parent scope.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ElastiLog
{
  internal class ElastiLogScope: IDisposable
  {
    public ElastiLog _logger;
    public readonly Dictionary<string, object> _fields = new Dictionary<string, object>();
    public ElastiLogScope? _parent;
    public readonly StringBuilder _builder = new StringBuilder();
    internal bool IsRoot { get => _parent == null;  }

    public long _startTime;
    public long _lastTime;
    public LogLevel _currentLogLevel;
    public bool _dontlog;
    public Dictionary<string, object> Build()
    {
      // A disposed scope already has its total from Dispose; a scope that was never disposed takes
      // the logger's Elapsed, measured from the active scope's start.
      if (!_fields.ContainsKey(CommonFieldNames.TotalDuration))
      {
        _fields[CommonFieldNames.TotalDuration] = _logger.Elapsed;
      }
      _fields["loglevel"] = _currentLogLevel.ToString();
      _fields["message"] = _builder.ToString();
      return _fields;
    }

    public void Dispose()
    {
      var elapsed = _logger._timer.ElapsedMilliseconds;
      _fields[CommonFieldNames.TotalDuration] = elapsed - _startTime;

      if (_parent != null)
      {
        _logger._activeScope = _parent;
        var delta = elapsed - _logger._activeScope._lastTime;
        _parent._lastTime = elapsed;
        _parent._builder.AppendLine($"--- {delta} ms ---");
      }
    }
  }

}
