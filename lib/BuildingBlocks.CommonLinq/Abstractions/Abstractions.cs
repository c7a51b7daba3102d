using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.Contracts;

namespace BuildingBlocks.CommonLinq.Abstractions;

/// <summary>
///     What a build runs in: the services and the named source expressions.
/// </summary>
public interface ICommonLinqExpressionBuilderContext
{
    /// <summary>The services that hold the builders.</summary>
    IServiceProvider Services { get; }

    /// <summary>Gets the source expression stored under <paramref name="name" />.</summary>
    bool TryGetSource(string name, [MaybeNullWhen(false)] out Expression source);
}

/// <summary>A custom rule: an op and its text.</summary>
public interface IHasCommonLinqExpressionCustomRule
{
    /// <summary>The op that picks the builder.</summary>
    string Op { get; }
}

/// <summary>A custom-any rule: an op and a packed message.</summary>
public interface IHasCommonLinqExpressionCustomRuleAny
{
    /// <summary>The op that picks the builder.</summary>
    string Op { get; }

    /// <summary>The packed message.</summary>
    CommonLinqWrappedAny Value { get; }
}

/// <summary>
///     Builds a LINQ expression from <typeparamref name="TArgs" />.
/// </summary>
public interface ICommonLinqExpressionBuilderService<in TArgs>
{
    /// <summary>Tells whether this service builds <paramref name="args" />.</summary>
    bool CanBuildExpression(ICommonLinqExpressionBuilderContext context, TArgs args);

    /// <summary>Builds <paramref name="args" /> into an expression.</summary>
    Task<Expression> BuildExpressionAsync(ICommonLinqExpressionBuilderContext context, TArgs args, CancellationToken cancellationToken);
}

/// <summary>A builder of custom rules.</summary>
public interface ICommonLinqExpressionCustomRuleBuilder : ICommonLinqExpressionBuilderService<IHasCommonLinqExpressionCustomRule>;

/// <summary>A builder of custom-any rules.</summary>
public interface ICommonLinqExpressionCustomRuleAnyBuilderService : ICommonLinqExpressionBuilderService<IHasCommonLinqExpressionCustomRuleAny>;
