using System.Collections;

namespace TorroZo.Common.ModelTransformation;

/// <summary>
/// Picks the registered transformer for a model and context and applies it.
/// </summary>
public interface IModelTransformationService
{
    /// <summary>
    /// Registers a transformer.
    /// </summary>
    void RegisterTransformer(IModelTransformer transformer);

    /// <summary>
    /// Tells whether a transformer applies to the model, or to an element of a collection model.
    /// </summary>
    bool CanTransform(object model, TransformationContext context);

    /// <summary>
    /// Transforms the model, a collection element by element into a list; where no transformer
    /// applies, the same object is returned.
    /// </summary>
    object Transform(object model, TransformationContext context);
}

/// <summary>
/// Priority-based model transformation service.
/// </summary>
public class ModelTransformationService : IModelTransformationService
{
    private readonly List<IModelTransformer> _transformers = new();

    /// <inheritdoc />
    public void RegisterTransformer(IModelTransformer transformer)
    {
        _transformers.Add(transformer);
    }

    /// <inheritdoc />
    public bool CanTransform(object model, TransformationContext context)
    {
        if (model is IEnumerable items and not string)
            return items.Cast<object?>().Any(item => item != null && FindTransformer(item, context) != null);

        return FindTransformer(model, context) != null;
    }

    /// <inheritdoc />
    public object Transform(object model, TransformationContext context)
    {
        if (model is IEnumerable items and not string)
        {
            return CanTransform(model, context)
                ? items.Cast<object?>().Select(item => item == null ? null : Transform(item, context)).ToList()
                : model;
        }

        return FindTransformer(model, context)?.Transform(model, context) ?? model;
    }

    private IModelTransformer? FindTransformer(object model, TransformationContext context)
    {
        return _transformers
            .Where(t => t.EntityType.IsInstanceOfType(model) && t.CanHandle(context))
            .OrderByDescending(t => t.Priority)
            .FirstOrDefault();
    }
}
