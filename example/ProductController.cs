/*
 * Serves the product endpoints by delegating to the in-memory ProductRepository. Creation first
 * rejects bodies that failed binding, then products without a name, by throwing FluentValidation's
 * ValidationException; the tests expect both to come back as 400 with VALIDATION_ERROR. Absence is
 * reported in two ways: a missing product is returned as null, and a failed delete as an error
 * ResponseMessage.
 */
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Mvc;
using TorroZo.Common.AspNetCore.Attributes;
using TorroZo.Common.AspNetCore.Swagger;
using static TorroZo.Common.AspNetCore.Examples.GenericModelTransformationExample;

namespace TorroZo.Common.AspNetCore.ExampleApp;

/// <summary>
/// Products API. Actions return plain models; the output formatter wraps and transforms them.
/// </summary>
[ApiController]
public class ProductController : ControllerBase
{
    private readonly ProductRepository _repository;

    public ProductController(ProductRepository repository)
    {
        _repository = repository;
    }

    [HttpGet, Route("/products")]
    public List<Product> GetProducts() => _repository.GetAll();

    /// <summary>
    /// Returns null for an unknown id; the tests expect that to become a 404 with errorCode
    /// NOT_FOUND.
    /// </summary>
    [HttpGet, Route("/products/{productId}")]
    [SwaggerTransformedResponse(typeof(Product))]
    public Product? GetProduct(string productId) => _repository.Get(productId);

    [HttpPost, Route("/products")]
    public Product CreateProduct(Product product)
    {
        // UseTorroZoApi leaves invalid model state, such as a body that is not JSON, to the action.
        if (!ModelState.IsValid)
            throw new ValidationException(new[] { new ValidationFailure(nameof(product), "The body is not a valid product") });

        if (string.IsNullOrEmpty(product.Name))
            throw new ValidationException(new[] { new ValidationFailure(nameof(Product.Name), "Name is required") });

        // Stores the product under its id text, replacing any product already held with that id.
        _repository.Add(product);
        return product;
    }

    /// <summary>
    /// Both outcomes are returned values, so the tests see HTTP 200 even when nothing was deleted,
    /// with success false in the body.
    /// </summary>
    [HttpDelete, Route("/products/{productId}")]
    public ResponseMessage DeleteProduct(string productId) =>
        _repository.Remove(productId)
            ? ResponseMessage.CreateSuccess(productId, "Product deleted")
            : ResponseMessage.CreateError("Product not found", "NOT_FOUND");

    /// <summary>
    /// Routing prefers the literal segment, so /products/raw is not captured by
    /// /products/{productId}.
    /// </summary>
    [HttpGet, Route("/products/raw")]
    [BypassApiOutputFormatter]
    public List<Product> GetRawProducts() => _repository.GetAll();
}
