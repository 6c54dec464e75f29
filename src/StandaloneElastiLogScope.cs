using System;

namespace ElastiLog
{
  /// <summary>
  /// Using scope for ElastiLogs created from a background service, CLI program or unit test
  /// (anything without an HTTP request, hence no automatic disposal).
  ///
  /// It creates an ElastiLog on the current async local evaluation chain, tags it with a worktype so it is
  /// clear in Kibana that this is not a web request, sends it and removes it from the chain when Dispose is
  /// called or the 'using' block is exited.
  /// </summary>
  public class StandaloneElastiLogScope : IDisposable
  {
    private readonly ElastiLogFactory _factory;
    private readonly ElastiLogSender _sender;
    private readonly ElastiLog _instance;
    private bool _disposed;

    /// <summary>
    /// Create a scoped ElastiLog on the current async local chain.
    /// </summary>
    /// <param name="factory">The ElastiLog factory.</param>
    /// <param name="sender">The ElastiLog sender, used on disposal.</param>
    /// <param name="worktype">What kind of work this is, e.g. "standalone", "cli", "unittests". Used to distinguish from web request logs.</param>
    public StandaloneElastiLogScope(ElastiLogFactory factory, ElastiLogSender sender, string worktype = "standalone")
    {
      _factory = factory;
      _sender = sender;

      // Each standalone scope gets a fresh correlation id.
      _instance = _factory.CreateInstance(Guid.NewGuid().ToString("N"));
      _instance["time"] = DateTime.Now;
      _instance["worktype"] = worktype;

      // The constructor is synchronous, so this sets the caller's async context. Calls made after
      // this see the instance.
      _factory.CurrentAsyncLocalInstance = _instance;
    }

    /// <summary>
    /// The instance being logged to during the scope's lifetime. Use this for logging, or GetInstance for an async local set instance.
    /// </summary>
    public ElastiLog Logger => _instance;

    public void Dispose()
    {
      // A repeated Dispose sends nothing, so each log is sent once.
      if (_disposed)
      {
        return;
      }
      _disposed = true;

      try
      {
        // Nested scopes must be disposed before this point, because their totals are read here.
        foreach (var logmessage in _instance.BuildLogMessages())
        {
          // The send is not awaited, so Dispose returns before the posts finish. The sender
          // swallows its own failures.
          _sender.SendAsync(logmessage.Fields);
        }
      }
      finally
      {
        // Detach so subsequent log calls on this async chain are not collected.
        _factory.CurrentAsyncLocalInstance = null;
      }
    }
  }
}
