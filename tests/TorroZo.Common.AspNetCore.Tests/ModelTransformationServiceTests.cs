/*
 * Tests of the model transformation service and its wiring: which transformer wins, what passes
 * through unchanged, how lists are handled, that dependency injection creates a transformer once,
 * and how the ASP.NET Core adapter builds a context identifier from endpoint route metadata.
 * FixedTransformer makes the choice visible by returning its own priority as the transformed
 * result.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.AspNetCore.Extensions;
using TorroZo.Common.AspNetCore.Transformation;
using TorroZo.Common.ModelTransformation;
using static TorroZo.Common.AspNetCore.Examples.GenericModelTransformationExample;

namespace TorroZo.Common.AspNetCore.Tests;

public class ModelTransformationServiceTests
{
    /// <summary>
    /// Context of the product detail endpoint, used where the endpoint itself is not under test.
    /// </summary>
    private static readonly TransformationContext ProductDetail =
        TransformationContext.CreateForEndpoint("GET", "/products/{productId}", "Product");

    private class FixedTransformer : ModelTransformer<Product, ProductCollection>
    {
        private readonly bool _canHandle;

        public FixedTransformer(int priority, bool canHandle)
        {
            Priority = priority;
            _canHandle = canHandle;
        }

        public override int Priority { get; }
        public override bool CanHandle(TransformationContext context) => _canHandle;
        public override object Transform(Product entity, TransformationContext context) => Priority;
    }

    [Fact]
    public void HighestPriorityAmongHandlingTransformersWins()
    {
        var service = new ModelTransformationService();
        service.RegisterTransformer(new FixedTransformer(100, canHandle: false));
        service.RegisterTransformer(new ExampleProductModelTransformer());
        service.RegisterTransformer(new FixedTransformer(60, canHandle: true));
        service.RegisterTransformer(new FixedTransformer(10, canHandle: true));

        // FindTransformer keeps only Product transformers whose CanHandle is true, so 100 drops
        // out despite ranking highest; the test expects 60 to win over 10 after sorting by
        // priority descending.
        Assert.Equal(60, service.Transform(new Product(), ProductDetail));
    }

    [Fact]
    public void WithoutApplicableTransformerTheSameObjectComesBack()
    {
        var service = new ModelTransformationService();
        service.RegisterTransformer(new ExampleProductModelTransformer());
        var product = new Product();
        var orders = TransformationContext.CreateForEndpoint("GET", "/orders", "Order");
        var text = "not an entity";

        // No transformer handles the orders context, so FindTransformer finds none and Transform
        // falls back to the model itself.
        Assert.False(service.CanTransform(product, orders));
        Assert.Same(product, service.Transform(product, orders));
        // A string is IEnumerable but is excluded from the collection branch, so it reaches
        // FindTransformer, matches no entity type and comes back as the same instance.
        Assert.Same(text, service.Transform(text, ProductDetail));
    }

    [Fact]
    public void ListIsTransformedItemByItem()
    {
        var service = new ModelTransformationService();
        service.RegisterTransformer(new ExampleProductModelTransformer());
        var products = new List<Product>
        {
            new() { Id = new DbObjectId("5f1b2c3d4e5f6a7b8c9d0e1f"), Name = "Lamp", Description = "Desk lamp" },
            new() { Name = "Chair", Description = "Office chair" }
        };

        // At least one element has a transformer, so CanTransform is true and each element is
        // transformed into a new list.
        var result = service.Transform(products, TransformationContext.CreateForEndpoint("GET", "/products", "Product"));

        var items = JsonDocument.Parse(JsonSerializer.Serialize(result)).RootElement;
        Assert.Equal(2, items.GetArrayLength());
        Assert.Equal("5f1b2c3d4e5f6a7b8c9d0e1f", items[0].GetProperty("id").GetString());
        Assert.Equal("Chair", items[1].GetProperty("name").GetString());
        // The first item lacking description shows that the list shape was applied to each
        // element.
        Assert.False(items[0].TryGetProperty("description", out _));
    }

    [Fact]
    public void TransformerIsRegisteredOnceWhateverTheScopes()
    {
        var services = new ServiceCollection().AddModelTransformation().AddModelTransformer<ExampleProductModelTransformer>();
        // With validateScopes, the provider rejects resolving scoped services from the root or
        // from singletons.
        using var provider = services.BuildServiceProvider(validateScopes: true);

        object Resolve()
        {
            using var scope = provider.CreateScope();
            return scope.ServiceProvider.GetRequiredService<ExampleProductModelTransformer>();
        }

        // Getting the same instance from two scopes means the transformer is not created per
        // scope.
        Assert.Same(Resolve(), Resolve());
    }

    [Route("products")]
    private class ShopController
    {
        [HttpGet("{productId}")]
        public void GetProduct(string productId) { }
    }

    [Fact]
    public void ContextTakesTheActionsFullRouteUnderAControllerRoute()
    {
        // The combined route, made of the controller prefix plus the action template, with no
        // leading slash.
        var action = new ControllerActionDescriptor
        {
            ControllerName = "Shop",
            ActionName = "GetProduct",
            MethodInfo = typeof(ShopController).GetMethod(nameof(ShopController.GetProduct))!,
            AttributeRouteInfo = new AttributeRouteInfo { Template = "products/{productId}" }
        };
        var httpContext = new DefaultHttpContext();
        httpContext.Request.Method = "GET";
        httpContext.SetEndpoint(new Endpoint(null,
            new EndpointMetadataCollection(new RouteAttribute("products"), new HttpGetAttribute("{productId}"), action), null));

        var context = AspNetCoreTransformationAdapter.CreateContextFromHttpContext(httpContext);

        // The identifier takes the full template rather than the action's own {productId}, in the
        // METHOD:path form of CreateForEndpoint.
        Assert.Equal("GET:products/{productId}", context.ContextIdentifier);
    }
}
