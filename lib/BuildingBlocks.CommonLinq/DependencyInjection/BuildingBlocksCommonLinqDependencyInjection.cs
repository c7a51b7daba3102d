using BuildingBlocks.CommonLinq.Core.Services;
using BuildingBlocks.CommonLinq.Legacy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BuildingBlocks.CommonLinq.DependencyInjection;

/// <summary>
///     Registers and maps the default BuildingBlocks.CommonLinq services.
/// </summary>
public static class BuildingBlocksCommonLinqDependencyInjection
{
    /// <summary>Registers the legacy expression builder and gRPC.</summary>
    public static IHostApplicationBuilder AddDefaultCommonLinqExpression(IHostApplicationBuilder builder)
    {
        builder.Services.AddTransient<ILegacyExpressionsBuilderAsAService, LegacyExpressionsBuilderAsAService>();
        builder.Services.AddGrpc();
        return builder;
    }

    /// <summary>Adds the routing that the mapped gRPC service needs.</summary>
    public static Task UseDefaultCommonLinqExpressionAsync(IApplicationBuilder app)
    {
        app.UseRouting();
        return Task.CompletedTask;
    }

    /// <summary>Maps <see cref="CommonLinqExpressionGrpcService" />.</summary>
    public static IEndpointRouteBuilder MapDefaultCommonLinqExpressionGrpcServices(IEndpointRouteBuilder app)
    {
        app.MapGrpcService<CommonLinqExpressionGrpcService>();
        return app;
    }
}
