namespace TorroZo.Common.AspNetCore.Examples;

/// <summary>
/// Comprehensive documentation for the Generic Model Transformation System
/// 
/// IMPORTANT: This creates a flexible, context-based transformation system that allows
/// the same entity to be transformed differently based on the controller, action, and request context.
/// </summary>
public static class ModelTransformationSystemDocumentation
{
    /*
     * =============================================================================
     * GENERIC MODEL TRANSFORMATION SYSTEM OVERVIEW
     * =============================================================================
     * 
     * This system provides context-aware model transformation where:
     * - ControllerA can transform Customer entity into JSON v1 format
     * - ControllerB can transform the SAME Customer entity into v2 format or different schema
     * - Same entity, different outputs based on context!
     * 
     * FLOW:
     * 1. Controller returns entity model (e.g., Customer)
     * 2. HTTP action filter creates TransformationContext with rich context info
     * 3. Output formatter queries TransformationService: "How to transform Customer for this context?"
     * 4. TransformationService finds appropriate transformer (by context or fallback)
     * 5. Transformer converts Customer → final response model based on context
     * 6. Formatter returns properly formatted JSON
     * 
     * =============================================================================
     * CONTEXT-BASED TRANSFORMATION
     * =============================================================================
     * 
     * TransformationContext provides rich information:
     * - ControllerName: "Customer" vs "Order" etc.
     * - ActionName: "GetCustomer", "GetCustomerV2", "ListCustomers", etc.
     * - HttpMethod: "GET", "POST", "PUT", etc.
     * - ResourcePath: "/customers/{id}", "/api/v2/customers", etc.
     * - ApiVersion: "v1", "v2", etc.
     * - UserRole: "Admin", "Customer", etc.
     * - CustomProperties: Custom data for decision making
     * 
     * Example: Same Customer entity, different outputs:
     * - GET /customers/123 → Full customer details with nested data
     * - GET /customers → Customer summary list  
     * - GET /api/v2/customers/123 → V2 format with different schema
     * - POST /customers → Creation success response
     * 
     * =============================================================================
     * TRANSFORMER TYPES
     * =============================================================================
     * 
     * 1. ModelTransformer<TEntity, TCollection> - Single controller context
     *    - Used when transforming specific controller entities
     *    - Example: CustomerController → Customer transformer
     * 
     * 2. GenericModelTransformer<TEntity, TCollection> - Registry-based flexible transformation
     *    - Can handle multiple controller contexts
     *    - Example: Order transformations for OrderController, AdminController, etc.
     * 
     * 3. Transformation Service Registration - Context-aware transformation
     *    - Central service that manages all transformers
     *    - Routes transformation requests to appropriate transformer
     * 
     * =============================================================================
     * PRIORITY SYSTEM
     * =============================================================================
     * 
     * ModelTransformationService uses priority-based selection:
     * 1. Exact context match (controller + action + method + resource path)
     * 2. Controller name match (e.g., all CustomerController transformations)
     * 3. Fallback generic transformer (handles unmapped contexts)
     * 
     * Priority values everywhere:
     * - Higher priority (50+): Specific transformers
     * - Medium priority (10-50): Controller-specific transformers  
     * - Low priority (1-10): Generic fallback transformers
     * 
     * =============================================================================
     * CONFIGURATION EXAMPLE
     * =============================================================================
     * 
     * // In Program.cs or Startup.cs
     * services.AddModelTransformation();
     * services.ConfigureApiOutputFormatterWithTransformation();
     * 
     * // Register each transformer explicitly
     * services.AddModelTransformer<MyTransformer>();
     * 
     * =============================================================================
     * USAGE PATTERNS
     * =============================================================================
     * 
     * Same Customer entity, different controller outputs:
     * 
     * CustomerController.GetCustomer("123") → 
     *   Customer entity → Full JSON with nested user/address data
     * 
     * CustomerController.GetCustomers() → 
     *   List<Customer> → JSON array with summary info per customer
     * 
     * CustomerV2Controller.GetCustomerV2() → 
     *   Customer entity → Different JSON schema for API v2
     * 
     * AdminController.GetCustomerAdmin() → 
     *   Customer entity → Admin-specific format with sensitive data
     * 
     * All use SAME Customer entity but produce DIFFERENT responses based on context!
     * 
     * =============================================================================
     * MIGRATION STRATEGY
     * =============================================================================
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
