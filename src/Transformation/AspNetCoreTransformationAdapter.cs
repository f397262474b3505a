using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using System.Reflection;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Common.AspNetCore.Transformation
{
    /// <summary>
    /// Adapter to create TransformationContext from ASP.NET Core HttpContext
    /// </summary>
    public static class AspNetCoreTransformationAdapter
    {
        /// <summary>
        /// Create transformation context from ASP.NET Core HttpContext
        /// </summary>
        public static TransformationContext CreateContextFromHttpContext(HttpContext httpContext)
        {
            // GetEndpoint returns null when no endpoint has been selected yet, and that case takes
            // the fallback below.
            var endpoint = httpContext.GetEndpoint();
            var actionDescriptor = endpoint?.Metadata.GetMetadata<ControllerActionDescriptor>();
            
            // Non-controller endpoints have no ControllerActionDescriptor. Their context uses the
            // raw request path, for example "/customers/42", not a route template.
            if (actionDescriptor == null)
            {
                // Fallback for non-controller endpoints
                var routePath = httpContext.Request.Path.Value ?? "/unknown";
                return TransformationContext.CreateForEndpoint(
                    httpContext.Request.Method,
                    routePath);
            }
            
            // Get actual route template from the action; the endpoint's metadata also holds the
            // controller's RouteAttribute, which is only the prefix of the action's route
            var routeTemplate = actionDescriptor.MethodInfo.GetCustomAttributes<RouteAttribute>().LastOrDefault()?.Template 
                ?? actionDescriptor.AttributeRouteInfo?.Template
                ?? BuildRouteFromControllerAction(actionDescriptor);
            
            // The template comes from the first available source: a RouteAttribute on the
            // action, then the attribute route, then a template built from the controller and
            // action names.
            var context = TransformationContext.CreateForEndpoint(
                httpContext.Request.Method,
                routeTemplate,
                actionDescriptor.ControllerName,
                actionDescriptor.ActionName);
            
            // Add additional context from HttpContext
            context.AddMetadata("HttpContext", httpContext);
            // These keys must stay identical to the ones read by the Get* helpers below.
            context.AddMetadata("RouteValues", httpContext.Request.RouteValues);
            context.AddMetadata("QueryParameters", httpContext.Request.Query);
            context.AddMetadata("ActionDescriptor", actionDescriptor);
            
            return context;
        }
        
        /// <summary>
        /// Build route template from controller/action information
        /// </summary>
        private static string BuildRouteFromControllerAction(ControllerActionDescriptor actionDescriptor)
        {
            // Names are lowercased, so IsStandardRestAction compares against lowercase literals.
            var controllerName = actionDescriptor.ControllerName.ToLowerInvariant();
            var actionName = actionDescriptor.ActionName.ToLowerInvariant();
            
            // Standard REST pattern: /{controller} or /{controller}/{id}
            var baseRoute = $"/{controllerName}";
            
            // Add action-specific routes if not standard REST actions
            if (!IsStandardRestAction(actionName))
            {
                // For example, controller "Customers" with action "Search" gives
                // "/customers/search", while "GetById" stays "/customers".
                baseRoute += $"/{actionName}";
            }
            
            // Add parameter placeholders based on action parameters
            var parameters = actionDescriptor.Parameters
                .Where(p => p.ParameterType == typeof(string) || p.ParameterType.IsPrimitive || p.ParameterType == typeof(Guid))
                .ToList();
            
            foreach (var param in parameters)
            {
                // Every string, primitive or Guid parameter becomes a path segment, whatever its
                // binding source. For example, "int id" gives "/customers/{id}".
                baseRoute += $"/{{{param.Name}}}";
            }
            
            return baseRoute;
        }
        
        /// <summary>
        /// Check if action follows standard REST conventions
        /// </summary>
        private static bool IsStandardRestAction(string actionName)
        {
            // Matching is by prefix, so "getall" and "deletemany" also count as standard and add
            // no action segment.
            return actionName switch
            {
                "get" or "post" or "put" or "delete" or "patch" => true,
                var action when action.StartsWith("get") => true,
                var action when action.StartsWith("create") => true,
                var action when action.StartsWith("update") => true,
                var action when action.StartsWith("delete") => true,
                _ => false
            };
        }
        
        /// <summary>
        /// Get route values from transformation context
        /// </summary>
        public static RouteValueDictionary? GetRouteValues(TransformationContext context)
        {
            return context.GetMetadata<RouteValueDictionary>("RouteValues");
        }
        
        /// <summary>
        /// Get query parameters from transformation context
        /// </summary>
        public static IQueryCollection? GetQueryParameters(TransformationContext context)
        {
            return context.GetMetadata<IQueryCollection>("QueryParameters");
        }
        
        /// <summary>
        /// Get original HttpContext from transformation context
        /// </summary>
        public static HttpContext? GetHttpContext(TransformationContext context)
        {
            return context.GetMetadata<HttpContext>("HttpContext");
        }
        
        /// <summary>
        /// Get ActionDescriptor from transformation context
        /// </summary>
        public static ControllerActionDescriptor? GetActionDescriptor(TransformationContext context)
        {
            return context.GetMetadata<ControllerActionDescriptor>("ActionDescriptor");
        }
    }
}
