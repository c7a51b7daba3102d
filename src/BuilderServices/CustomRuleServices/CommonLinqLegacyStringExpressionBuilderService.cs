using System.Linq.Expressions;
using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.Contracts;
using BuildingBlocks.CommonLinq.Core.Services;
using BuildingBlocks.CommonLinq.Legacy;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.CommonLinq.Custom.BuilderServices.CustomRuleServices;

/// <summary>
/// Builds expressions from V1 custom rules whose op is a legacy, formula or predicate string,
/// compared case-insensitively.
/// </summary>
internal class CommonLinqLegacyStringExpressionBuilderService : AbstractCommonLinqExpressionBuilderService<IHasCommonLinqExpressionCustomRule>, ICommonLinqExpressionCustomRuleBuilder
{
    public override bool CanBuildExpression(ICommonLinqExpressionBuilderContext context, IHasCommonLinqExpressionCustomRule args)
    {
        return args is CommonLinqExpressionCustomRuleV1 v && (
            args.Op.Equals("legacy_string", StringComparison.OrdinalIgnoreCase) ||
            args.Op.Equals("formula_string", StringComparison.OrdinalIgnoreCase) ||
            args.Op.Equals("predicate_string", StringComparison.OrdinalIgnoreCase)
        );
    }

    public override async Task<Expression> BuildExpressionAsync(ICommonLinqExpressionBuilderContext context,
        IHasCommonLinqExpressionCustomRule args, CancellationToken cancellationToken)
    {
        var v = args as CommonLinqExpressionCustomRuleV1;
        var expressionStrings = v!.Value;
        // The source is looked up under the empty name. Without it nothing is built and null is
        // returned.
        if (context.TryGetSource(string.Empty, out var ctx))
        {
            try
            {
                return await CustomCommonLinqLegacyStringMapperExtensions
                    .ConvertLegacyExpression(context, ctx, v.Value)
                    .BuildExpressionAsync(context, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // If the string converter throws, the legacy builder is used, but only when the
                // source is a ParameterExpression. It is exposed to the legacy builder as "x"; for
                // any other source type, the converter's exception is thrown on.
                if (ctx is ParameterExpression p)
                {
                    // The op "predicate_string", in any case, takes the condition path; every
                    // other accepted op is parsed as a formula.
                    if (v.Op.Equals("predicate_string", StringComparison.OrdinalIgnoreCase))
                    {
                        return context.Services.GetRequiredService<ILegacyExpressionsBuilderAsAService>()
                            .GetConditionExpressionFromString(
                                new Dictionary<string, ParameterExpression>() { { "x", p } }, v.Value);
                    }

                    return context.Services.GetRequiredService<ILegacyExpressionsBuilderAsAService>()
                        .GetFormulaExpressionFromString(
                            new Dictionary<string, ParameterExpression>() { { "x", p } }, v.Value);
                }

                throw;
            }
        }

        return null;
    }
}
