/*
 * Starts the full host on an in-memory test server, calls BuildExpression over gRPC and checks the
 * text that comes back. The client channel sends its calls through the test server's handler, so
 * no socket or port is used.
 */
using BuildingBlocks.CommonLinq.Contracts;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Xunit;

namespace BuildingBlocks.CommonLinq.Custom.Tests;

public class HostTests
{
    [Fact]
    public async Task HostServesBuildExpression()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.AddCustomCommonLinqExpression();
        await using var app = builder.Build();
        await app.UseCustomCommonLinqExpressionAsync();
        app.MapCustomCommonLinqExpressionGrpcServices();
        // The host has to be started before GetTestServer can hand out a working handler.
        await app.StartAsync();

        var server = app.GetTestServer();
        using var channel = GrpcChannel.ForAddress(server.BaseAddress, new GrpcChannelOptions { HttpHandler = server.CreateHandler() });
        var sum = new CommonLinqExpression { ExprRuleSet = new CommonLinqExpressionRuleSet { Op = "+", Rules = { new CommonLinqExpression { ExprInt32 = 1 }, new CommonLinqExpression { ExprInt32 = 2 } } } };

        var answer = await new CommonLinqExpressionService.CommonLinqExpressionServiceClient(channel).BuildExpressionAsync(sum);

        // The service builds without a source and returns ToString of the tree, and Add over two
        // int constants prints "(1 + 2)".
        Assert.Equal("(1 + 2)", answer.Value);
    }
}
