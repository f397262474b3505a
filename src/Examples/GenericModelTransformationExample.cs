using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.AspNetCore.Extensions;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Common.AspNetCore.Examples;

/// <summary>
/// Complete example demonstrating the new generic model transformation system
/// </summary>
public static class GenericModelTransformationExample
{
    /// <summary>
    /// Configure model transformation in Program.cs or Startup.cs
    /// </summary>
    public static void ConfigureTransformation(IServiceCollection services)
    {
        // 1. Register the transformation service
        services.AddModelTransformation();
        
        // 2. Configure API formatter to use transformation
        services.ConfigureApiOutputFormatterWithTransformation();
    }
    
    /// <summary>
    /// Example usage in controller or service
    /// </summary>
    public static void ExampleDirectUsage()
    {
        // Built without the container, this instance knows no transformers unless they are
        // registered on it directly.
        var transformationService = new ModelTransformationService();
        
        // Example context for customer retrieval
        var customerContext = TransformationContext.CreateForEndpoint(
            "GET", "/customers/{customerId}", null, null);
    }

    /// <summary>
    /// Example product entity for demonstration purposes
    /// </summary>
    public class Product : TorroZo.BaseEntity, ITransformable
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;  
        public decimal BasePrice { get; set; }
        public bool IsActive { get; set; }
        public Dictionary<string, object>? Specifications { get; set; }
        
        /// <summary>
        /// The id combines Id and Name, so two products with the same Id but different names get
        /// different ids.
        /// </summary>
        public string GetTransformationId() => $"Product_{Id}_{Name}";
    }

    /// <summary>
    /// Example product collection
    /// </summary>
    public class ProductCollection : TorroZo.BaseEntityCollection<Product>
    {
    }

    /// <summary>
    /// Example transformer for Product entities (controller-specific)
    /// This shows how to create a transformer for a specific controller context
    /// </summary>
    public class ExampleProductModelTransformer : ModelTransformer<Product, ProductCollection>
    {
        public override object Transform(Product entity, TransformationContext context)
        {
            // The keys are "METHOD:route template" strings and must match ContextIdentifier
            // exactly, or the minimal default shape is used.
            return context.ContextIdentifier switch
            {
                "GET:/products/{productId}" => new
                {
                    id = entity.Id.ToString(),
                    name = entity.Name,
                    description = entity.Description,
                    basePrice = entity.BasePrice,
                    isActive = entity.IsActive,
                    specifications = entity.Specifications
                },

                "GET:/products" => new
                {
                    id = entity.Id.ToString(),
                    name = entity.Name,
                    basePrice = entity.BasePrice,
                    isActive = entity.IsActive
                },

                "POST:/products" => new
                {
                    id = entity.Id.ToString(),
                    name = entity.Name,
                    status = "created",
                    createdAt = DateTime.UtcNow
                },

                _ => new
                {
                    id = entity.Id.ToString(),
                    name = entity.Name
                }
            };
        }
        
        public override bool CanHandle(TransformationContext context)
        {
            // The comparison with true treats a null ControllerName as "cannot handle" instead of
            // throwing.
            return context.ControllerName?.Equals("Product", StringComparison.OrdinalIgnoreCase) == true;
        }
        
        /// <summary>
        /// A value of 50 places this transformer in the specific band of the documented priority
        /// scheme.
        /// </summary>
        public override int Priority => 50;
    }
}
