/*
 * Supplies ILogger instances to the logging system, and each one forwards to the current ElastiLog
 * through the shared factory. A category name maps to the first configured key it starts with, or
 * otherwise to Default. The resulting logger is cached per mapped key, so categories sharing a key
 * share one logger and the level computed on first creation.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;

namespace ElastiLog
{
  /// <summary>
  /// ASP.Net has logger providers that can be added as services. UseElastiLog adds this one to the app's ILoggerFactory.
  /// </summary>
  public class LoggerProvider : ILoggerProvider
  {
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ElastiLogFactory _elastiLogFactory;
    private readonly IOptions<ElastiLogConfiguration> _configuration;
    private readonly ConcurrentDictionary<string, DynamicContextElastiLogger> _instances = new ConcurrentDictionary<string, DynamicContextElastiLogger>();

    public LoggerProvider(IServiceProvider provider)
    {
      // Each service is looked up as-is; a service that is not registered leaves its field null
      // rather than throwing.
      _httpContextAccessor = provider.GetService(typeof(IHttpContextAccessor)) as IHttpContextAccessor;
      _elastiLogFactory = provider.GetService(typeof(ElastiLogFactory)) as ElastiLogFactory;
      _configuration = provider.GetService(typeof(IOptions<ElastiLogConfiguration>)) as IOptions<ElastiLogConfiguration>;
    }

    public ILogger CreateLogger(string categoryName)
    {
      // Resolve the category config: a configured category matching categoryName wins,
      // otherwise fall back to the 'Default' category.

      var category = "Default";
      var hit = false;
      // Warning applies when nothing is configured, or when no key matches and there is no Default
      // entry.
      var logLevel = LogLevel.Warning;
      if (_configuration.Value?.LogLevel?.Count > 0)
      {
        foreach (var key in _configuration.Value.LogLevel.Keys)
        {
          // The case-insensitive prefix test runs in dictionary enumeration order: the key
          // Microsoft matches the category Microsoft.AspNetCore.Hosting.
          if (categoryName.StartsWith(key,StringComparison.InvariantCultureIgnoreCase))
          {
            category = key;
            logLevel = _configuration.Value.LogLevel[key];
            hit = true;
            break;
          }
        }
        if (!hit && _configuration.Value.LogLevel.TryGetValue("Default", out var defaultLevel))
        {
          logLevel = defaultLevel;
        }
      }

      return _instances.GetOrAdd(category, _ => new DynamicContextElastiLogger(_elastiLogFactory, logLevel));
    }

    public void Dispose()
    {
    }
  }
}
