/*
 * Tests the API output formatter by feeding it values and exceptions directly and reading the JSON
 * it writes into an in-memory response. The helper builds each write context, runs the formatter,
 * rewinds the body and parses the JSON, so every test checks only the status code and JSON fields.
 * The cases cover a TorroZoException, standard exceptions mapped to status codes, and a null
 * string. A last test reads typed response data through the base type.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using TorroZo.Common.AspNetCore.Formatters;

namespace TorroZo.Common.AspNetCore.Tests;

public class OutputFormatterTests
{
    /// <summary>
    /// Returns the status the formatter left on the response together with the parsed root JSON
    /// element, so a test never touches the stream itself.
    /// </summary>
    private static async Task<(int Status, JsonElement Body)> WriteAsync(Type objectType, object? value)
    {
        var httpContext = new DefaultHttpContext();
        // The default body cannot be read back, so a MemoryStream takes its place to capture the
        // written bytes.
        httpContext.Response.Body = new MemoryStream();
        var context = new OutputFormatterWriteContext(httpContext,
            (stream, encoding) => new StreamWriter(stream, encoding), objectType, value);

        await new TorroZoApiOutputFormatter().WriteResponseBodyAsync(context, Encoding.UTF8);

        // Writing leaves the stream at its end, so without this rewind JsonDocument.Parse would
        // find no content and fail.
        httpContext.Response.Body.Position = 0;
        return (httpContext.Response.StatusCode, JsonDocument.Parse(httpContext.Response.Body).RootElement);
    }

    [Fact]
    public async Task TorroZoExceptionKeepsItsOwnStatusAndCode()
    {
        var (status, body) = await WriteAsync(typeof(TorroZoException),
            new TorroZoException("Stock is reserved", 409, "CONFLICT"));

        Assert.Equal(409, status);
        Assert.Equal("CONFLICT", body.GetProperty("errorCode").GetString());
        Assert.Equal("Stock is reserved", body.GetProperty("error").GetString());
    }

    /// <summary>
    /// Each row gives the exception, the expected status, errorCode and error. An
    /// InvalidOperationException whose message says "not found" maps to 404, while another message
    /// maps to 400 and keeps its text. A plain Exception's "secret" message is replaced with
    /// generic text.
    /// </summary>
    public static TheoryData<Exception, int, string, string> MappedExceptions => new()
    {
        { new ArgumentNullException("id"), 400, "VALIDATION_ERROR", "Required parameter is missing" },
        { new ArgumentException("bad id"), 400, "VALIDATION_ERROR", "Invalid parameter value" },
        { new InvalidOperationException("Product not found"), 404, "NOT_FOUND", "Product not found" },
        { new InvalidOperationException("Stock is locked"), 400, "INVALID_OPERATION", "Stock is locked" },
        { new Exception("secret"), 500, "INTERNAL_ERROR", "An unexpected error occurred" }
    };

    [Theory]
    [MemberData(nameof(MappedExceptions))]
    public async Task ReturnedExceptionIsMapped(Exception exception, int expectedStatus, string errorCode, string error)
    {
        var (status, body) = await WriteAsync(exception.GetType(), exception);

        Assert.Equal(expectedStatus, status);
        Assert.Equal(errorCode, body.GetProperty("errorCode").GetString());
        Assert.Equal(error, body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task NullStringFailsWithStatusLeftAlone()
    {
        // 200 is the DefaultHttpContext default, so the test expects the formatter to write a
        // failure body without setting a status.
        var (status, body) = await WriteAsync(typeof(string), null);

        Assert.Equal(200, status);
        Assert.False(body.GetProperty("success").GetBoolean());
    }

    [Fact]
    public void TypedSuccessCarriesItsDataToBaseTypedReaders()
    {
        // Declaring the variable as the non-generic base checks that Data set by the typed factory
        // is visible through the base type.
        ResponseMessage reply = ResponseMessage<int>.CreateSuccess(7);

        Assert.Equal(7, reply.Data);
    }
}
