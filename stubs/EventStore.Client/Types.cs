// Replacement for the EventStore.Client package: the value types this product uses with the in-process store.
namespace EventStore.Client;

public readonly struct Uuid : IEquatable<Uuid>
{
    private readonly Guid _value;

    private Uuid(Guid value) => _value = value;

    public static readonly Uuid Empty = new(Guid.Empty);

    public static Uuid NewUuid() => new(Guid.NewGuid());

    public bool Equals(Uuid other) => _value.Equals(other._value);

    public override bool Equals(object? obj) => obj is Uuid other && Equals(other);

    public override int GetHashCode() => _value.GetHashCode();

    public override string ToString() => _value.ToString();
}

/// <summary>
/// 0-based number of an event in its stream; End stands for the last event.
/// </summary>
public readonly record struct StreamPosition
{
    private readonly ulong _value;

    public StreamPosition(ulong value) => _value = value;

    public static readonly StreamPosition Start = new(0);

    public static readonly StreamPosition End = new(ulong.MaxValue);

    public static StreamPosition FromInt64(long value) =>
        value < 0 ? throw new ArgumentOutOfRangeException(nameof(value)) : new((ulong)value);

    public long ToInt64() => _value == ulong.MaxValue ? -1 : (long)_value;

    public ulong ToUInt64() => _value;

    public static implicit operator ulong(StreamPosition position) => position._value;

    public override string ToString() => _value.ToString();
}

public readonly record struct StreamRevision(ulong Value)
{
    public ulong ToUInt64() => Value;
}

public readonly struct Position
{
    public static readonly Position Start = default;
}

public enum Direction
{
    Forwards,
    Backwards
}

public enum ReadState
{
    StreamNotFound,
    Ok
}

public enum StreamState
{
    Any,
    StreamExists
}

/// <summary>
/// Where a stream subscription starts: at the first event, or after (not at) a given one.
/// </summary>
public sealed class FromStream
{
    private FromStream(StreamPosition? after) => AfterPosition = after;

    internal StreamPosition? AfterPosition { get; }

    public static readonly FromStream Start = new(null);

    public static FromStream After(StreamPosition position) => new(position);
}

public sealed class UserCredentials
{
    public UserCredentials(string password) => Password = password;

    public string? Password { get; }
}

public sealed class EventStoreClientOperationOptions;

public sealed class StreamAcl;

public interface IWriteResult
{
    StreamRevision NextExpectedStreamRevision { get; }
}

internal sealed record WriteResult(StreamRevision NextExpectedStreamRevision) : IWriteResult;
