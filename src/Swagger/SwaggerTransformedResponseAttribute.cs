using Microsoft.AspNetCore.Mvc;
using System;

namespace TorroZo.Common.AspNetCore.Swagger
{
    /// <summary>
    /// Specify that an endpoint uses dynamic response transformation.
    /// This provides hints to API documentation about the actual response structure.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerTransformedResponseAttribute : ProducesResponseTypeAttribute
    {
        /// <summary>
        /// Initializes a new instance of the SwaggerTransformedResponseAttribute class.
        /// </summary>
        /// <param name="responseType">The base response type before transformation.</param>
        /// <param name="statusCode">The HTTP status code.</param>
        /// <param name="contextIdentifier">Optional context identifier for transformation hints.</param>
        public SwaggerTransformedResponseAttribute(Type responseType, int statusCode = 200, string? contextIdentifier = null) 
            : base(responseType, statusCode)
        {
            // Only ContextIdentifier is stored here; the base attribute carries the type and
            // status code. AllowMultiple lets each status code have its own hint.
            ContextIdentifier = contextIdentifier;
        }
        
        /// <summary>
        /// Gets the context identifier for transformation hints in documentation.
        /// </summary>
        public string? ContextIdentifier { get; }
    }
}
