/*
 * Turns whatever an MVC action returns into a JSON body, usually wrapped in a ResponseMessage, and
 * sets the HTTP status for error and not-found results. WriteResponseBodyAsync drives the flow: it
 * either writes the raw object for bypassed actions, or runs the optional transformation service,
 * picks a wrapper in DetermineResponse and serializes that. Exceptions returned as values are
 * mapped to status codes by MapExceptionToStatus. Any failure while formatting is logged and
 * replaced by a fixed FORMATTER_ERROR body. Both constructor dependencies are optional, so a
 * formatter built with no arguments skips logging and transformation.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Logging;
using TorroZo.Common.AspNetCore.Attributes;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Common.AspNetCore.Formatters
{
    /// <summary>
    /// Custom output formatter for TorroZo API responses.
    /// Handles automatic wrapping of response data in ResponseMessage format,
    /// proper HTTP status codes, and comprehensive error handling with high performance.
    /// </summary>
    public class TorroZoApiOutputFormatter : TextOutputFormatter
    {
        /// <summary>
        /// Null when the formatter is built without arguments; every log call uses ?. so logging
        /// then does nothing.
        /// </summary>
        private readonly ILogger<TorroZoApiOutputFormatter>? _logger;
        /// <summary>
        /// When null, ApplyTransformation returns the object unchanged.
        /// </summary>
        private readonly IModelTransformationService? _transformationService;

        public TorroZoApiOutputFormatter(
            ILogger<TorroZoApiOutputFormatter>? logger = null,
            IModelTransformationService? transformationService = null)
        {
            _logger = logger;
            _transformationService = transformationService;
            // Only application/json is offered for content negotiation; the body itself is always
            // written as UTF-8 by JsonSerializer.
            SupportedMediaTypes.Add("application/json");
            SupportedEncodings.Add(Encoding.UTF8);
            SupportedEncodings.Add(Encoding.Unicode);
        }

        /// <summary>
        /// Claims every non-null type, so once this formatter is first in the list it handles every
        /// JSON response, including strings, collections and exceptions.
        /// </summary>
        protected override bool CanWriteType(Type? type)
        {
            // Allow formatting of any type - we'll handle wrapping in ResponseMessage
            return type != null;
        }

        public override async Task WriteResponseBodyAsync(
            OutputFormatterWriteContext context,
            Encoding selectedEncoding)
        {
            // Timing is only logged on the normal wrapped path; bypass and error paths return
            // without reporting it.
            var stopwatch = Stopwatch.StartNew();
            
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            var httpContext = context.HttpContext;
            var response = httpContext.Response;
            var objectToWrite = context.Object;

            // Options are built on each call and live only inside this try block, which is why the
            // catch block serializes with default options.
            try
            {
                // Configure JSON serialization options optimized for performance
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    WriteIndented = false, // Disabled for better performance
                    PropertyNameCaseInsensitive = true,
                    Converters =
                    {
                        new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
                        new DbObjectIdSystemTextJsonConverter(),
                        new NullableDbObjectIdSystemTextJsonConverter()
                    }
                };

                // Check if formatter should bypass standard processing
                if (ShouldBypassFormatter(context))
                {
                    // Bypassed actions get their object serialized as-is with its runtime type: no
                    // transformation, no ResponseMessage wrapper and no status change. A null
                    // object is written as JSON null.
                    _logger?.LogDebug("Bypassing TorroZoApiOutputFormatter for action with [BypassApiOutputFormatter] attribute");
                    
                    response.ContentType = "application/json; charset=utf-8";
                    await JsonSerializer.SerializeAsync(response.Body, objectToWrite, 
                        objectToWrite?.GetType() ?? typeof(object), jsonOptions);
                    return;
                }

                // Apply transformations BEFORE determining response type
                objectToWrite = ApplyTransformation(context, objectToWrite);

                // Determine response type and wrap if necessary
                var finalResponse = DetermineResponse(context, objectToWrite);

                // Declares utf-8 to match the UTF-8 bytes that SerializeAsync writes to the body.
                response.ContentType = "application/json; charset=utf-8";

                // Serialize the final response
                await JsonSerializer.SerializeAsync(
                    response.Body,
                    finalResponse,
                    finalResponse.GetType(),
                    jsonOptions);
                    
                // Elapsed time covers option setup, transformation, wrapping and serialization.
                stopwatch.Stop();
                _logger?.LogDebug("API Output Formatter serialization completed in {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error in TorroZoApiOutputFormatter while writing response");
                
                // Fallback: write an error response if formatting fails, as a server error while
                // the status can still be set
                if (!response.HasStarted)
                    response.StatusCode = StatusCodes.Status500InternalServerError;
                // Uses default serializer options, so property names keep their declared casing
                // here rather than camelCase.
                var fallbackResponse = new ResponseMessage
                {
                    Success = false,
                    Error = "An error occurred while formatting the response",
                    ErrorCode = "FORMATTER_ERROR",
                    Timestamp = DateTime.UtcNow
                };
                
                await JsonSerializer.SerializeAsync(response.Body, fallbackResponse);
            }
        }

        /// <summary>
        /// Determines what response to create based on the action return type and actual object
        /// </summary>
        private object DetermineResponse(OutputFormatterWriteContext context, object? objectToWrite)
        {
            // Branches on the declared ObjectType, not on objectToWrite's runtime type, which can
            // differ after a transformation.
            var returnType = context.ObjectType;

            // Handle explicit ResponseMessage returns - always pass through
            if (typeof(ResponseMessage).IsAssignableFrom(returnType))
            {
                // An explicit ResponseMessage is passed through without changing the status; a
                // null one is replaced with a failure message but the status still stays as set.
                return objectToWrite ?? new ResponseMessage { Success = false, Error = "Null response" };
            }

            // Handle primitive and simple types - these should always be wrapped
            if (returnType.IsPrimitive || 
                returnType == typeof(string) || 
                returnType == typeof(string[]) ||
                returnType == typeof(Guid) ||
                returnType == typeof(DateTime) ||
                returnType == typeof(DateTimeOffset))
            {
                // The success flag is just "not null": a string action returning null gives a 200
                // with Success false, not the 404 used further down.
                return new ResponseMessage(objectToWrite, objectToWrite != null);
            }

            // Handle collection types - wrap them
            if (typeof(System.Collections.IEnumerable).IsAssignableFrom(returnType) && 
                returnType != typeof(string))
            {
                // Any other IEnumerable, such as a List or array, is wrapped the same way; null
                // collections also avoid the 404 path.
                return new ResponseMessage(objectToWrite, objectToWrite != null);
            }

            // Handle TorroZoException - wrap with proper status codes
            if (typeof(TorroZoException).IsAssignableFrom(returnType))
            {
                // Checked before the general Exception branch, so any TorroZoException that is
                // also an Exception takes this path with its own status and error code.
                var exception = objectToWrite as TorroZoException;
                _logger?.LogWarning(exception, "TorroZoException caught: {Message}", exception?.Message);
                
                // Falls back to 400 when the object is null or not a TorroZoException.
                context.HttpContext.Response.StatusCode = exception?.StatusCode ?? StatusCodes.Status400BadRequest;
                
                return new ResponseMessage
                {
                    Success = false,
                    Error = exception?.Message ?? "An expected error occurred",
                    ErrorCode = exception?.ErrorCode ?? "BUSINESS_ERROR",
                    Timestamp = DateTime.UtcNow,
                    Details = exception?.Details ?? string.Empty
                };
            }

            // Handle generic exception types - wrap with proper status codes
            if (typeof(Exception).IsAssignableFrom(returnType))
            {
                var exception = objectToWrite as Exception;
                // Status, code and client-facing message all come from the exception's type; see
                // MapExceptionToStatus.
                var (statusCode, errorCode, message) = MapExceptionToStatus(exception);
                
                context.HttpContext.Response.StatusCode = statusCode;
                
                // Log unexpected exceptions for debugging
                if (statusCode >= 500)
                {
                    // Covers the 500 and 501 results of the mapping; 4xx results are logged as
                    // warnings.
                    _logger?.LogError(exception, "Unexpected exception caught: {Message}", exception?.Message);
                }
                else
                {
                    _logger?.LogWarning(exception, "Expected exception caught: {Message}", exception?.Message);
                }
                
                return new ResponseMessage
                {
                    Success = false,
                    Error = message,
                    ErrorCode = errorCode,
                    Timestamp = DateTime.UtcNow
                };
            }

            // Handle ultimate fallback - non-null objects that don't match above criteria
            if (objectToWrite != null)
            {
                // Any other non-null object is treated as a successful payload and keeps the
                // current status code.
                return new ResponseMessage(objectToWrite, true);
            }
 
            // Only return 404 for truly null objects - this maintains backwards compatibility
            context.HttpContext.Response.StatusCode = StatusCodes.Status404NotFound;
            // Reached only when the declared type matched none of the branches above and the value
            // is null.
            return new ResponseMessage
            {
                Success = false,
                Error = "Resource not found",
                ErrorCode = "NOT_FOUND",
                Timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Checks if the formatter should bypass standard processing for this request
        /// </summary>
        private static bool ShouldBypassFormatter(OutputFormatterWriteContext context)
        {
            // Check if the action method has the BypassApiOutputFormatterAttribute
            var endpoint = context.HttpContext.GetEndpoint();
            // Endpoint metadata holds attributes from the action and its controller, so either
            // placement triggers the bypass.
            var metadata = endpoint?.Metadata.GetMetadata<BypassApiOutputFormatterAttribute>();
            if (metadata != null)
                return true;

            // Also check the controller action method directly
            var actionDescriptor = endpoint?.Metadata
                .GetMetadata<Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor>();

            // Second check reads the controller type's attributes directly, with inherit set to
            // true, so a base controller marked with the attribute also bypasses its subclasses.
            if (actionDescriptor?.ControllerTypeInfo.GetCustomAttributes(typeof(BypassApiOutputFormatterAttribute), true)
                .Any() == true)
                return true;

            // Endpoints without routing metadata, such as a null endpoint, are never bypassed.
            return false;
        }

        /// <summary>
        /// Maps exceptions to appropriate HTTP status codes and error responses
        /// </summary>
        private static (int statusCode, string errorCode, string message) MapExceptionToStatus(Exception? exception)
        {
            // Security-related exceptions (401/403)
            switch (exception)
            {
                // Cases are tested top to bottom and the first match wins, so more specific
                // exception types must stay above their base types.
                case UnauthorizedAccessException:
                    return (401, "UNAUTHORIZED", "AuthenticationConfig required");
                
                // Both this and UnauthorizedAccessException give 401, but with different error
                // codes.
                case TorroZoSecurityException:
                    return (401, "UNSECURED", "Security Error");
                
                case System.Security.SecurityException:
                    return (403, "FORBIDDEN", "Access denied");
                
                // Validation exceptions (400)
                case ArgumentNullException:
                    // Must stay above ArgumentException, which ArgumentNullException derives from;
                    // swapping them would report missing parameters as invalid values.
                    return (400, "VALIDATION_ERROR", "Required parameter is missing");
                
                case ArgumentException:
                    return (400, "VALIDATION_ERROR", "Invalid parameter value");
                
                case FormatException:
                    return (400, "VALIDATION_ERROR", "Invalid data format");
                
                // Business logic exceptions (400/404)
                case InvalidOperationException:
                    // Only this case exposes the exception's own message. The match is
                    // case-sensitive: "Order not found" gives 404, while "Order Not Found" gives
                    // 400 INVALID_OPERATION. Derived types such as ObjectDisposedException also
                    // land here.
                    return exception.Message.Contains("not found")
                        ? (404, "NOT_FOUND", exception.Message)
                        : (400, "INVALID_OPERATION", exception.Message);
                
                case KeyNotFoundException:
                    // KeyNotFoundException always gives a fixed message, unlike the
                    // InvalidOperationException case above.
                    return (404, "NOT_FOUND", "Resource not found");
                
                // Server and timeout errors
                case NotImplementedException:
                    return (501, "NOT_IMPLEMENTED", "Feature not implemented");
                
                case TimeoutException:
                    return (408, "TIMEOUT", "Request timeout");
                
                default:
                    // Also taken for a null exception and any unlisted type, for example
                    // NullReferenceException, giving 500 with a generic message.
                    return (500, "INTERNAL_ERROR", "An unexpected error occurred");
            }
        }
        
        /// <summary>
        /// Applies transformation to the object being written if transformation service is available
        /// </summary>
        private object? ApplyTransformation(OutputFormatterWriteContext context, object? objectToWrite)
        {
            // A null result is never transformed, so it still reaches the 404 or null-wrapping
            // rules in DetermineResponse.
            if (_transformationService == null || objectToWrite == null)
                return objectToWrite;

            try
            {
                // The transformation context is derived per request from the HttpContext.
                var transformationContext = TorroZo.Common.AspNetCore.Transformation.AspNetCoreTransformationAdapter.CreateContextFromHttpContext(context.HttpContext);
                
                // When the service declines the object, it is written untouched.
                if (!_transformationService.CanTransform(objectToWrite, transformationContext))
                {
                    _logger?.LogTrace("Object of type {ObjectType} cannot be transformed for context {ContextIdentifier}", 
                        objectToWrite.GetType().Name, transformationContext.ContextIdentifier);
                    return objectToWrite;
                }

                var transformedObject = _transformationService.Transform(objectToWrite, transformationContext);
                _logger?.LogDebug("Applied transformation to {ObjectType} for context {ContextIdentifier}", 
                    objectToWrite.GetType().Name, transformationContext.ContextIdentifier);
                
                // A null result from Transform keeps the original object, so a transformation can
                // never turn a found resource into a 404.
                return transformedObject ?? objectToWrite;
            }
            catch (Exception ex)
            {
                // Transformation failures are logged and swallowed; the response continues with
                // the untransformed object instead of reaching the FORMATTER_ERROR fallback.
                _logger?.LogError(ex, "Error applying transformation to object of type {ObjectType}", objectToWrite.GetType().Name);
                return objectToWrite; // Return original on error
            }
        }
    }
}
