/*
 * Wraps the rest of the request pipeline so that an exception escaping it becomes a JSON
 * ResponseMessage with a matching HTTP status, provided the response has not started. InvokeAsync
 * picks a handler by exception type and logs the exception first. Each handler sets the status and
 * content type, builds the message and writes it. Failed requests get the same camelCase JSON
 * shape. UseGlobalExceptionHandler registers it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using FluentValidation;
using System.Net;
using System.Text.Json;

namespace TorroZo.Common.AspNetCore.Middleware
{
    /// <summary>
    /// Global exception handler middleware that catches exceptions and returns standardized ResponseMessage.
    /// </summary>
    public class GlobalExceptionHandlerMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<GlobalExceptionHandlerMiddleware> _logger;
        
        /// <summary>
        /// UseMiddleware builds this class once for the application; next is the rest of the
        /// pipeline, and the logger comes from dependency injection.
        /// </summary>
        public GlobalExceptionHandlerMiddleware(RequestDelegate next, ILogger<GlobalExceptionHandlerMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }
        
        public async Task InvokeAsync(HttpContext context)
        {
            // Catch clauses are tried from top to bottom, so subtypes must stay above their base
            // types; ArgumentNullException, for example, derives from ArgumentException and ends
            // up as a 400. Moving the Exception clause higher would turn every case into a 500.
            try
            {
                // The handlers set StatusCode and ContentType, which ASP.NET Core allows only
                // before the response has started; after that the exception is left to the server.
                await _next(context);
            }
            catch (ValidationException validationEx) when (!context.Response.HasStarted)
            {
                // Failures caused by the client are logged as warnings, and only the fallback case
                // is logged as an error.
                _logger.LogWarning(validationEx, "Validation error occurred");
                await HandleValidationExceptionAsync(context, validationEx);
            }
            catch (UnauthorizedAccessException unauthorizedEx) when (!context.Response.HasStarted)
            {
                _logger.LogWarning(unauthorizedEx, "Unauthorized access attempt");
                await HandleUnauthorizedExceptionAsync(context, unauthorizedEx);
            }
            catch (KeyNotFoundException notFoundEx) when (!context.Response.HasStarted)
            {
                _logger.LogWarning(notFoundEx, "Resource not found");
                await HandleNotFoundExceptionAsync(context, notFoundEx);
            }
            catch (ArgumentException argEx) when (!context.Response.HasStarted)
            {
                _logger.LogWarning(argEx, "Invalid argument provided");
                await HandleBadRequestExceptionAsync(context, argEx);
            }
            catch (Exception ex) when (!context.Response.HasStarted)
            {
                _logger.LogError(ex, "Unhandled exception occurred");
                // The 500 body holds fixed text only, so the exception's message and stack trace
                // appear in the log and never in the response.
                await HandleGenericExceptionAsync(context, ex);
            }
        }
        
        private static async Task HandleValidationExceptionAsync(HttpContext context, ValidationException exception)
        {
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            context.Response.ContentType = "application/json";
            
            // Each FluentValidation failure is reduced to property name, message and attempted
            // value. The list goes into Details, so the attempted values are sent back to the
            // client.
            var validationErrors = exception.Errors.Select(e => new
            {
                PropertyName = e.PropertyName,
                ErrorMessage = e.ErrorMessage,
                AttemptedValue = e.AttemptedValue
            }).ToList();
            
            var response = new ResponseMessage
            {
                Success = false,
                Message = "Validation failed",
                Error = string.Join("; ", validationErrors.Select(e => e.ErrorMessage)),
                ErrorCode = "VALIDATION_ERROR",
                Details = validationErrors,
                Timestamp = DateTime.UtcNow
            };
            
            // The camelCase policy turns Success into "success" and also renames the anonymous
            // Details fields, such as propertyName. Data is not set here, so it is written as
            // null.
            var jsonResponse = JsonSerializer.Serialize(response, new JsonSerializerOptions 
            { 
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase 
            });
            
            await context.Response.WriteAsync(jsonResponse);
        }
        
        private static async Task HandleUnauthorizedExceptionAsync(HttpContext context, UnauthorizedAccessException exception)
        {
            context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            context.Response.ContentType = "application/json";
            
            var response = new ResponseMessage
            {
                Success = false,
                Message = "Unauthorized access",
                Error = exception.Message,
                ErrorCode = "UNAUTHORIZED",
                Timestamp = DateTime.UtcNow
            };
            
            var jsonResponse = JsonSerializer.Serialize(response, new JsonSerializerOptions 
            { 
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase 
            });
            
            await context.Response.WriteAsync(jsonResponse);
        }
        
        private static async Task HandleNotFoundExceptionAsync(HttpContext context, KeyNotFoundException exception)
        {
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            context.Response.ContentType = "application/json";
            
            var response = new ResponseMessage
            {
                Success = false,
                Message = "Resource not found",
                Error = exception.Message,
                ErrorCode = "NOT_FOUND",
                Timestamp = DateTime.UtcNow
            };
            
            var jsonResponse = JsonSerializer.Serialize(response, new JsonSerializerOptions 
            { 
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase 
            });
            
            await context.Response.WriteAsync(jsonResponse);
        }
        
        private static async Task HandleBadRequestExceptionAsync(HttpContext context, ArgumentException exception)
        {
            // ArgumentException and its subtypes share status 400 with validation failures, but
            // they use ErrorCode BAD_REQUEST and have no Details.
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            context.Response.ContentType = "application/json";
            
            var response = new ResponseMessage
            {
                Success = false,
                Message = "Bad request",
                Error = exception.Message,
                ErrorCode = "BAD_REQUEST",
                Timestamp = DateTime.UtcNow
            };
            
            var jsonResponse = JsonSerializer.Serialize(response, new JsonSerializerOptions 
            { 
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase 
            });
            
            await context.Response.WriteAsync(jsonResponse);
        }
        
        private static async Task HandleGenericExceptionAsync(HttpContext context, Exception exception)
        {
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            context.Response.ContentType = "application/json";
            
            var response = new ResponseMessage
            {
                Success = false,
                Message = "An internal server error occurred",
                Error = "Please contact support if the problem persists",
                ErrorCode = "INTERNAL_ERROR",
                Timestamp = DateTime.UtcNow
            };
            
            var jsonResponse = JsonSerializer.Serialize(response, new JsonSerializerOptions 
            { 
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase 
            });
            
            await context.Response.WriteAsync(jsonResponse);
        }
    }
    
    /// <summary>
    /// Extension methods for configuring the global exception handler middleware.
    /// </summary>
    public static class GlobalExceptionHandlerExtensions
    {
        /// <summary>
        /// Add global exception handling to the application pipeline.
        /// </summary>
        /// <param name="app">The application builder.</param>
        /// <returns>The application builder for method chaining.</returns>
        public static IApplicationBuilder UseGlobalExceptionHandler(this IApplicationBuilder app)
        {
            // Only exceptions thrown by middleware added after this call pass through it, so it
            // should be registered early in the pipeline.
            return app.UseMiddleware<GlobalExceptionHandlerMiddleware>();
        }
    }
}
