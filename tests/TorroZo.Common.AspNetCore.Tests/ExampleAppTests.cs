/*
 * Integration tests that host the example app in memory and call it over HTTP, checking the
 * response envelope, the per-endpoint product shapes, body validation, the raw bypass and the
 * generated Swagger document. The class fixture shares one factory, and so one running app, across
 * the tests in this class, so tests that add products use ids of their own. Every call goes
 * through SendAsync, which parses each response body as JSON.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Common.AspNetCore.Tests;

public class ExampleAppTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Id of the desk lamp seeded by ProductRepository.
    /// </summary>
    private const string LampId = "64a1f0c2b3d4e5f6a7b8c9d0";
    private readonly HttpClient _client;

    public ExampleAppTests(WebApplicationFactory<Program> factory)
    {
        _client = factory.CreateClient();
    }

    /// <summary>
    /// A request without json gets no content at all, and a response body that is not JSON makes
    /// JsonDocument.Parse throw, failing the test.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string path, string? json = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (json != null)
        {
            request.Content = new StringContent(json);
            // StringContent defaults to text/plain, which the JSON input formatters would not
            // accept.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        var response = await _client.SendAsync(request);
        return (response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    [Fact]
    public async Task GetWrapsProductsInTheShapeOfTheirEndpoint()
    {
        var (status, single) = await SendAsync(HttpMethod.Get, $"/products/{LampId}");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(single.GetProperty("success").GetBoolean());
        var lamp = single.GetProperty("data");
        Assert.Equal(LampId, lamp.GetProperty("id").GetString());
        Assert.True(lamp.TryGetProperty("description", out _));
        Assert.True(lamp.TryGetProperty("specifications", out _));

        var (_, list) = await SendAsync(HttpMethod.Get, "/products");
        var summaries = list.GetProperty("data").EnumerateArray().ToList();
        Assert.Contains(summaries, p => p.GetProperty("id").GetString() == LampId);
        // Every summary must lack description, so the list endpoint is shaped differently from the
        // detail endpoint.
        Assert.All(summaries, p => Assert.False(p.TryGetProperty("description", out _)));

        // An id that is not in the repository: GetProduct returns null, and the test expects 404
        // with errorCode NOT_FOUND.
        var (missing, notFound) = await SendAsync(HttpMethod.Get, "/products/000000000000000000000000");
        Assert.Equal(HttpStatusCode.NotFound, missing);
        Assert.Equal("NOT_FOUND", notFound.GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task PostReadsTheBodyAndValidatesIt()
    {
        var (status, created) = await SendAsync(HttpMethod.Post, "/products",
            "{\"id\":\"65b2e1d3c4f5a6b7c8d9e0f1\",\"name\":\"Stool\",\"basePrice\":20}");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("65b2e1d3c4f5a6b7c8d9e0f1", created.GetProperty("data").GetProperty("id").GetString());
        // The POST response is transformed too; the test expects its data to carry status
        // "created".
        Assert.Equal("created", created.GetProperty("data").GetProperty("status").GetString());

        // An empty name binds fine but fails the controller's Name check, so the details name the
        // Name property.
        var (invalid, error) = await SendAsync(HttpMethod.Post, "/products", "{\"name\":\"\"}");
        Assert.Equal(HttpStatusCode.BadRequest, invalid);
        Assert.Equal("VALIDATION_ERROR", error.GetProperty("errorCode").GetString());
        Assert.Equal("Name", error.GetProperty("details")[0].GetProperty("propertyName").GetString());

        // A body that is not JSON, or does not fit the model, fails binding instead of the server.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/products", "{not json")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, "/products", "{\"basePrice\":\"abc\"}")).Status);
    }

    [Fact]
    public async Task DeleteReturnsTheResponseMessageAsBuilt()
    {
        // A separate id keeps this test from deleting a seeded product that other tests read.
        const string shelfId = "66c3f2e4d5a6b7c8d9e0f1a2";
        await SendAsync(HttpMethod.Post, "/products", $"{{\"id\":\"{shelfId}\",\"name\":\"Shelf\"}}");

        var (_, deleted) = await SendAsync(HttpMethod.Delete, $"/products/{shelfId}");
        Assert.True(deleted.GetProperty("success").GetBoolean());
        Assert.Equal(shelfId, deleted.GetProperty("data").GetString());

        // Deleting again still answers 200; the failure shows only in the body.
        var (status, again) = await SendAsync(HttpMethod.Delete, $"/products/{shelfId}");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(again.GetProperty("success").GetBoolean());
        Assert.Equal("NOT_FOUND", again.GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task RawEndpointBypassesTheEnvelope()
    {
        var (_, raw) = await SendAsync(HttpMethod.Get, "/products/raw");

        Assert.Equal(JsonValueKind.Array, raw.ValueKind);
        Assert.Contains(raw.EnumerateArray(), p => p.GetProperty("id").GetString() == LampId);
    }

    /// <summary>
    /// Follows paths, get, the 200 response and application/json down to the schema;
    /// JsonElement.GetProperty throws KeyNotFoundException if any step is absent.
    /// </summary>
    private static JsonElement ResponseSchema(JsonElement document, string path) =>
        document.GetProperty("paths").GetProperty(path).GetProperty("get")
            .GetProperty("responses").GetProperty("200").GetProperty("content")
            .GetProperty("application/json").GetProperty("schema");

    private static IEnumerable<string> PropertyNames(JsonElement schema) =>
        schema.GetProperty("properties").EnumerateObject().Select(p => p.Name).Order();

    [Fact]
    public async Task SwaggerDocumentsTheTransformedResponse()
    {
        // The first fetch is discarded; it only makes sure the document has already been generated
        // once.
        await SendAsync(HttpMethod.Get, "/swagger/v1/swagger.json");
        var (_, document) = await SendAsync(HttpMethod.Get, "/swagger/v1/swagger.json");

        // The section is added once, however often the document is generated.
        var description = document.GetProperty("info").GetProperty("description").GetString()!;
        // Splitting on the heading gives one piece more than the number of times it occurs, so
        // after Skip(1) a single occurrence leaves exactly one piece and two occurrences would
        // leave two.
        Assert.Single(description.Split("## Response Transformations").Skip(1));
        Assert.Equal(new[] { "basePrice", "description", "id", "isActive", "name", "specifications" },
            PropertyNames(ResponseSchema(document, "/products/{productId}")));
        var list = ResponseSchema(document, "/products");
        Assert.Equal("array", list.GetProperty("type").GetString());
        // List items have four of the detail's six properties: description and specifications are
        // dropped.
        Assert.Equal(new[] { "basePrice", "id", "isActive", "name" }, PropertyNames(list.GetProperty("items")));
    }

    /// <summary>
    /// A stub that claims every model and wraps it in an object with Data and Total, ignoring any
    /// registered transformers.
    /// </summary>
    private class PagingService : IModelTransformationService
    {
        public void RegisterTransformer(IModelTransformer transformer) { }
        public bool CanTransform(object model, TransformationContext context) => true;
        public object Transform(object model, TransformationContext context) => new { Data = model, Total = 1 };
    }

    [Fact]
    public async Task SwaggerDocumentsAWrappedCollectionAsAnArray()
    {
        // A separate app in which this added registration is the one resolved for
        // IModelTransformationService, since the last registration of a service wins.
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host =>
            host.ConfigureServices(services => services.AddSingleton<IModelTransformationService, PagingService>()));

        var document = JsonDocument.Parse(await factory.CreateClient().GetStringAsync("/swagger/v1/swagger.json")).RootElement;

        // With the stub wrapping the list, the documented data property must still be an array of
        // product schemas.
        var data = ResponseSchema(document, "/products").GetProperty("properties").GetProperty("data");
        Assert.Equal("array", data.GetProperty("type").GetString());
        Assert.Contains("basePrice", PropertyNames(data.GetProperty("items")));
    }
}
