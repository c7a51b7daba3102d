/*
 * Builds a comparison expression from a custom "any" rule whose packed value is a FilterRule.
 * CanBuildExpression selects this builder by its Op, and BuildExpressionAsync unpacks the rule,
 * builds a left operand and an optional right operand through the same context, then hands both to
 * the legacy builder's MakeComparison together with the rule's operator and value.
 */
using System.Linq.Expressions;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.Contracts;
using BuildingBlocks.CommonLinq.Core.Services;
using BuildingBlocks.CommonLinq.Legacy;
using Microsoft.Extensions.DependencyInjection;

namespace BuildingBlocks.CommonLinq.Custom.BuilderServices.CustomRuleAnyServices;

internal class CommonLinqFilterRuleExpressionBuilderService : AbstractCommonLinqExpressionBuilderService<IHasCommonLinqExpressionCustomRuleAny>, ICommonLinqExpressionCustomRuleAnyBuilderService
{
    public override async Task<Expression> BuildExpressionAsync(ICommonLinqExpressionBuilderContext context, IHasCommonLinqExpressionCustomRuleAny args, CancellationToken cancellationToken)
    {
        // A matching Op does not guarantee the payload unpacks as a FilterRule, so the type is
        // checked again here.
        if (args.Value.TryUnpackMessage<FilterRule>(out var filterRule))
        {
            var ex1 = new CommonLinqExpression
            {
                ExprParam = filterRule.Field
            };

            // A non-empty FieldExpression replaces the plain field parameter entirely, so Field is
            // then ignored.
            if (!string.IsNullOrEmpty(filterRule.FieldExpression))
            {
                ex1 = new CommonLinqExpression
                {
                    ExprCustomRule = new CommonLinqExpressionCustomRuleV1
                    {
                        Op = "legacy_string",
                        Value = filterRule.FieldExpression
                    }
                };
            }

            var left = await ex1.BuildExpressionAsync(context, cancellationToken).ConfigureAwait(false);

            Expression? right = null;

            // The value expression is optional. Without one, right stays null, and the packed
            // Value is passed to MakeComparison either way.
            if (string.IsNullOrEmpty(filterRule.ValueExpression) is false)
            {
                var ex2 = new CommonLinqExpression
                {
                    ExprCustomRule = new CommonLinqExpressionCustomRuleV1
                    {
                        Op = "legacy_string",
                        Value = filterRule.ValueExpression
                    }
                };

                right = await ex2.BuildExpressionAsync(context, cancellationToken).ConfigureAwait(false);
            }

            // GetRequiredService throws if no legacy builder is registered in the context's
            // services.
            return context.Services.GetRequiredService<ILegacyExpressionsBuilderAsAService>().MakeComparison(left, filterRule.Operator, filterRule.Value, right);

        }

        // Reached whenever the packed value is not a FilterRule.
        throw new NotSupportedException();
    }

    public override bool CanBuildExpression(ICommonLinqExpressionBuilderContext context, IHasCommonLinqExpressionCustomRuleAny args)
    {
        // The match ignores case, so "filterrule" selects this builder too.
        return args.Op.Equals("FilterRule", StringComparison.OrdinalIgnoreCase);
    }
}
