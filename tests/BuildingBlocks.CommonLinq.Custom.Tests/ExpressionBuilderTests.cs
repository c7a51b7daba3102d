/*
 * Checks the builders registered by AddCustomCommonLinqExpression against five sample Items. It
 * covers mapping FilterRuleSet messages to rule sets, converting legacy strings into expression
 * trees, building packed FilterRule and FilterRuleSet rules and string rules into predicates and
 * formulas, and the error paths. One service provider is built once and shared by every test.
 * Filter builds a predicate over the parameter X, compiles it and returns the matching Items in
 * order.
 */
using System.Linq.Expressions;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.CommonLinq.Contracts;
using BuildingBlocks.CommonLinq.Core.Services;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace BuildingBlocks.CommonLinq.Custom.Tests;

public class ExpressionBuilderTests
{
    public record Item(decimal Price, int Quantity);

    /// <summary>
    /// Price * Quantity for these Items is 10, 90, 250, 20 and 160, and the assertions below rely
    /// on those products.
    /// </summary>
    private static readonly Item[] Items = [new(10m, 1), new(30m, 3), new(50m, 5), new(5m, 4), new(40m, 4)];
    private static readonly ParameterExpression X = Expression.Parameter(typeof(Item), "x");
    /// <summary>
    /// The static field is set up after Items and X because it comes later in the class, and every
    /// test reuses the same provider.
    /// </summary>
    private static readonly IServiceProvider Services = CreateServices();

    private static IServiceProvider CreateServices()
    {
        var builder = Host.CreateApplicationBuilder();
        builder.AddCustomCommonLinqExpression();
        return builder.Services.BuildServiceProvider();
    }

    private static Task<Expression> Build(CommonLinqExpression expression, Expression? source = null) =>
        expression.BuildExpressionAsync(new CommonLinqExpressionBuilderContext(Services, source), CancellationToken.None);

    /// <summary>
    /// X is both the build source and the lambda parameter, so member paths resolve against the
    /// item being tested.
    /// </summary>
    private static async Task<Item[]> Filter(CommonLinqExpression expression) =>
        Items.Where(Expression.Lambda<Func<Item, bool>>(await Build(expression, X), X).Compile()).ToArray();

    /// <summary>
    /// Type and Op are both set to the same name; the builders are then chosen by that op.
    /// </summary>
    private static CommonLinqExpression AnyRule(string op, IMessage message) =>
        new() { ExprCustomRuleAny = new CommonLinqExpressionCustomRuleAny { Type = op, Op = op, Value = CommonLinqWrappedAny.Pack(message) } };

    private static CommonLinqExpression CustomRule(string op, string value) =>
        new() { ExprCustomRule = new CommonLinqExpressionCustomRuleV1 { Op = op, Value = value } };

    private static FilterRulesValue Rule(string field, string op, string value) =>
        new() { Rule = new FilterRule { Field = field, Operator = op, Value = value } };

    // Quantity > 2 and (Price >= 40 or Quantity == 3)
    private static FilterRuleSet NestedSet() => new()
    {
        Condition = "and",
        Rules =
        {
            Rule("Quantity", ">", "2"),
            new FilterRulesValue { RuleSet = new FilterRuleSet { Condition = "OR", Rules = { Rule("Price", ">=", "40"), Rule("Quantity", "==", "3") } } }
        }
    };

    [Fact]
    public void FilterRuleSetMapsToRuleSetOfPackedRules()
    {
        // The nested set is expected to map to an "and" rule set whose first rule is a packed
        // FilterRule and whose second rule is the inner "OR" set, with the case of the op kept.
        var mapped = NestedSet().MapToCommonLinqExpression<Item>();

        Assert.Equal("and", mapped.ExprRuleSet.Op);
        Assert.Equal("FilterRule", mapped.ExprRuleSet.Rules[0].ExprCustomRuleAny.Op);
        Assert.True(mapped.ExprRuleSet.Rules[0].ExprCustomRuleAny.Value.TryUnpackMessage<FilterRule>(out var rule));
        Assert.Equal("Quantity", rule.Field);
        Assert.Equal("OR", mapped.ExprRuleSet.Rules[1].ExprRuleSet.Op);
        // Mapping by the generic type and mapping by the parameter expression must give messages
        // that compare equal under protobuf value equality.
        Assert.Equal(mapped, NestedSet().MapToCommonLinqExpressionByExpression(X));

        var set = NestedSet();
        set.IsNot = true;
        var negated = set.MapToCommonLinqExpression<Item>();
        // IsNot wraps the same mapped set in a "!" rule instead of changing its ops.
        Assert.Equal("!", negated.ExprRule.Op);
        Assert.Equal(mapped, negated.ExprRule.Rule);
    }

    [Fact]
    public void LegacyStringConvertsToRuleSets()
    {
        var context = new CommonLinqExpressionBuilderContext(Services, X);
        // Brackets become nested rule sets, giving "*" over [Price, "-" over [Quantity, 1]], with
        // 1 as an Int32 leaf.
        var converted = CustomCommonLinqLegacyStringMapperExtensions.ConvertLegacyExpression(context, X, "Price * (Quantity - 1)");

        Assert.Equal("*", converted.ExprRuleSet.Op);
        Assert.Equal("Price", converted.ExprRuleSet.Rules[0].ExprParam);
        var inner = converted.ExprRuleSet.Rules[1].ExprRuleSet;
        Assert.Equal("-", inner.Op);
        Assert.Equal("Quantity", inner.Rules[0].ExprParam);
        Assert.Equal(1, inner.Rules[1].ExprInt32);

        var quoted = CustomCommonLinqLegacyStringMapperExtensions.ConvertLegacyExpression(context, X, "Name == 'Bob'").ExprRuleSet;
        Assert.Equal("==", quoted.Op);
        Assert.Equal("Name", quoted.Rules[0].ExprParam);
        Assert.Equal("Bob", quoted.Rules[1].ExprString);
        // A one-character single-quoted literal becomes ExprChar, while 'Bob' above becomes
        // ExprString.
        Assert.Equal("a", CustomCommonLinqLegacyStringMapperExtensions.ConvertLegacyExpression(context, X, "'a'").ExprChar);
        // An unclosed quote is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => CustomCommonLinqLegacyStringMapperExtensions.ConvertLegacyExpression(context, X, "Name == 'Bob"));

        // "&&" joins the comparisons, "-1" after an operand subtracts, and an apostrophe in a double-quoted string is text.
        var joined = CustomCommonLinqLegacyStringMapperExtensions.ConvertLegacyExpression(context, X, "Price > 20 && Quantity -1 > 0").ExprRuleSet;
        Assert.Equal("&&", joined.Op);
        // "&&" is the outer op, its second rule is the ">" set, and that set's left side is the
        // "-" set for Quantity minus 1.
        Assert.Equal("-", joined.Rules[1].ExprRuleSet.Rules[0].ExprRuleSet.Op);
        var apostrophe = CustomCommonLinqLegacyStringMapperExtensions.ConvertLegacyExpression(context, X, "Name == \"O'Brien\"");
        Assert.Equal("O'Brien", apostrophe.ExprRuleSet.Rules[1].ExprString);
    }

    [Fact]
    public async Task FilterRuleSetRuleBuildsPredicate()
    {
        // Items[1] (30, 3) passes through Quantity == 3, while Items[2] (50, 5) and Items[4] (40,
        // 4) pass through Price >= 40. Items[3] (5, 4) fails both inner tests, and Items[0] fails
        // Quantity > 2.
        Assert.Equal([Items[1], Items[2], Items[4]], await Filter(AnyRule("FilterRuleSet", NestedSet())));

        var negated = NestedSet();
        negated.IsNot = true;
        // Negation gives exactly the complement of the set above.
        Assert.Equal([Items[0], Items[3]], await Filter(AnyRule("FilterRuleSet", negated)));
    }

    [Fact]
    public async Task FilterRuleBuildsComparisonOfFieldExpression()
    {
        var rule = new FilterRule { Field = "Ignored", FieldExpression = "Price * Quantity", Operator = ">", Value = "100" };
        // FieldExpression is used and Field is ignored: products 250 and 160 exceed 100.
        Assert.Equal([Items[2], Items[4]], await Filter(AnyRule("FilterRule", rule)));

        // Price * Quantity > Quantity * 30 holds where Price > 30; the int side widens to decimal.
        rule.Value = "";
        rule.ValueExpression = "Quantity * 30";
        // The lowercase op "filterrule" still selects the same builder, and the empty Value gives
        // way to ValueExpression.
        Assert.Equal([Items[2], Items[4]], await Filter(AnyRule("filterrule", rule)));
    }

    [Fact]
    public async Task LegacyStringRulesBuildFormulasAndPredicates()
    {
        var formula = Expression.Lambda<Func<Item, decimal>>(await Build(CustomRule("formula_string", "Price * Quantity"), X), X).Compile();
        Assert.Equal([10m, 90m, 250m, 20m, 160m], Items.Select(formula));
        // A group beside a group that holds a group keeps its brackets, and "+" after "-" adds to the difference.
        var grouped = Expression.Lambda<Func<Item, decimal>>(await Build(CustomRule("formula_string", "(Price + 1) * ((Quantity + 1) + 2) - 10 + 5"), X), X).Compile();
        // For Items[0] the formula is (10 + 1) * ((1 + 1) + 2) - 10 + 5, which is 44 - 10 + 5 =
        // 39.
        Assert.Equal(39m, grouped(Items[0]));

        // "x.Price" is no member path of the source, so the legacy builder parses the predicate.
        Assert.Equal([Items[2], Items[4]], await Filter(CustomRule("predicate_string", "x.Price * x.Quantity > 100")));

        // Without a source, "legacy_string" is expected to build to null rather than throw.
        Assert.Null(await Build(CustomRule("legacy_string", "Price * Quantity")));
    }

    [Fact]
    public async Task ErrorPathsThrow()
    {
        // A FilterRule op carrying a packed FilterRuleSet is expected to end in
        // NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => Build(AnyRule("FilterRule", new FilterRuleSet()), X));
        // The same set that works with X fails when no source is given.
        await Assert.ThrowsAsync<NotSupportedException>(() => Build(AnyRule("FilterRuleSet", NestedSet())));
        var context = new CommonLinqExpressionBuilderContext(Services, X);
        // An unclosed bracket is rejected just as an unclosed quote is.
        Assert.Throws<ArgumentException>(() => CustomCommonLinqLegacyStringMapperExtensions.ConvertLegacyExpression(context, X, "Price * (Quantity - 1"));
    }
}
