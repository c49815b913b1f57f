using System.Reflection;

namespace Torlatro.Ingestion.Core.Tests;

/// <summary>
/// An interface stand-in answering the named members from delegates; any other call throws.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    private Dictionary<string, Func<object?[], object?>> _answers = [];

    public static T Of(params (string Member, Func<object?[], object?> Answer)[] answers)
    {
        var proxy = Create<T, Fake<T>>();
        ((Fake<T>)(object)proxy)._answers = answers.ToDictionary(x => x.Member, x => x.Answer);
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
        _answers.TryGetValue(targetMethod!.Name, out var answer)
            ? answer(args ?? [])
            : throw new NotSupportedException(targetMethod.Name);
}
