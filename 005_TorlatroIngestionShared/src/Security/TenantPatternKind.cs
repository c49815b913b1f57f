using System.Net.Sockets;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Common;
namespace Torlatro.Ingestion.Shared.Security;
/// <summary>
/// There are no explicit values, so Regex is 0 and an unset kind reads as Regex.
/// </summary>
public enum TenantPatternKind { Regex, SqlLike, Glob }
