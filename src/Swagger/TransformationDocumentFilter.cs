using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Common.AspNetCore.Swagger
{
    /// <summary>
    /// OpenAPI document filter that adds documentation for transformation-based responses.
    /// </summary>
    public class TransformationDocumentFilter : IDocumentFilter
    {
        /// <summary>
        /// Applies document-level modifications to the OpenAPI specification.
        /// </summary>
        /// <param name="swaggerDoc">The OpenAPI document being generated.</param>
        /// <param name="context">The document filter context.</param>
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            // Add general documentation about transformations, to a copy of the Info that the
            // options share between generations, so the section is not appended again each time
            swaggerDoc.Info = new OpenApiInfo(swaggerDoc.Info);
            swaggerDoc.Info.Description += "\n\n## Response Transformations\n\n" +
                "This API uses dynamic response transformations based on the endpoint context.\n" +
                "The actual response structure may differ from the documented types based on:\n\n" +
                "- **Endpoint Pattern**: Different endpoints may return different fields for the same entity\n" +
                "- **User Context**: Authenticated vs anonymous users may receive different data\n" +
                "- **Request Context**: Additional headers or parameters may affect the response\n\n" +
                "### Transformation Contexts\n\n" +
                "- `GET:/customers/{customerId}` - Full customer profile with all available fields\n" +
                "- `GET:/customers` - Customer summary list with limited fields for performance\n" +
                "- `POST:/customers/register` - Registration response with minimal fields\n" +
                "- `PUT:/customers/{customerId}` - Update response with updated fields only\n\n" +
                "### Note\n" +
                "The response schemas shown in this documentation represent the general structure.\n" +
                "Actual responses are dynamically transformed and may contain additional or fewer fields\n" +
                "depending on the specific context and user permissions.\n";
        }
    }
}
