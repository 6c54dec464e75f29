/*
 * Turns an HttpContext into plain dictionaries of request and response data, ready to be stored as
 * log fields. Sensitive values are masked as "***": the authorization header, every cookie value
 * and the set-cookie response header. The request cookie header is dropped entirely.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace ElastiLog
{
  /// <summary>
  /// Emulates the http object for Elastic Search.
  /// </summary>
  public class HttpDataService
  {
    public Dictionary<string,object> GetRequestData(HttpContext context)
    {
      var request = context.Request;
      var data = new Dictionary<string, object>
      {
        { "url", UriHelper.GetDisplayUrl(request) },
        { "scheme", request.Scheme },
        { "host", request.Host.Host },
        { "port", request.Host.Port },
        { "path", request.Path.Value },
        { "method", request.Method },
        { "traceidentifier", context.TraceIdentifier },
        { "clientIp", context.Connection.RemoteIpAddress?.ToString() }
      };
      if (request.Query.Count != 0)
      {
        // Leading dots are trimmed from keys, and only the first value of a repeated parameter is
        // kept: ?a=1&a=2 gives a = 1.
        data["query"] = request.Query.ToDictionary(n => n.Key.TrimStart('.'), n => n.Value.FirstOrDefault());
      }
      if (request.Headers.Any())
      {
        // The cookie header is matched case-insensitively and removed, since cookies are recorded
        // separately below with masked values; authorization keeps its key but not its value.
        data["header"] = request.Headers.Where(n=>string.Compare(n.Key,"cookie",true)!=0).ToDictionary(n=>n.Key.TrimStart('.'), n=>string.Compare(n.Key,"authorization",true)==0 ? "***" : n.Value.FirstOrDefault());
      }
      if (request.Cookies.Any())
      {
        data["cookie"] = request.Cookies.ToDictionary(n => n.Key.TrimStart('.'), n => "***");
      }
      if (context.User?.Claims?.Any()==true)
      {
        // The values of a claim type that appears more than once, such as roles, are joined by commas.
        data["claims"] = context.User.Claims.GroupBy(n => n.Type.TrimStart('.')).ToDictionary(g => g.Key, g => string.Join(",", g.Select(n => n.Value)));
      }
      return data;
    }

    public Dictionary<string, object> GetResponseData(HttpContext context)
    {
      var response = context.Response;
      var data = new Dictionary<string, object>
      {
        { "statuscode", response.StatusCode }
      };
      if (response.Headers.Any())
      {
        // Response header keys are not dot-trimmed, and each keeps all of its values as
        // StringValues.
        data["header"] = response.Headers.ToDictionary(n => n.Key, n => string.Compare(n.Key, "set-cookie", true) == 0 ? new StringValues("***") : n.Value);
      }
      return data;
    }
  }
}
