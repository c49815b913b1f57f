/*
 * Declares exchanging a client assertion string for an authentication result.
 */
namespace Torlatro.Ingestion.Core.Authentication;

public interface IClientAssertionService
{
    Task<AuthResult> ExchangeAssertion(string clientAssertion);
}
