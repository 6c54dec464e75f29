/*
 * Builds one ElastiLog instance per request, fills it with time, request data and worktype, runs
 * the user hooks, then calls the rest of the pipeline. When start logging is on, a start document
 * is sent under the request's TraceIdentifier before the pipeline runs. The finally block sends a
 * completed root document under the same id, so it replaces the start document, and sends the
 * other lines without an id. A fallback resends the root fields when no root line was produced.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace ElastiLog.Middleware;

public class ElastiLogMiddleware : IMiddleware
{
    private HttpDataService httpDataService;
    private ElastiLogFactory elasticFactory;
    private ElastiLogOptions userSettings;
    private ElastiLogSender sender;

    public ElastiLogMiddleware(
        HttpDataService httpDataService,
        ElastiLogFactory elasticFactory,
        ElastiLogOptions userSettings,
        ElastiLogSender sender)
    {
        this.httpDataService = httpDataService;
        this.elasticFactory = elasticFactory;
        this.userSettings = userSettings;
        this.sender = sender;
    }

    public async Task InvokeAsync(
        HttpContext context,
        RequestDelegate next)
    {
        // Create a new ElastiLog instance for this request. TraceIdentifier is used as a unique request id.
        ElastiLog elasticLogger = this.elasticFactory.CreateInstance(context.TraceIdentifier);

        //Make this instance scoped to this request through the injected factory.
        this.elasticFactory.CurrentHttpContextInstance = elasticLogger;

        // Tracks whether a document exists under this id that still needs its completed version.
        bool startDocumentSent = false;

        try
        {
            elasticLogger["time"] = DateTime.Now;

            if (userSettings.AddDefaultRequest)
                elasticLogger["request"] = this.httpDataService.GetRequestData(context);

            if (!string.IsNullOrEmpty(userSettings.Worktype))
                elasticLogger["worktype"] = userSettings.Worktype;

            userSettings.OnPrerequest?.Invoke(elasticLogger, context);
            if(userSettings.OnPrerequestAsync != null)
                await userSettings.OnPrerequestAsync(elasticLogger, context);
            
            //Send a request-start logline if enabled
            if (userSettings.EnableStartLogging && !elasticLogger.DontLog)
            {
                elasticLogger["phase"] = "start";

                // Sending under TraceIdentifier lets the later completed document reuse the same
                // id.
                await this.sender.SendAsync(elasticLogger.SnapshotRootFields(), context.TraceIdentifier);
                startDocumentSent = true;
            }

            await next(context);
        }
        catch (Exception exception)
        {
            // Recorded before rethrowing, so the finally block includes the exception in the lines
            // it builds and the pipeline still sees the error.
            elasticLogger.RecordException(exception, LogLevel.Critical);

            throw;
        }
        finally
        {
            // Runs before response data is captured and lines are built, so fields it sets are
            // sent.
            userSettings.OnPostrequest?.Invoke(elasticLogger, context);

            elasticLogger["response"] = this.httpDataService.GetResponseData(context);

            if (userSettings.EnableStartLogging)
                elasticLogger["phase"] = "completed";

            bool completedDocumentSent = false;

            foreach (var (isRoot, logLine) in elasticLogger.BuildLogMessages())
            {
                // Only the root line carries the id that replaces the start document.
                if (userSettings.EnableStartLogging && isRoot)
                {
                    this.sender.SendAsync(logLine, context.TraceIdentifier);
                    completedDocumentSent = true;
                }
                else
                {
                    this.sender.SendAsync(logLine);
                }
            }

            // Fallback: make sure the start document is definitely updated even if no exception occurred (because no messages)
            if (userSettings.EnableStartLogging && startDocumentSent && !completedDocumentSent)
                this.sender.SendAsync(elasticLogger.SnapshotRootFields(), context.TraceIdentifier);

            // Runs on both success and exception paths.
            this.elasticFactory.CurrentHttpContextInstance = null;
        }
    }
}
