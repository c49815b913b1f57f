using System.Text.Json;
using Torlatro.Ingestion.Core.Provider.Transformation.ReferentializeHandler.Provider;
using Torlatro.Ingestion.Core.Provider.Transformation.ReferentializeHandler.Provider.Compact;
using Torlatro.Ingestion.Core.Provider.Transformation.ReferentializeHandler.Provider.Reference;
using Torlatro.Ingestion.Core.Provider.Transformation.ReferentializeHandler.Resolver;
using Torlatro.Ingestion.Core.Shared.Constants;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Transformation;

public interface IQueryTransformation
{
     /// <summary>
     /// Rewrites query text using values from valueReader and returns the new text.
     /// </summary>
     string Handle(string query, TransformationValueReader valueReader);
}
