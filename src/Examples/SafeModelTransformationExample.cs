using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.AspNetCore.Extensions;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Common.AspNetCore.Examples;

/// <summary>
/// Safe example of the model transformation configuration entry point
/// </summary>
public static class SafeModelTransformationExample
{
    /// <summary>
    /// Configure model transformation in Program.cs or Startup.cs - SAFE VERSION
    /// </summary>
    public static void ConfigureTransformation(IServiceCollection services)
    {
        services.AddModelTransformation();
        services.AddModelTransformer<GenericModelTransformationExample.ExampleProductModelTransformer>();
        services.ConfigureApiOutputFormatterWithTransformation();
    }
}
