// Stand-in for the Pulumi package's input and output types. Values here are known when the program
// runs, so an output holds its value and Apply maps it at once.
namespace Pulumi;

internal interface IResolvable
{
    object? Resolve();
}

public sealed class Output<T> : IResolvable
{
    internal T Value { get; }

    internal Output(T value) => Value = value;

    public Output<U> Apply<U>(Func<T, U> func) => new(func(Value));

    object? IResolvable.Resolve() => Value;
}

public sealed class Input<T> : IResolvable
{
    internal T Value { get; }

    private Input(T value) => Value = value;

    public static implicit operator Input<T>(T value) => new(value);

    public static implicit operator Input<T>(Output<T> output) => new(output.Value);

    object? IResolvable.Resolve() => Value;
}

public sealed class InputList<T> : List<Input<T>>
{
    public void Add(params Input<T>[] values) => AddRange(values);

    public static implicit operator InputList<T>(T[] values)
    {
        var list = new InputList<T>();
        foreach (var value in values)
        {
            list.Add(value);
        }
        return list;
    }
}

public sealed class InputMap<T> : Dictionary<string, Input<T>>
{
}

/// <summary>The API's name for a property, where it is not the property's name in camel case.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class InputAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
