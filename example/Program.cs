/*
 * Builds the example host: MVC with the TorroZo input formatter and API setup, model
 * transformation, scanned TorroZo services and Swagger filters. It then resolves the example
 * transformer once before the request pipeline runs.
 */
using TorroZo.Common.AspNetCore.Examples;
using TorroZo.Common.AspNetCore.Extensions;
using TorroZo.Common.AspNetCore.Formatters;
using TorroZo.Common.AspNetCore.Middleware;
using TorroZo.Common.AspNetCore.Swagger;

var builder = WebApplication.CreateBuilder(args);

builder.Services
    .AddControllers(options => options.InputFormatters.Insert(0, new TorroZoApiInputFormatter()))
    .UseTorroZoApi();
SafeModelTransformationExample.ConfigureTransformation(builder.Services);
builder.Services.AddTorroZo();
builder.Services.AddSwaggerGen(options =>
{
    options.OperationFilter<TransformationAwareOperationFilter>();
    options.DocumentFilter<TransformationDocumentFilter>();
});

var app = builder.Build();

// AddModelTransformer's factory registers the transformer with the service when it is resolved.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<GenericModelTransformationExample.ExampleProductModelTransformer>();
}

// Added first, so request logging wraps the exception handler and all later middleware.
app.UseRequestLogging();
app.UseGlobalExceptionHandler();
app.UseSwagger();
app.MapControllers();
app.Run();

public partial class Program { }
