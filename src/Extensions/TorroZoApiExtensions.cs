using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.AspNetCore.Formatters;

namespace TorroZo.Common.AspNetCore.Extensions
{
    /// <summary>
    /// Extension methods for configuring TorroZo API response formatting
    /// </summary>
    public static class TorroZoApiExtensions
    {
        /// <summary>
        /// Adds TorroZo API output formatter to the MVC builder, which automatically
        /// wraps API responses in ResponseMessage format with proper status codes
        /// </summary>
        /// <param name="builder">The MVC builder</param>
        /// <returns>The MVC builder for chaining</returns>
        public static IMvcBuilder AddTorroZoApiFormatters(this IMvcBuilder builder)
        {
            // The formatter instance is created once here without DI, so no transformation service
            // is set and ApplyTransformation always returns the object unchanged.
            return builder.AddMvcOptions(options =>
            {
                // Remove the standard JSON formatter to avoid conflicts
                options.OutputFormatters.RemoveType<SystemTextJsonOutputFormatter>();
                
                // Add our custom TorroZoApiOutputFormatter at the beginning so it takes precedence
                // Note: We can't resolve services in MVC options, so we'll create without transformation
                options.OutputFormatters.Insert(0, new TorroZoApiOutputFormatter());
            });
        }

        /// <summary>
        /// Configures API behavior to work seamlessly with TorroZo response formatting
        /// </summary>
        /// <param name="builder">The MVC builder</param>
        /// <returns>The MVC builder for chaining</returns>
        public static IMvcBuilder ConfigureTorroZoApiBehavior(this IMvcBuilder builder)
        {
            // With automatic 400 responses turned off, invalid model state reaches the action, so
            // actions must check ModelState themselves.
            return builder.ConfigureApiBehaviorOptions(options =>
            {
                // Suppress the default model state invalid filter
                options.SuppressModelStateInvalidFilter = true;
                
                // Suppress the multipart/form-data consumes constraint for form file parameters
                options.SuppressConsumesConstraintForFormFileParameters = true;
                
                // Configure client error mapping to work with TorroZo responses
                options.SuppressMapClientErrors = true;
            });
        }

        /// <summary>
        /// Complete setup for TorroZo API responses - adds formatters and configuration
        /// </summary>
        /// <param name="builder">The MVC builder</param>
        /// <returns>The MVC builder for chaining</returns>
        public static IMvcBuilder UseTorroZoApi(this IMvcBuilder builder)
        {
            // Formatters are registered before the behavior options; the two calls touch separate
            // option sets, so either order gives the same result.
            return builder
                .AddTorroZoApiFormatters()
                .ConfigureTorroZoApiBehavior();
        }
    }
}
