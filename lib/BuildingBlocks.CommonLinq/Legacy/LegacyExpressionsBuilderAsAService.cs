using System.ComponentModel;
using System.Globalization;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.Core.Services;

namespace BuildingBlocks.CommonLinq.Legacy;

/// <summary>
///     Builds comparisons and parses legacy expression strings.
/// </summary>
public interface ILegacyExpressionsBuilderAsAService
{
    /// <summary>
    ///     Compares <paramref name="left" /> by <paramref name="op" /> with <paramref name="right" />, else with
    ///     <paramref name="value" /> converted to the type of <paramref name="left" />.
    /// </summary>
    Expression MakeComparison(Expression left, string op, string value, Expression? right);

    /// <summary>Parses a predicate over the named parameters.</summary>
    Expression GetConditionExpressionFromString(Dictionary<string, ParameterExpression> parameters, string expression);

    /// <summary>Parses a formula over the named parameters.</summary>
    Expression GetFormulaExpressionFromString(Dictionary<string, ParameterExpression> parameters, string expression);
}

/// <summary>
///     The legacy builder, over System.Linq.Dynamic.Core.
/// </summary>
public class LegacyExpressionsBuilderAsAService : ILegacyExpressionsBuilderAsAService
{
    /// <inheritdoc />
    public Expression MakeComparison(Expression left, string op, string value, Expression? right)
    {
        right ??= Expression.Constant(TypeDescriptor.GetConverter(left.Type).ConvertFromString(null, CultureInfo.InvariantCulture, value), left.Type);
        return CommonLinqExpressionBuilderExtensions.MakeBinary(left, op, right);
    }

    /// <inheritdoc />
    public Expression GetConditionExpressionFromString(Dictionary<string, ParameterExpression> parameters, string expression) =>
        Parse(parameters, typeof(bool), expression);

    /// <inheritdoc />
    public Expression GetFormulaExpressionFromString(Dictionary<string, ParameterExpression> parameters, string expression) =>
        Parse(parameters, null, expression);

    private static Expression Parse(Dictionary<string, ParameterExpression> parameters, Type? resultType, string expression) =>
        DynamicExpressionParser.ParseLambda(parameters.Values.ToArray(), resultType, expression,
            parameters.ToDictionary(p => p.Key, object (p) => p.Value)).Body;
}
