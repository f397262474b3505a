using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Security.Claims;

namespace TorroZo.Common.AspNetCore.Middleware
{
    /// <summary>
    /// Middleware for logging HTTP requests and responses.
    /// </summary>
    public class RequestLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<RequestLoggingMiddleware> _logger;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="RequestLoggingMiddleware"/> class.
        /// </summary>
        /// <param name="next">The next middleware delegate.</param>
        /// <param name="logger">The logger instance.</param>
        public RequestLoggingMiddleware(RequestDelegate next, ILogger<RequestLoggingMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }
        
        /// <summary>
        /// Invokes the middleware to log request and response details.
        /// </summary>
        /// <param name="context">The HTTP context.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task InvokeAsync(HttpContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            var requestPath = context.Request.Path;
            var requestMethod = context.Request.Method;
            // Claims are read before the rest of the pipeline runs, so an identity set by later
            // authentication middleware is reported as "anonymous" and "unknown".
            var userId = context.User?.FindFirst("torrozo:user_id")?.Value ?? "anonymous";
            var merchantId = context.User?.FindFirst("torrozo:merchant_id")?.Value ?? "unknown";
            
            try
            {
                _logger.LogInformation(
                    "HTTP {RequestMethod} {RequestPath} started by User:{UserId} Merchant:{MerchantId}", 
                    requestMethod, 
                    requestPath, 
                    userId,
                    merchantId);
                
                await _next(context);
                
                stopwatch.Stop();
                
                // The status code is read after the pipeline returns, so it reflects any handler
                // that rewrote the response further down.
                _logger.LogInformation(
                    "HTTP {RequestMethod} {RequestPath} completed with {StatusCode} in {ElapsedMs}ms", 
                    requestMethod, 
                    requestPath, 
                    context.Response.StatusCode, 
                    stopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                
                _logger.LogError(ex, 
                    "HTTP {RequestMethod} {RequestPath} failed after {ElapsedMs}ms with exception", 
                    requestMethod, 
                    requestPath, 
                    stopwatch.ElapsedMilliseconds);
                
                // Rethrowing keeps the stack trace and lets an outer exception handler build the
                // reply. The failure is then logged here and again there.
                throw;
            }
        }
    }
    
    /// <summary>
    /// Extension methods for configuring the request logging middleware.
    /// </summary>
    public static class RequestLoggingExtensions
    {
        /// <summary>
        /// Add request logging to the application pipeline.
        /// </summary>
        /// <param name="app">The application builder.</param>
        /// <returns>The application builder for method chaining.</returns>
        public static IApplicationBuilder UseRequestLogging(this IApplicationBuilder app)
        {
            // Place this before UseGlobalExceptionHandler to time and log every request; placed
            // after it, handled exceptions never reach this middleware's catch block.
            return app.UseMiddleware<RequestLoggingMiddleware>();
        }
    }
}
