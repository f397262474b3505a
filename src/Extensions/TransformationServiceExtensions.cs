using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.AspNetCore.Formatters;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Common.AspNetCore.Extensions;

public static class TransformationServiceExtensions
{
    /// <summary>
    /// Adds the model transformation service to the service collection
    /// </summary>
    public static IServiceCollection AddModelTransformation(this IServiceCollection services)
    {
        services.AddSingleton<IModelTransformationService, ModelTransformationService>();
        return services;
    }

    /// <summary>
    /// Registers a typed model transformer
    /// </summary>
    public static IServiceCollection AddModelTransformer<TTransformer>(this IServiceCollection services)
        where TTransformer : class, IModelTransformer
    {
        // This bare registration is followed by the factory below; when TTransformer is resolved
        // directly, the last registration wins, so the factory is the one used.
        services.AddSingleton<TTransformer>();
        services.AddSingleton<TTransformer>(provider =>
        {
            var transformationService = provider.GetRequiredService<IModelTransformationService>();
            // A singleton, like the service that keeps it, so the transformer is created and
            // registered once, however many scopes resolve it.
            var transformer = ActivatorUtilities.CreateInstance<TTransformer>(provider);

            // Register this transformer with the service
            transformationService.RegisterTransformer(transformer);

            return transformer;
        });

        return services;
    }

    /// <summary>
    /// Configures the API output formatter to use transformation service
    /// This enables automatic model transformation for API responses
    /// </summary>
    public static IServiceCollection ConfigureApiOutputFormatterWithTransformation(
        this IServiceCollection services)
    {
        // Register the enhanced formatter
        services.AddSingleton<TorroZoApiOutputFormatter>(provider =>
        {
            // GetService returns null when no registration exists, so the formatter is built even
            // without logging or AddModelTransformation.
            var logger = provider.GetService<Microsoft.Extensions.Logging.ILogger<TorroZoApiOutputFormatter>>();
            var transformationService = provider.GetService<IModelTransformationService>();
            return new TorroZoApiOutputFormatter(logger, transformationService);
        });

        // Use PostConfigure to ensure the DI-built formatter replaces any added by other configurations
        services.AddOptions<MvcOptions>().PostConfigure<TorroZoApiOutputFormatter>((options, formatter) =>
        {
            // Remove the base TorroZoApiOutputFormatter if it exists
            for (int i = options.OutputFormatters.Count - 1; i >= 0; i--)
            {
                // This walks backwards so that RemoveAt does not shift the indexes still to be
                // visited.
                if (options.OutputFormatters[i] is TorroZoApiOutputFormatter)
                {
                    options.OutputFormatters.RemoveAt(i);
                }
            }

            // Put the formatter built with the transformation service first, so it takes precedence
            options.OutputFormatters.Insert(0, formatter);
        });

        return services;
    }
}
