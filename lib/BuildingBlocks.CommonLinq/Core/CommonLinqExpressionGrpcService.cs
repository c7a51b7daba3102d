using BuildingBlocks.CommonLinq.Contracts;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace BuildingBlocks.CommonLinq.Core.Services;

/// <summary>
///     Serves BuildExpression: builds the expression it is sent, without a source, and answers its text.
/// </summary>
public class CommonLinqExpressionGrpcService : CommonLinqExpressionService.CommonLinqExpressionServiceBase
{
    /// <inheritdoc />
    public override async Task<StringValue> BuildExpression(CommonLinqExpression request, ServerCallContext context)
    {
        var builderContext = new CommonLinqExpressionBuilderContext(context.GetHttpContext().RequestServices);
        var expression = await request.BuildExpressionAsync(builderContext, context.CancellationToken).ConfigureAwait(false);
        return new StringValue { Value = expression?.ToString() ?? string.Empty };
    }
}
