using System.Reflection;
using BuildingBlocks.CommonLinq.Abstractions;
using BuildingBlocks.CommonLinq.Custom.BuilderServices.CustomRuleAnyServices;
using BuildingBlocks.CommonLinq.Custom.BuilderServices.CustomRuleServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BuildingBlocks.CommonLinq.Custom;

/// <summary>
///     Provides extension methods for registering and using BuildingBlocks.CommonLinq services in a host application.
/// </summary>
public static class CustomCommonLinqDIExtensions
{
    /// <summary>
    ///     Registers the custom BuildingBlocks.CommonLinq expression builder services and the default expression services with the host application builder.
    /// </summary>
    /// <param name="builder">The host application builder to extend.</param>
    /// <param name="assemblies">An optional array of assemblies; not used.</param>
    /// <returns>The same <see cref="IHostApplicationBuilder" /> instance to allow method chaining.</returns>
    public static IHostApplicationBuilder AddCustomCommonLinqExpression(this IHostApplicationBuilder builder, params Assembly[] assemblies)
    {
        // Transient registrations give each resolve a new builder instance.
        builder.Services.AddTransient<ICommonLinqExpressionCustomRuleBuilder, CommonLinqLegacyStringExpressionBuilderService>();
        // Both any-builders share one interface. Resolving IEnumerable returns both; a single
        // resolve returns the last one registered.
        builder.Services.AddTransient<ICommonLinqExpressionCustomRuleAnyBuilderService, CommonLinqFilterRuleExpressionBuilderService>();
        builder.Services.AddTransient<ICommonLinqExpressionCustomRuleAnyBuilderService, CommonLinqFilterRuleSetExpressionBuilderService>();

        // The default services are added after the custom builders. The assemblies argument is not
        // passed on.
        BuildingBlocks.CommonLinq.DependencyInjection.BuildingBlocksCommonLinqDependencyInjection.AddDefaultCommonLinqExpression(builder);

        return builder;
    }

    /// <summary>
    ///     Applies the default BuildingBlocks.CommonLinq expression setup to the application.
    /// </summary>
    /// <param name="app">The <see cref="IApplicationBuilder" /> to configure.</param>
    /// <param name="assemblies">An optional list of assemblies; not used.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static async Task UseCustomCommonLinqExpressionAsync(this IApplicationBuilder app, params Assembly[] assemblies)
    {
        await BuildingBlocks.CommonLinq.DependencyInjection.BuildingBlocksCommonLinqDependencyInjection.UseDefaultCommonLinqExpressionAsync(app)
            .ConfigureAwait(false);
    }

    /// <summary>
    ///     Maps the default BuildingBlocks.CommonLinq expression gRPC services.
    /// </summary>
    /// <param name="app">The <see cref="IEndpointRouteBuilder" /> to configure.</param>
    /// <returns>The same <see cref="IEndpointRouteBuilder" /> instance, for chaining purposes.</returns>
    public static IEndpointRouteBuilder MapCustomCommonLinqExpressionGrpcServices(this IEndpointRouteBuilder app)
    {
        BuildingBlocks.CommonLinq.DependencyInjection.BuildingBlocksCommonLinqDependencyInjection.MapDefaultCommonLinqExpressionGrpcServices(app);
        return app;
    }
}
