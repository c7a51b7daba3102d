/*
 * Converts a FilterRuleSet tree into a CommonLinqExpression tree. Each nested set becomes a nested
 * rule set with the same condition. Each leaf rule is packed into a custom "FilterRule" any-rule
 * that another builder handles. MapToCommonLinqExpressionByExpression picks the generic entity
 * type at run time from an expression's type.
 */
using System.Linq.Expressions;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonLinq.Contracts;

namespace BuildingBlocks.CommonLinq.Custom;

public static class CustomCommonLinqFiltersExtensions
{
    public static CommonLinqExpression MapToCommonLinqExpressionByExpression(this FilterRuleSet filters, Expression currentExpression)
    {
        // MakeGenericMethod throws if currentExpression.Type is not a reference type, because of
        // the class constraint.
        return (CommonLinqExpression)typeof(CustomCommonLinqFiltersExtensions).GetMethod(nameof(MapToCommonLinqExpression))
            !.MakeGenericMethod(currentExpression.Type)
            .Invoke(null, [
                filters
            ]);
    }

    public static CommonLinqExpression MapToCommonLinqExpression<TEntity>(this FilterRuleSet filters)
        where TEntity : class
    {
        var outExpr = new CommonLinqExpression
        {
            ExprRuleSet = new CommonLinqExpressionRuleSet
            {
                Op = filters.Condition
            }
        };
        var currRoot = outExpr.ExprRuleSet;
        foreach (var filter in filters.Rules)
        {
            // Only the RuleSet case recurses, and any other case, an unset value included, is
            // packed as a leaf rule.
            if (filter.ValueCase == FilterRulesValue.ValueOneofCase.RuleSet)
            {
                currRoot.Rules.Add(MapToCommonLinqExpression<TEntity>(filter.RuleSet));
            }
            else
            {
                var rule = new CommonLinqExpression
                {
                    ExprCustomRuleAny = new CommonLinqExpressionCustomRuleAny
                    {
                        Type = "FilterRule", Op = "FilterRule", Value = CommonLinqWrappedAny.Pack(filter.Rule)
                    }
                };
                currRoot.Rules.Add(rule);
            }
        }

        // A null IsNot counts as false, so the set is returned as it is; when it is true, the
        // whole set is wrapped in a "!" rule.
        if (!filters.IsNot.GetValueOrDefault())
            return outExpr;

        var notExpr = new CommonLinqExpression
        {
            ExprRule = new CommonLinqExpressionRule { Op = "!", Rule = outExpr }
        };
        return notExpr;
    }
}
