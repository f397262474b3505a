/*
 * Keeps products in a concurrent dictionary keyed by the text of their id, seeded with two
 * products at construction; every method is a single dictionary call.
 */
using System.Collections.Concurrent;
using TorroZo.Data;
using static TorroZo.Common.AspNetCore.Examples.GenericModelTransformationExample;

namespace TorroZo.Common.AspNetCore.ExampleApp;

/// <summary>
/// In-memory product store; AddTorroZo registers it by assembly scanning.
/// </summary>
public class ProductRepository : IOEliteDataRepository<Product>
{
    private readonly ConcurrentDictionary<string, Product> _products = new();

    public ProductRepository()
    {
        // This id is the LampId that the integration tests look up.
        Add(new Product
        {
            Id = new DbObjectId("64a1f0c2b3d4e5f6a7b8c9d0"), Name = "Desk lamp", Description = "LED desk lamp",
            BasePrice = 39.90m, IsActive = true, Specifications = new() { ["watts"] = 9 }
        });
        Add(new Product
        {
            Id = new DbObjectId("64a1f0c2b3d4e5f6a7b8c9d1"), Name = "Office chair", Description = "Mesh office chair",
            BasePrice = 149m, IsActive = true
        });
    }

    public List<Product> GetAll() => _products.Values.ToList();

    public Product? Get(string id) => _products.GetValueOrDefault(id);

    /// <summary>
    /// The indexer overwrites, so adding an existing id replaces that product instead of failing.
    /// </summary>
    public void Add(Product product) => _products[product.Id.ToString()] = product;

    /// <summary>
    /// Returns false for an unknown id, which the controller turns into a NOT_FOUND message.
    /// </summary>
    public bool Remove(string id) => _products.TryRemove(id, out _);
}
