/*
 * Rewrites a query string, reading values through the supplied TransformationValueReader.
 */
using System.Text.Json;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Transformation;

public interface IQueryTransformation
{
     string Handle(string query, TransformationValueReader valueReader);
}
