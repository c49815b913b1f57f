using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using Torlatro.Ingestion.Shared;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;


namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>
/// The status code and parsed JSON body of one Qlik REST call.
/// </summary>
internal sealed record QlikRestResponse(HttpStatusCode Status, JToken? Body);
