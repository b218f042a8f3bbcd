/*
 * Catches any exception thrown further down the request pipeline and turns it into a JSON problem
 * response. The exception's type picks the HTTP status. The exception's Data entries supply a
 * public numeric code and an internal code, and the current activity or the request supplies a
 * trace id. Everything is logged once at error level before the response body is written.
 */
using System.Diagnostics;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.ErrorHandling;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace LORVENIA.Common.Middlewares;

public class ExceptionHandlerMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<ExceptionHandlerMiddleware> _logger;

    public ExceptionHandlerMiddleware(RequestDelegate next, ILogger<ExceptionHandlerMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await _next(context);
        }
        catch (Exception exception)
        {
            await HandleExceptionAsync(context, exception);
        }
    }

    private async Task HandleExceptionAsync(HttpContext context, Exception exception)
    {
        var httpStatusCode = GetStatusCode(exception);
        // Uses the current Activity's id when one exists, otherwise the request's TraceIdentifier;
        // the same value goes to the log and the response body.
        var traceId = Activity.Current?.Id ?? context.TraceIdentifier;

        // The as int? cast yields null for a missing key or any value not boxed as int, so a
        // stored long 5 gives 900000.
        var publicCode = exception.Data["PublicCode"] as int? ?? 900000;
        var internalCode = exception.Data["InternalCode"] as string ?? "UNKNOWN";

        var endpoint = context.GetEndpoint()?.DisplayName ?? "Unknown";
        _logger.LogError(exception, 
            "[{InternalCode}] Public:{PublicCode} Error at {Endpoint}. TraceId: {TraceId}",
            internalCode, publicCode, endpoint, traceId);

        context.Response.ContentType = "application/problem+json";
        context.Response.StatusCode = httpStatusCode;

        var problemDetails = new
        {
            status = httpStatusCode,
            errorCode = publicCode,
            title = exception.Message,
            traceId = traceId
        };
        
        await context.Response.WriteAsJsonAsync(problemDetails, options: null, contentType: "application/problem+json");
    }

    /// <summary>
    /// Arms match by type, including subclasses, and are tried in order; an exception matching
    /// none, such as ArgumentException, yields 500.
    /// </summary>
    private static int GetStatusCode(Exception exception) => exception switch
    {
        BadRequestException => StatusCodes.Status400BadRequest,
        ValidationException => StatusCodes.Status400BadRequest,
        ForbiddenException => StatusCodes.Status403Forbidden,
        NotFoundException => StatusCodes.Status404NotFound,
        ConflictException => StatusCodes.Status409Conflict,
        DeviceDisconnectedException => StatusCodes.Status409Conflict,
        InvalidOperationException => StatusCodes.Status422UnprocessableEntity,
        FormatException => StatusCodes.Status422UnprocessableEntity,
        FileNotFoundException => StatusCodes.Status422UnprocessableEntity,
        KeyNotFoundException => StatusCodes.Status422UnprocessableEntity,
        _ => StatusCodes.Status500InternalServerError
    };
}
