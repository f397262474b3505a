namespace TorroZo.Common.AspNetCore.Examples;

/// <summary>
/// Documentation comments for the Generic Model Transformation System
/// </summary>
public static class TransformationSystemDocumentation
{
    /*
     * =============================================================================
     * GENERIC MODEL TRANSFORMATION SYSTEM
     * =============================================================================
     * 
     * This system provides context-aware model transformation that's completely
     * different from the previous V1/V2 response approach.
     * 
     * KEY FEATURES:
     * 
     * 1. CONTEXT-BASED TRANSFORMATION
     *    - ControllerA can transform Customer to JSON v1 format
     *    - ControllerB can transform the SAME Customer entity to v2 format or different schema
     *    - Same entity, different outputs based on controller context
     * 
     * 2. FLEXIBLE TRANSFORMER REGISTRATION
     *    - Register multiple transformers for the same entity type
     *    - Priority-based transformer selection
     *    - Fallback generic transformers
     * 
     * 3. RICH CONTEXT INFORMATION
     *    - Controller name, action name, HTTP method
     *    - Resource path, API version, user role
     *    - Custom properties for transformation logic
     * 
     * TRANSFORMATION FLOW:
     * 
     * 1. Controller returns entity model (e.g., Customer)
     * 2. HTTP action filter creates TransformationContext with rich context info
     * 3. Output formatter queries TransformationService: "How to transform Customer?"
     * 4. TransformationService finds appropriate transformer based on context
     * 5. Transformer converts Customer → final response model
     * 6. Formatter returns properly formatted JSON
     * 
     * EXAMPLE USAGE:
     * 
     * // Customer V1 Controller
     * [HttpGet("customers/{id}")]
     * public Customer GetCustomer(string id) → CustomerV1JsonTransformer
     * 
     * // Customer V2 Controller  
     * [HttpGet("v2/customers/{id}")]
     * public Customer GetCustomerV2(string id) → CustomerV2JsonTransformer
     * 
     * // Same Customer entity, different JSON schemas!
     * 
     * TRANSFORMER TYPES:
     * 
     * 1. ModelTransformer<TEntity, TCollection> 
     *    - For single controller context
     *    - Implements specific transformation logic
     * 
     * 2. GenericModelTransformer<TEntity, TCollection>
     *    - Registry-based flexible transformation
     *    - Can handle multiple controller contexts
     * 
     * PRIORITY SYSTEM:
     * 
     * ModelTransformationService uses priority-based selection:
     * 1. Exact context match (controller + action + method + resource)
     * 2. Controller name match
     * 3. Fallback generic transformer
     * 4. No transformation (entity returned as-is)
     * 
     * CONFIGURATION EXAMPLE:
     * 
     * // In Program.cs or Startup.cs
     * services.AddModelTransformation();
     * services.ConfigureApiOutputFormatterWithTransformation();
     * 
     * MIGRATION STRATEGY:
     * 
     * 1. Create new transformers to replace old TransformToV1 methods
     * 2. Register new transformation service
     * 3. Remove ITransformableTo<T> implementations from entities
     * 4. Controllers need NO CHANGES - they still return same models!
     * 
     * Result: Clean separation between entity transformation and controller concerns
     * 
     * =============================================================================
     */
    
    /// <summary>
    /// Documentation placeholder - see comments above for complete usage guide
    /// </summary>
    public static void DocumentationPlaceholder()
    {
        // This class exists only for XML documentation comments
        // The real implementation is in the referenced classes
    }
}
