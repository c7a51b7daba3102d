/*
 * Runs the library's gRPC host or, when given a filter argument, applies that filter to four
 * sample orders and prints the orders that match. With no arguments, or with a first argument that
 * starts with "--", the app serves requests. Otherwise a first argument that starts with '{' is
 * read as a FilterRuleSet in protobuf JSON, and any other text is sent as a "predicate_string"
 * rule. The filter is built against a parameter x of type Order and compiled into a Func. Any
 * failure prints its message and exits with 1.
 */
using System.Linq.Expressions;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonLinq.Contracts;
using BuildingBlocks.CommonLinq.Core.Services;
using BuildingBlocks.CommonLinq.Custom;
using Microsoft.AspNetCore.Server.Kestrel.Core;

// The host: the library's builders and its gRPC service, with HTTP/2 on plain http.
var builder = WebApplication.CreateBuilder(args);
// Limiting every endpoint to HTTP/2 lets gRPC run over cleartext without protocol negotiation, but
// HTTP/1.1 clients are then refused.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureEndpointDefaults(listen => listen.Protocols = HttpProtocols.Http2));
builder.AddCustomCommonLinqExpression();
var app = builder.Build();
await app.UseCustomCommonLinqExpressionAsync().ConfigureAwait(false);
app.MapCustomCommonLinqExpressionGrpcServices();

// Host switches such as "--urls" also start with "--", so they select server mode rather than
// being read as a filter.
if (args.Length == 0 || args[0].StartsWith("--"))
{
    await app.RunAsync().ConfigureAwait(false);
    return 0;
}

// A filter given: a FilterRuleSet in protobuf JSON, else a predicate string, applied to sample orders.
Order[] orders =
[
    new(1, "Ann", 12.50m, 1),
    new(2, "Bob", 30m, 3),
    new(3, "Cid", 8m, 5),
    new(4, "Dee", 45m, 4)
];
try
{
    // Only the first character is checked: "{...}" must parse as FilterRuleSet JSON, otherwise
    // ParseJson throws and the catch below reports it.
    var filter = args[0].StartsWith('{')
        ? new CommonLinqExpression
        {
            ExprCustomRuleAny = new CommonLinqExpressionCustomRuleAny
            {
                Type = "FilterRuleSet", Op = "FilterRuleSet", Value = CommonLinqWrappedAny.Pack(FilterRuleSet.Parser.ParseJson(args[0]))
            }
        }
        : new CommonLinqExpression { ExprCustomRule = new CommonLinqExpressionCustomRuleV1 { Op = "predicate_string", Value = args[0] } };
    // The scope supplies the builders' service provider for this one build and is disposed when
    // the try block ends.
    using var scope = app.Services.CreateScope();
    var order = Expression.Parameter(typeof(Order), "x");
    // The parameter becomes the context's unnamed source, so member paths such as "Price" resolve
    // to x.Price.
    var predicate = await filter.BuildExpressionAsync(new CommonLinqExpressionBuilderContext(scope.ServiceProvider, order)).ConfigureAwait(false);
    // Lambda throws if the built body is not bool, and that exception ends in the catch with exit
    // code 1.
    foreach (var match in orders.Where(Expression.Lambda<Func<Order, bool>>(predicate, order).Compile()))
        Console.WriteLine(match);
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

/// <summary>A sample order.</summary>
internal record Order(int Id, string Customer, decimal Price, int Quantity);
