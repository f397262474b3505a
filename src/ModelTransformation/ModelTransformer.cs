namespace TorroZo.Common.ModelTransformation;

/// <summary>
/// A model whose response shape can be transformed by context.
/// </summary>
public interface ITransformable
{
    /// <summary>
    /// Identifies the instance being transformed.
    /// </summary>
    string GetTransformationId();
}

/// <summary>
/// Transforms models of one entity type for the contexts it handles.
/// </summary>
public interface IModelTransformer
{
    /// <summary>
    /// The entity type this transformer accepts.
    /// </summary>
    Type EntityType { get; }

    /// <summary>
    /// Among the transformers that handle a context, the highest priority is used.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Tells whether this transformer applies to the context.
    /// </summary>
    bool CanHandle(TransformationContext context);

    /// <summary>
    /// Transforms a model of <see cref="EntityType"/> into its response shape.
    /// </summary>
    object Transform(object model, TransformationContext context);
}

/// <summary>
/// Base class of transformers for one entity type and its collection type.
/// </summary>
public abstract class ModelTransformer<TEntity, TCollection> : IModelTransformer
    where TEntity : BaseEntity
    where TCollection : BaseEntityCollection<TEntity>
{
    /// <inheritdoc />
    public Type EntityType => typeof(TEntity);

    /// <inheritdoc />
    public abstract int Priority { get; }

    /// <inheritdoc />
    public abstract bool CanHandle(TransformationContext context);

    /// <summary>
    /// Transforms one entity into its response shape for the context.
    /// </summary>
    public abstract object Transform(TEntity entity, TransformationContext context);

    object IModelTransformer.Transform(object model, TransformationContext context)
    {
        return Transform((TEntity)model, context);
    }
}
