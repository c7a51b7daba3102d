/*
 * Turns a custom "any" rule whose op is "FilterRuleSet" into a LINQ expression. CanBuildExpression
 * matches that op case-insensitively. BuildExpressionAsync unpacks the wrapped FilterRuleSet, maps
 * it to a CommonLinqExpression against the context's default source, and has that expression built
 * with the same context.
 */
using System.Linq.Expressions;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.Contracts;
using BuildingBlocks.CommonLinq.Core.Services;

namespace BuildingBlocks.CommonLinq.Custom.BuilderServices.CustomRuleAnyServices;

internal class CommonLinqFilterRuleSetExpressionBuilderService : AbstractCommonLinqExpressionBuilderService<IHasCommonLinqExpressionCustomRuleAny>, ICommonLinqExpressionCustomRuleAnyBuilderService
{
    public override async Task<Expression> BuildExpressionAsync(ICommonLinqExpressionBuilderContext context,
        IHasCommonLinqExpressionCustomRuleAny args,
        CancellationToken cancellationToken)
    {
        // A message that unpacks to null is handled the same as one that fails to unpack.
        if (args.Value.TryUnpackMessage<FilterRuleSet>(out var wrapped) && wrapped != null)
        {
            // The source under the empty key supplies the type that the mapping uses as its entity
            // type.
            if (context.TryGetSource(string.Empty, out var ctx))
            {
                return await wrapped.MapToCommonLinqExpressionByExpression(ctx)
                    .BuildExpressionAsync(context, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // A failed unpack or a missing source ends in this exception, never in a null result.
        throw new NotSupportedException("The FilterRuleSet expression could not be built.");
    }

    public override bool CanBuildExpression(ICommonLinqExpressionBuilderContext context, IHasCommonLinqExpressionCustomRuleAny args)
    {
        return args.Op.Equals("FilterRuleSet", StringComparison.OrdinalIgnoreCase);
    }
}
