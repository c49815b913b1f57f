/*
 * Adds an optional value to the result; building from a value sets status 200, while the error
 * constructors leave Value at its default.
 */
using System.Net;

namespace Torlatro.Ingestion.Core.Infrastructure;

public sealed record ResultVm<T>(int Status, string? Message = null) : ResultVm(Status, Message)
{
    public ResultVm(HttpStatusCode code, string message) : this((int)code, message)
    {
    }

    public ResultVm(T value) : this(Status: 200)
    {
        Value = value;
    }

    public T? Value { get; init; }
}
