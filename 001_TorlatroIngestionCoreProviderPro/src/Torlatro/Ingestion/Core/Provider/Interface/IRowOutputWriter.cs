/*
 * Writes rows one at a time, with Close ending the output.
 */
namespace Torlatro.Ingestion.Core.Provider.Interface;

public interface IRowOutputWriter
{
    Task Write(object?[] row);

    Task Close();
}
