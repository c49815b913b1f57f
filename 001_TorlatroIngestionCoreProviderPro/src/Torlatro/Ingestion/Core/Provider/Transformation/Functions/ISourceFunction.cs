/*
 * Maps one input string to one output string.
 */
namespace Torlatro.Ingestion.Core.Provider.Transformation.Functions;

public interface ISourceFunction
{
    string Handle(string input);
}
