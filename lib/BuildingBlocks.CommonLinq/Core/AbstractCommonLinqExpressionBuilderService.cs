using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.Abstractions;

namespace BuildingBlocks.CommonLinq.Core.Services;

/// <summary>
///     The base of the registered expression builders.
/// </summary>
public abstract class AbstractCommonLinqExpressionBuilderService<TArgs> : ICommonLinqExpressionBuilderService<TArgs>
{
    /// <inheritdoc />
    public abstract bool CanBuildExpression(ICommonLinqExpressionBuilderContext context, TArgs args);

    /// <inheritdoc />
    public abstract Task<Expression> BuildExpressionAsync(ICommonLinqExpressionBuilderContext context, TArgs args, CancellationToken cancellationToken);
}

/// <summary>
///     A build context over services and an optional source, which stands under the empty name.
/// </summary>
public class CommonLinqExpressionBuilderContext : ICommonLinqExpressionBuilderContext
{
    private readonly Expression? _source;

    /// <summary>Creates a context over <paramref name="services" /> and <paramref name="source" />.</summary>
    public CommonLinqExpressionBuilderContext(IServiceProvider services, Expression? source = null)
    {
        Services = services;
        _source = source;
    }

    /// <inheritdoc />
    public IServiceProvider Services { get; }

    /// <inheritdoc />
    public bool TryGetSource(string name, [MaybeNullWhen(false)] out Expression source)
    {
        source = name.Length == 0 ? _source : null;
        return source != null;
    }
}
