/*
 * Status code with an optional message; only exactly 200 counts as success, so 201 or 204 do not.
 */
using System.Net;

namespace Torlatro.Ingestion.Core.Infrastructure;

public record ResultVm(int Status, string? Message = null)
{
    public ResultVm(HttpStatusCode code, string message) : this((int)code, message)
    {
        
    }

    public bool IsSuccess => Status == 200;

    public static ResultVm Ok { get; } = new(Status: 200);
}
