using BuildingBlocks.CommonLinq.Abstractions;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;

namespace BuildingBlocks.CommonLinq.Contracts;

public partial class CommonLinqWrappedAny
{
    /// <summary>
    ///     Wraps a message packed into an Any.
    /// </summary>
    public static CommonLinqWrappedAny Pack(IMessage message) => new() { Value = Any.Pack(message) };

    /// <summary>
    ///     Unpacks the wrapped message when it is of type <typeparamref name="T" />.
    /// </summary>
    public bool TryUnpackMessage<T>(out T message) where T : class, IMessage, new()
    {
        message = null!;
        return Value != null && Value.TryUnpack(out message);
    }
}

public partial class CommonLinqExpressionCustomRuleV1 : IHasCommonLinqExpressionCustomRule;

public partial class CommonLinqExpressionCustomRuleAny : IHasCommonLinqExpressionCustomRuleAny;
