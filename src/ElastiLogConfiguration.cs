using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace ElastiLog
{
  /// <summary>
  /// The configuration for ElastiLog, injected from a section of the app server's IConfiguration.
  /// Create the section in appsettings.json / environment variables to provide config.
  /// </summary>
  public class ElastiLogConfiguration
  {
    /// <summary>Should ElastiLog be used.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The endpoint for ElastiLog, e.g. http://localhost:9200
    /// </summary>
    public string Endpoint { get; set; } = "http://localhost:9200";
    /// <summary>
    /// The index for ElastiLog. You can use tokens {yyyy},{mm},{dd}.
    /// </summary>
    public string Index { get; set; } = "elastilog-{yyyy}.{mm}.{dd}";
    /// <summary>
    /// Optional path, used instead of the dated Index when no document id is given.
    /// Tokens {index} and {token} are replaced.
    /// Leave it empty to send to the dated Index.
    /// </summary>
    public string Path { get; set; }
    /// <summary>
    /// An optional value for the {token} token in Path.
    /// </summary>
    public string Token { get; set; }
    /// <summary>
    /// An optional Authorization header value, sent as is.
    /// </summary>
    public string AuthHeader { get; set; }
    /// <summary>
    /// The HTTP method. POST is used unless this is PUT; documents sent with an id always use PUT.
    /// </summary>
    public ElastiLogMethod? Method { get; set; }
    /// <summary>
    /// A dictionary that maps category name to log level.
    /// There must be one category named Default with the log level to use.
    /// </summary>
    public Dictionary<string,LogLevel> LogLevel { get; set; }
  }
}
