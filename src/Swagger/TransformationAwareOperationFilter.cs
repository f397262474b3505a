using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Reflection;
using System.Text.RegularExpressions;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Common.AspNetCore.Swagger
{
    /// <summary>
    /// OpenAPI operation filter that discovers transformations and updates response schemas accordingly.
    /// </summary>
    public class TransformationAwareOperationFilter : IOperationFilter
    {
        /// <summary>
        /// Each schema analysis creates its own scope from this provider, so scoped transformation
        /// services can be resolved.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        
        /// <summary>
        /// Initializes a new instance of the TransformationAwareOperationFilter class.
        /// </summary>
        /// <param name="serviceProvider">Service provider for accessing transformation services.</param>
        public TransformationAwareOperationFilter(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }
        
        /// <summary>
        /// Applies transformation-aware modifications to OpenAPI operations.
        /// </summary>
        /// <param name="operation">The OpenAPI operation to modify.</param>
        /// <param name="context">The operation context providing access to method and route information.</param>
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var actionMethod = context.MethodInfo;
            // Replace removes "Controller" wherever it appears in the type name, not only as a
            // suffix.
            var controllerName = context.MethodInfo.DeclaringType?.Name?.Replace("Controller", "");
            // ApiDescription.HttpMethod is null for actions that accept any verb; those are
            // treated as GET.
            var httpMethod = context.ApiDescription.HttpMethod ?? "GET";
            var routeTemplate = context.ApiDescription.RelativePath ?? "";
            
            // Normalize route template for transformation context
            var normalizedRoute = NormalizeRouteTemplate(routeTemplate);
            
            // Create transformation context
            var transformationContext = TransformationContext.CreateForEndpoint(
                httpMethod, normalizedRoute, controllerName);
            
            // Process each response in the operation
            foreach (var (statusCode, response) in operation.Responses)
            {
                // Only numeric 2xx keys are processed. Keys such as "default" fail TryParse and
                // are skipped.
                if (int.TryParse(statusCode, out var code) && code >= 200 && code < 300)
                {
                    UpdateResponseSchemaAutomatically(response, actionMethod, transformationContext, context);
                }
            }
        }
        
        /// <summary>
        /// Update response schemas automatically using actual transformations.
        /// </summary>
        private void UpdateResponseSchemaAutomatically(
            OpenApiResponse response, 
            MethodInfo actionMethod,
            TransformationContext transformationContext,
            OperationFilterContext context)
        {
            // Get the return type from the action method
            var returnType = GetActionReturnType(actionMethod);
            // A null type means the action returns a non-generic result or the return type could
            // not be unwrapped, and the generated schema is kept.
            if (returnType == null) return;
            
            // If the return type implements ITransformable, create dynamic schema
            if (IsTransformableType(returnType))
            {
                var dynamicSchema = CreateSchemaFromTransformation(returnType, transformationContext, context);
                if (dynamicSchema != null)
                {
                    // Update the response schema with the transformed version
                    if (response.Content?.ContainsKey("application/json") == true)
                    {
                        // An existing application/json entry is replaced. No entry is added if the
                        // response lacks one.
                        response.Content["application/json"].Schema = dynamicSchema;
                    }
                }
            }
        }
        
        /// <summary>
        /// Normalize route template by replacing id values and parameter names with placeholders
        /// </summary>
        private string NormalizeRouteTemplate(string routeTemplate)
        {
            if (string.IsNullOrEmpty(routeTemplate)) return "/";
            
            // This guarantees exactly one leading slash, for example "api/customers" becomes
            // "/api/customers".
            var normalized = "/" + routeTemplate.TrimStart('/');
            
            // Replace object ids and numeric ids with a generic placeholder
            normalized = Regex.Replace(normalized, "/[0-9a-fA-F]{24}", "/{id}");
            // The 24-hex-digit pattern runs first so a hex id that starts with digits is replaced
            // whole. For example, "/customers/5f1b2c3d4e5f6a7b8c9d0e1f" becomes "/customers/{id}".
            normalized = Regex.Replace(normalized, @"/\d+", "/{id}");
            
            // Map parameter names to entity-specific placeholders
            normalized = Regex.Replace(normalized, "/{[^}]+}", match =>
            {
                // The checks are ordered substring tests on the lowercased placeholder, so
                // "{customerOrderId}" becomes "/{customerId}". Route constraints such as
                // "{id:int}" collapse to "/{id}".
                var parameter = match.Value.ToLower();
                if (parameter.Contains("customer")) return "/{customerId}";
                if (parameter.Contains("product")) return "/{productId}";
                if (parameter.Contains("order")) return "/{orderId}";
                if (parameter.Contains("address")) return "/{addressId}";
                return "/{id}";
            });
                
            return normalized;
        }
        
        /// <summary>
        /// Get the action method's return type, handling Task and ActionResult
        /// </summary>
        private Type? GetActionReturnType(MethodInfo method)
        {
            var returnType = method.ReturnType;
            
            // Handle Task<T>
            if (returnType.IsGenericType && 
                (returnType.GetGenericTypeDefinition() == typeof(Task<>) || 
                 returnType.GetGenericTypeDefinition() == typeof(ValueTask<>)))
            {
                // Only Task<T> and ValueTask<T> are unwrapped. Plain Task and void stay
                // non-generic and are never treated as transformable.
                returnType = returnType.GetGenericArguments()[0];
            }
            
            // Handle ActionResult<T>
            if (returnType.IsGenericType && 
                returnType.GetGenericTypeDefinition() == typeof(ActionResult<>))
            {
                returnType = returnType.GetGenericArguments()[0];
            }
            
            // Skip non-generic action results
            if (returnType == typeof(IActionResult) || 
                returnType == typeof(ActionResult))
            {
                return null;
            }
            
            return returnType;
        }
        
        /// <summary>
        /// Check if a type can be transformed
        /// </summary>
        private bool IsTransformableType(Type type)
        {
            return typeof(ITransformable).IsAssignableFrom(type) ||
                   (IsCollectionType(type) && 
                    GetCollectionElementType(type) != null && 
                    typeof(ITransformable).IsAssignableFrom(GetCollectionElementType(type)));
        }
        
        /// <summary>
        /// Check if type is a collection
        /// </summary>
        private bool IsCollectionType(Type type)
        {
            return type != typeof(string) && 
                   (typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ||
                    (type.IsGenericType && typeof(IEnumerable<>).IsAssignableFrom(type.GetGenericTypeDefinition())));
        }
        
        /// <summary>
        /// Get collection element type
        /// </summary>
        private Type? GetCollectionElementType(Type type)
        {
            // This returns the first generic argument, so for Dictionary<TKey,TValue> it is the
            // key type. T[] is not generic and is handled by the array branch.
            if (type.IsGenericType)
            {
                var genericArgs = type.GetGenericArguments();
                if (genericArgs.Length > 0)
                    return genericArgs[0];
            }
            
            if (type.IsArray)
                return type.GetElementType();
                
            return null;
        }
        
        /// <summary>
        /// Create OpenAPI schema from actual transformation by creating a test instance
        /// </summary>
        private OpenApiSchema? CreateSchemaFromTransformation(
            Type originalType,
            TransformationContext context,
            OperationFilterContext swaggerContext)
        {
            // Any failure produces the fallback schema, so analysis problems never stop document
            // generation.
            try
            {
                // Resolve transformation service
                using var scope = _serviceProvider.CreateScope();
                var transformationService = scope.ServiceProvider.GetService<IModelTransformationService>();
                
                if (transformationService == null)
                {
                    return CreateFallbackSchema(originalType, context);
                }
                
                // Create a test instance for transformation analysis
                var testInstance = CreateTestInstance(originalType);
                // A null instance means the type has no usable public parameterless constructor,
                // or the collection element could not be built.
                if (testInstance == null)
                {
                    return CreateFallbackSchema(originalType, context);
                }
                
                // Apply transformation to get the actual output structure
                var transformedOutput = transformationService.Transform(testInstance, context);
                
                // If transformation returns the same object, use original type schema
                if (transformedOutput == testInstance)
                {
                    // Reference equality: the service returned its input unchanged, so no
                    // transformed shape is available.
                    return CreateFallbackSchema(originalType, context);
                }
                
                // Generate OpenAPI schema from actual transformed output
                return CreateSchemaFromObject(transformedOutput, originalType, context);
            }
            catch (Exception)
            {
                // If transformation fails, use fallback schema
                return CreateFallbackSchema(originalType, context);
            }
        }
        
        /// <summary>
        /// Create test instance for transformation analysis
        /// </summary>
        private object? CreateTestInstance(Type type)
        {
            try
            {
                if (IsCollectionType(type))
                {
                    var elementType = GetCollectionElementType(type);
                    if (elementType != null && typeof(ITransformable).IsAssignableFrom(elementType))
                    {
                        // Any transformable collection is probed as a List<T> holding one default
                        // element, whatever its declared collection type.
                        var testElement = Activator.CreateInstance(elementType);
                        if (testElement != null)
                        {
                            var collection = Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType)) as System.Collections.IList;
                            collection?.Add(testElement);
                            return collection;
                        }
                    }
                    return null;
                }
                else
                {
                    return Activator.CreateInstance(type);
                }
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Create OpenAPI schema from transformed object using reflection with original type context
        /// </summary>
        private OpenApiSchema CreateSchemaFromObject(object transformedObject, Type originalType, TransformationContext context)
        {
            // A transformed collection is an array of its first element's transformed shape.
            if (transformedObject is System.Collections.IList { Count: > 0 } list && list[0] is { } element)
            {
                return new OpenApiSchema
                {
                    Type = "array",
                    Items = CreateSchemaFromObject(element, GetCollectionElementType(originalType) ?? originalType, context)
                };
            }
            
            var properties = new Dictionary<string, OpenApiSchema>();
            
            if (transformedObject != null)
            {
                var objectType = transformedObject.GetType();
                
                // Handle anonymous objects and regular objects
                if (objectType.Name.Contains("AnonymousType"))
                {
                    // Use reflection to get properties from anonymous type with proper case conversion
                    foreach (var property in objectType.GetProperties())
                    {
                        // Names are camel-cased to match the JSON naming used for replies
                        // elsewhere in this library.
                        var propertyName = ToCamelCase(property.Name);
                        properties[propertyName] = CreatePropertySchemaWithOriginalType(property, originalType);
                    }
                }
                else
                {
                    // Handle regular objects with properties
                    foreach (var property in objectType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                    {
                        var propertyName = ToCamelCase(property.Name);
                        properties[propertyName] = CreatePropertySchemaWithOriginalType(property, originalType);
                    }
                }
            }
            
            // The schema is closed: only properties seen on the probe object are documented.
            return new OpenApiSchema
            {
                Type = "object",
                Description = $"Transformed {originalType.Name} response for context: {context.ContextIdentifier}",
                Properties = properties,
                AdditionalPropertiesAllowed = false
            };
        }
        
        /// <summary>
        /// Create schema for property using the original type when needed
        /// </summary>
        private OpenApiSchema CreatePropertySchemaWithOriginalType(PropertyInfo property, Type originalType)
        {
            var propertyType = property.PropertyType;
            
            // The data property is described by the original type
            if (property.Name == "Data" || property.Name == "data")
            {
                // A property named Data is described by the pre-transformation type's properties,
                // not by the probe's runtime value; a collection type gives an array of its elements.
                return IsCollectionType(originalType) && GetCollectionElementType(originalType) is { } elementType
                    ? new OpenApiSchema { Type = "array", Items = GenerateSchemaForType(elementType) }
                    : GenerateSchemaForType(originalType);
            }
            
            return CreatePropertySchema(propertyType, property.Name);
        }
        
        /// <summary>
        /// Generate an object schema for a type from its public properties
        /// </summary>
        private OpenApiSchema GenerateSchemaForType(Type type)
        {
            var properties = new Dictionary<string, OpenApiSchema>();
            
            // Always treat the type as an object and include its properties
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // This goes one level deep only; nested complex properties become a plain object
                // schema.
                var propertyName = ToCamelCase(property.Name);
                properties[propertyName] = CreatePropertySchema(property.PropertyType, property.Name);
            }
            
            return new OpenApiSchema
            {
                Type = "object",
                Properties = properties,
                AdditionalPropertiesAllowed = false
            };
        }
        
        /// <summary>
        /// Convert PascalCase to camelCase
        /// </summary>
        private static string ToCamelCase(string input)
        {
            if (string.IsNullOrEmpty(input) || !char.IsUpper(input[0])) return input;
            // Only the first character is lowered, so "URL" becomes "uRL". Empty input and names
            // that already start lowercase are returned unchanged.
            return char.ToLowerInvariant(input[0]) + input.Substring(1);
        }
        
        /// <summary>
        /// Create OpenAPI schema for a specific property type
        /// </summary>
        private OpenApiSchema CreatePropertySchema(Type propertyType, string propertyName)
        {
            // Simple/primitive types
            if (propertyType == typeof(string))
            {
                return new OpenApiSchema { Type = "string" };
            }
            else if (propertyType == typeof(int) || propertyType == typeof(int?))
            {
                return new OpenApiSchema { Type = "integer", Format = "int32" };
            }
            else if (propertyType == typeof(long) || propertyType == typeof(long?))
            {
                return new OpenApiSchema { Type = "integer", Format = "int64" };
            }
            else if (propertyType == typeof(decimal) || propertyType == typeof(decimal?) ||
                     propertyType == typeof(double) || propertyType == typeof(double?) ||
                     propertyType == typeof(float) || propertyType == typeof(float?))
            {
                // No format is given, so decimal, double and float cannot be told apart in the
                // schema.
                return new OpenApiSchema { Type = "number" };
            }
            else if (propertyType == typeof(bool) || propertyType == typeof(bool?))
            {
                return new OpenApiSchema { Type = "boolean" };
            }
            else if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?) ||
                     propertyType == typeof(DateTimeOffset) || propertyType == typeof(DateTimeOffset?))
            {
                return new OpenApiSchema { Type = "string", Format = "date-time" };
            }
            
            // Collection types
            if (IsCollectionType(propertyType))
            {
                var elementType = GetCollectionElementType(propertyType);
                // Types with no case above, such as Guid and enums, fall through to the object
                // schema at the end, and so do collection elements of those types.
                return new OpenApiSchema
                {
                    Type = "array",
                    Items = elementType != null ? CreatePropertySchema(elementType, propertyName) : new OpenApiSchema { Type = "object" }
                };
            }
            
            // Complex object types
            return new OpenApiSchema { Type = "object" };
        }
        
        /// <summary>
        /// Create fallback schema when transformation cannot be analyzed
        /// </summary>
        private OpenApiSchema CreateFallbackSchema(Type originalType, TransformationContext context)
        {
            // The fallback stays open to extra properties and guarantees only a string id.
            return new OpenApiSchema
            {
                Type = "object",
                Description = $"Dynamically transformed {originalType.Name} response. Actual structure varies by context: {context.ContextIdentifier}",
                Properties = new Dictionary<string, OpenApiSchema>
                {
                    ["id"] = new OpenApiSchema { Type = "string", Description = "Entity identifier" }
                },
                AdditionalPropertiesAllowed = true
            };
        }
    }
}
