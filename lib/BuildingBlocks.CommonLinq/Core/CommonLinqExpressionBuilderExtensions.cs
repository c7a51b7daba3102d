/*
 * Turns CommonLinqExpression oneof trees into System.Linq.Expressions trees by recursing over
 * their nodes. Leaves become constants or member paths read off the context's unnamed source. "!"
 * rules negate their inner rule, and rule sets fold their rules left to right through MakeBinary.
 * Custom rules go to the first builder from the DI container whose CanBuildExpression accepts
 * them. MakeBinary is also used by the legacy builder's MakeComparison, so both paths widen
 * numbers the same way.
 */
using System.Globalization;
using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.Contracts;
using Microsoft.Extensions.DependencyInjection;
using static BuildingBlocks.CommonLinq.Contracts.CommonLinqExpression;

namespace BuildingBlocks.CommonLinq.Core.Services;

/// <summary>
///     Builds CommonLinqExpression trees into LINQ expressions.
/// </summary>
public static class CommonLinqExpressionBuilderExtensions
{
    /// <summary>
    /// The array order is the widening rank: a higher index is wider, so int meeting float becomes
    /// float, and anything meeting decimal becomes decimal.
    /// </summary>
    private static readonly Type[] NumericTypes = [typeof(int), typeof(long), typeof(float), typeof(double), typeof(decimal)];

    /// <summary>
    ///     Builds <paramref name="expression" /> in <paramref name="context" />; custom rules go to the first
    ///     registered builder that can build them.
    /// </summary>
    public static async Task<Expression> BuildExpressionAsync(this CommonLinqExpression expression,
        ICommonLinqExpressionBuilderContext context, CancellationToken cancellationToken = default)
    {
        switch (expression.ExprCase)
        {
            case ExprOneofCase.ExprParam:
                // Only the source under the empty name is looked up, so building with no source
                // fails for every member path.
                if (!context.TryGetSource(string.Empty, out var source))
                    throw new NotSupportedException($"No source to read '{expression.ExprParam}' from.");
                // "Customer.Name" becomes x.Customer.Name, with each segment trimmed; an unknown
                // member makes PropertyOrField throw ArgumentException.
                return expression.ExprParam.Split('.').Aggregate(source, (e, name) => Expression.PropertyOrField(e, name.Trim()));
            case ExprOneofCase.ExprString:
                return Expression.Constant(expression.ExprString);
            case ExprOneofCase.ExprChar:
                // The char travels as a string, and only its first character becomes the constant.
                return Expression.Constant(expression.ExprChar[0]);
            case ExprOneofCase.ExprInt32:
                return Expression.Constant(expression.ExprInt32);
            case ExprOneofCase.ExprInt64:
                return Expression.Constant(expression.ExprInt64);
            case ExprOneofCase.ExprFloat:
                return Expression.Constant(expression.ExprFloat);
            case ExprOneofCase.ExprDouble:
                return Expression.Constant(expression.ExprDouble);
            case ExprOneofCase.ExprDecimal:
                // Decimals travel as text and are parsed with the invariant culture and Float
                // style, so "1.5e2" and "-0.25" parse but "1,5" does not.
                return Expression.Constant(decimal.Parse(expression.ExprDecimal, NumberStyles.Float, CultureInfo.InvariantCulture));
            // The guard means an ExprRule with any other op falls through to default and throws.
            case ExprOneofCase.ExprRule when expression.ExprRule.Op == "!":
                return Expression.Not(await expression.ExprRule.Rule.BuildExpressionAsync(context, cancellationToken).ConfigureAwait(false));
            case ExprOneofCase.ExprRuleSet:
                Expression? result = null;
                foreach (var rule in expression.ExprRuleSet.Rules)
                {
                    var built = await rule.BuildExpressionAsync(context, cancellationToken).ConfigureAwait(false);
                    // Rules [a, b, c] with op "+" become ((a + b) + c); a single rule is returned
                    // as is, and the op is then never checked.
                    result = result == null ? built : MakeBinary(result, expression.ExprRuleSet.Op, built);
                }

                return result ?? throw new NotSupportedException("A rule set without rules is not built.");
            case ExprOneofCase.ExprCustomRule:
                // GetServices yields builders in registration order, so when two builders accept a
                // rule the one registered earlier wins.
                return await BuildCustomAsync<IHasCommonLinqExpressionCustomRule>(context.Services.GetServices<ICommonLinqExpressionCustomRuleBuilder>(),
                    context, expression.ExprCustomRule, expression.ExprCustomRule.Op, cancellationToken).ConfigureAwait(false);
            case ExprOneofCase.ExprCustomRuleAny:
                return await BuildCustomAsync<IHasCommonLinqExpressionCustomRuleAny>(context.Services.GetServices<ICommonLinqExpressionCustomRuleAnyBuilderService>(),
                    context, expression.ExprCustomRuleAny, expression.ExprCustomRuleAny.Op, cancellationToken).ConfigureAwait(false);
            default:
                throw new NotSupportedException($"The expression '{expression}' is not supported.");
        }
    }

    /// <summary>
    /// FirstOrDefault stops at the first builder whose CanBuildExpression returns true, so later
    /// builders are not asked.
    /// </summary>
    private static Task<Expression> BuildCustomAsync<TArgs>(IEnumerable<ICommonLinqExpressionBuilderService<TArgs>> builders,
        ICommonLinqExpressionBuilderContext context, TArgs args, string op, CancellationToken cancellationToken) =>
        (builders.FirstOrDefault(b => b.CanBuildExpression(context, args))
         ?? throw new NotSupportedException($"No builder for the rule '{op}'.")).BuildExpressionAsync(context, args, cancellationToken);

    /// <summary>
    ///     Joins two sides with a rule set op; numeric sides of different types meet at the wider one.
    /// </summary>
    internal static Expression MakeBinary(Expression left, string op, Expression right)
    {
        Type Underlying(Expression e) => Nullable.GetUnderlyingType(e.Type) ?? e.Type;
        // IndexOf gives -1 for non-numeric types such as string or bool, and that skips widening.
        int leftRank = Array.IndexOf(NumericTypes, Underlying(left)), rightRank = Array.IndexOf(NumericTypes, Underlying(right));
        // For int? against int the underlying ranks match but the types differ, so the code below
        // settles on int? and converts only the int side.
        if (leftRank >= 0 && rightRank >= 0 && left.Type != right.Type)
        {
            // The test's Quantity (int) against a decimal side gives decimal, so Quantity is
            // converted.
            var type = NumericTypes[Math.Max(leftRank, rightRank)];
            if (Underlying(left) != left.Type || Underlying(right) != right.Type)
                type = typeof(Nullable<>).MakeGenericType(type);
            left = left.Type == type ? left : Expression.Convert(left, type);
            right = right.Type == type ? right : Expression.Convert(right, type);
        }

        // Ops are lowercased first, so "OR" and "And" match the word forms.
        return op.ToLowerInvariant() switch
        {
            "+" when left.Type == typeof(string) || right.Type == typeof(string) => Expression.Call(
                typeof(string).GetMethod(nameof(string.Concat), [typeof(object), typeof(object)])!,
                Expression.Convert(left, typeof(object)), Expression.Convert(right, typeof(object))),
            "+" => Expression.Add(left, right),
            "-" => Expression.Subtract(left, right),
            "*" => Expression.Multiply(left, right),
            "/" => Expression.Divide(left, right),
            "??" => Expression.Coalesce(left, right),
            "==" => Expression.Equal(left, right),
            "!=" => Expression.NotEqual(left, right),
            "<" => Expression.LessThan(left, right),
            "<=" => Expression.LessThanOrEqual(left, right),
            ">" => Expression.GreaterThan(left, right),
            ">=" => Expression.GreaterThanOrEqual(left, right),
            "&&" or "and" => Expression.AndAlso(left, right),
            "||" or "or" => Expression.OrElse(left, right),
            _ => throw new NotSupportedException($"The operator '{op}' is not supported.")
        };
    }
}
