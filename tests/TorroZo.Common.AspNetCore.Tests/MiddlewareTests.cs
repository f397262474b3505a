/*
 * Unit tests of the exception handler and request logging middlewares, each run directly on a
 * DefaultHttpContext without a server. The handler tests throw from the next delegate and read
 * back the JSON the handler wrote, checking status, errorCode and error text for each exception
 * type. The logging tests capture the formatted log lines with ListLogger.
 */
using System.Text.Json;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TorroZo.Common.AspNetCore.Middleware;

namespace TorroZo.Common.AspNetCore.Tests;

public class MiddlewareTests
{
    private static async Task<(int Status, JsonElement Body)> HandleAsync(Exception exception)
    {
        var context = new DefaultHttpContext();
        // DefaultHttpContext starts with a response body that discards writes, so a MemoryStream
        // is put in to read the JSON back.
        context.Response.Body = new MemoryStream();
        var middleware = new GlobalExceptionHandlerMiddleware(_ => throw exception,
            NullLogger<GlobalExceptionHandlerMiddleware>.Instance);

        await middleware.InvokeAsync(context);

        // Rewound because writing left the position at the end of the stream.
        context.Response.Body.Position = 0;
        return (context.Response.StatusCode, JsonDocument.Parse(context.Response.Body).RootElement);
    }

    [Fact]
    public async Task ValidationExceptionGivesJoinedMessagesAndDetails()
    {
        var (status, body) = await HandleAsync(new ValidationException(new[]
        {
            new ValidationFailure("Name", "Name is required"),
            new ValidationFailure("Email", "Email is invalid")
        }));

        Assert.Equal(400, status);
        Assert.Equal("VALIDATION_ERROR", body.GetProperty("errorCode").GetString());
        // Messages are joined with "; " in the order the failures were given.
        Assert.Equal("Name is required; Email is invalid", body.GetProperty("error").GetString());
        Assert.Equal("Email", body.GetProperty("details")[1].GetProperty("propertyName").GetString());
    }

    /// <summary>
    /// Each row gives the exception, expected status, errorCode and error text. ArgumentException
    /// adds " (Parameter 'id')" to its message. The InvalidOperationException's own message must
    /// not appear; a support hint replaces it.
    /// </summary>
    public static TheoryData<Exception, int, string, string> Failures => new()
    {
        { new UnauthorizedAccessException("token expired"), 401, "UNAUTHORIZED", "token expired" },
        { new KeyNotFoundException("no such product"), 404, "NOT_FOUND", "no such product" },
        { new ArgumentNullException("id", "id missing"), 400, "BAD_REQUEST", "id missing (Parameter 'id')" },
        { new InvalidOperationException("secret state"), 500, "INTERNAL_ERROR", "Please contact support if the problem persists" }
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public async Task EachExceptionGetsItsStatusAndCode(Exception exception, int expectedStatus, string errorCode, string error)
    {
        var (status, body) = await HandleAsync(exception);

        Assert.Equal(expectedStatus, status);
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Equal(errorCode, body.GetProperty("errorCode").GetString());
        Assert.Equal(error, body.GetProperty("error").GetString());
    }

    /// <summary>
    /// Records each formatted message in order; IsEnabled returns true, so no level is filtered
    /// out.
    /// </summary>
    private sealed class ListLogger<T> : ILogger<T>
    {
        public List<string> Messages { get; } = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => Messages.Add(formatter(state, exception));
    }

    /// <summary>
    /// No user is set on this context, so the start line reads User:anonymous Merchant:unknown.
    /// </summary>
    private static DefaultHttpContext Request()
    {
        var context = new DefaultHttpContext();
        context.Request.Method = "GET";
        context.Request.Path = "/products";
        return context;
    }

    [Fact]
    public async Task RequestLoggingLogsStartAndCompletionWithStatus()
    {
        var logger = new ListLogger<RequestLoggingMiddleware>();
        var middleware = new RequestLoggingMiddleware(context =>
        {
            context.Response.StatusCode = 201;
            return Task.CompletedTask;
        }, logger);

        await middleware.InvokeAsync(Request());

        Assert.Equal("HTTP GET /products started by User:anonymous Merchant:unknown", logger.Messages[0]);
        // StartsWith is used because the elapsed time at the end varies from run to run.
        Assert.StartsWith("HTTP GET /products completed with 201 in ", logger.Messages[1]);
    }

    [Fact]
    public async Task RequestLoggingLogsFailureAndRethrows()
    {
        var logger = new ListLogger<RequestLoggingMiddleware>();
        var middleware = new RequestLoggingMiddleware(_ => throw new TimeoutException(), logger);

        // Unlike the exception handler, logging rethrows: the exception still reaches the caller
        // after the failure line is logged.
        await Assert.ThrowsAsync<TimeoutException>(() => middleware.InvokeAsync(Request()));
        Assert.Contains(logger.Messages, m => m.StartsWith("HTTP GET /products failed after "));
    }
}
