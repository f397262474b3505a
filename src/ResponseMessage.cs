using System;

namespace TorroZo.Common.AspNetCore
{
    /// <summary>
    /// Standardized response message for API responses in TorroZo.NET.
    /// </summary>
    public class ResponseMessage
    {
        /// <summary>
        /// Indicates whether the operation was successful.
        /// </summary>
        public bool Success { get; set; }
        
        /// <summary>
        /// Human-readable message describing the response.
        /// </summary>
        public string? Message { get; set; }
        
        /// <summary>
        /// Additional error details if the operation failed.
        /// </summary>
        public string? Error { get; set; }
        
        /// <summary>
        /// Error code for client-side error handling.
        /// </summary>
        public string? ErrorCode { get; set; }
        
        /// <summary>
        /// Timestamp when the response was created.
        /// </summary>
        public DateTime Timestamp { get; set; }
        
        /// <summary>
        /// The actual response data payload.
        /// </summary>
        public object? Data { get; set; }
        
        /// <summary>
        /// Additional metadata about the response.
        /// </summary>
        public object? Details { get; set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseMessage"/> class.
        /// </summary>
        public ResponseMessage()
        {
            // Every constructor stamps Timestamp in UTC. This parameterless one leaves Success
            // false, so an object initializer must set it explicitly for a success reply.
            Timestamp = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseMessage"/> class with data and optional message.
        /// </summary>
        /// <param name="data">The response data.</param>
        /// <param name="success">Whether the operation was successful.</param>
        public ResponseMessage(object data, bool success = true)
        {
            // A string argument binds to the (string message, bool success) overload instead,
            // because string is a closer match than object, so a string payload ends up in Message
            // and not Data.
            Data = data;
            Success = success;
            Timestamp = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseMessage"/> class with data and message.
        /// </summary>
        /// <param name="data">The response data.</param>
        /// <param name="message">The response message.</param>
        public ResponseMessage(object data, string message)
        {
            // This overload always marks the reply as successful.
            Data = data;
            Message = message;
            Success = true;
            Timestamp = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseMessage"/> class with message only.
        /// </summary>
        /// <param name="message">The response message.</param>
        /// <param name="success">Whether the operation was successful.</param>
        public ResponseMessage(string message, bool success = true)
        {
            Message = message;
            Success = success;
            Timestamp = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Creates a successful response with data.
        /// </summary>
        /// <param name="data">The response data.</param>
        /// <param name="message">Optional success message.</param>
        /// <returns>A successful response message.</returns>
        public static ResponseMessage CreateSuccess(object data, string? message = null)
        {
            // The object initializer runs after the parameterless constructor, so Success is set
            // true here and Timestamp is stamped a second time.
            return new ResponseMessage
            {
                Success = true,
                Data = data,
                Message = message,
                Timestamp = DateTime.UtcNow
            };
        }
        
        /// <summary>
        /// Creates an error response.
        /// </summary>
        /// <param name="error">The error message.</param>
        /// <param name="errorCode">Optional error code.</param>
        /// <param name="details">Additional error details.</param>
        /// <returns>An error response message.</returns>
        public static ResponseMessage CreateError(string error, string? errorCode = null, object? details = null)
        {
            // Error replies carry their text in Error and leave Message null.
            return new ResponseMessage
            {
                Success = false,
                Error = error,
                ErrorCode = errorCode,
                Details = details,
                Timestamp = DateTime.UtcNow
            };
        }
        
        /// <summary>
        /// Creates a validation error response.
        /// </summary>
        /// <param name="validationErrors">The validation error details.</param>
        /// <param name="message">Optional validation error message.</param>
        /// <returns>A validation error response message.</returns>
        public static ResponseMessage CreateValidationError(object validationErrors, string message = "Validation failed")
        {
            // The "VALIDATION_ERROR" code matches the code GlobalExceptionHandlerMiddleware uses,
            // so clients can treat both sources of validation failure alike.
            return new ResponseMessage
            {
                Success = false,
                Error = message,
                ErrorCode = "VALIDATION_ERROR",
                Details = validationErrors,
                Timestamp = DateTime.UtcNow
            };
        }
    }
    
    /// <summary>
    /// Generic response message for typed responses in TorroZo.NET.
    /// </summary>
    /// <typeparam name="T">The type of the response data.</typeparam>
    public class ResponseMessage<T> : ResponseMessage
    {
        /// <summary>
        /// The strongly-typed response data payload.
        /// </summary>
        public new T? Data { get; set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseMessage{T}"/> class.
        /// </summary>
        public ResponseMessage() : base() { }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseMessage{T}"/> class with data.
        /// </summary>
        /// <param name="data">The response data.</param>
        /// <param name="success">Whether the operation was successful.</param>
        public ResponseMessage(T data, bool success = true) : base()
        {
            // Data here hides the base property through "new", so both are assigned. Code holding
            // a plain ResponseMessage reference then still sees the payload.
            Data = data;
            base.Data = data;
            Success = success;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseMessage{T}"/> class with data and message.
        /// </summary>
        /// <param name="data">The response data.</param>
        /// <param name="message">The response message.</param>
        public ResponseMessage(T data, string message) : base()
        {
            Data = data;
            base.Data = data;
            Message = message;
            Success = true;
        }
        
        /// <summary>
        /// Creates a successful response with typed data.
        /// </summary>
        /// <param name="data">The response data.</param>
        /// <param name="message">Optional success message.</param>
        /// <returns>A successful typed response message.</returns>
        public static ResponseMessage<T> CreateSuccess(T data, string? message = null)
        {
            // The constructor sets the base Data as well, so base-typed readers see the payload.
            return new ResponseMessage<T>(data)
            {
                Message = message,
                Timestamp = DateTime.UtcNow
            };
        }
    }
}
