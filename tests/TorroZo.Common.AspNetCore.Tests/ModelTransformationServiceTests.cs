using System.Text.Json;
using TorroZo.Common.ModelTransformation;
using static TorroZo.Common.AspNetCore.Examples.GenericModelTransformationExample;

namespace TorroZo.Common.AspNetCore.Tests;

public class ModelTransformationServiceTests
{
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

        Assert.False(service.CanTransform(product, orders));
        Assert.Same(product, service.Transform(product, orders));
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

        var result = service.Transform(products, TransformationContext.CreateForEndpoint("GET", "/products", "Product"));

        var items = JsonDocument.Parse(JsonSerializer.Serialize(result)).RootElement;
        Assert.Equal(2, items.GetArrayLength());
        Assert.Equal("5f1b2c3d4e5f6a7b8c9d0e1f", items[0].GetProperty("id").GetString());
        Assert.Equal("Chair", items[1].GetProperty("name").GetString());
        Assert.False(items[0].TryGetProperty("description", out _));
    }
}
