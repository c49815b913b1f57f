/*
 * Declares running a procedure definition either without a result or as a scalar.
 */
namespace Torlatro.Ingestion.Core.Services;

public interface IStoredProcedureService
{
    Task ExecuteNonQueryAsync<T>(T procedureDefinition);
    Task<TResult> ExecuteScalar<T, TResult>(T procedureDefinition);
}
