/*
 * Settings for the logging middleware, with hooks that run before and after each request.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace ElastiLog.Middleware;

public class ElastiLogOptions
{
    public Action<ElastiLog, HttpContext> OnPrerequest;    
    public Action<ElastiLog, HttpContext> OnPostrequest;
    public Func<ElastiLog, HttpContext, Task> OnPrerequestAsync;
    public bool AddDefaultRequest = true;
    /// <summary>
    /// Defaults to false, so by default nothing is sent before the request runs.
    /// </summary>
    public bool EnableStartLogging;

    /// <summary>
    /// An empty or null value skips the worktype field.
    /// </summary>
    public string Worktype = "webrequest";
}
