/*
 * Carries a single nullable Id string and no other members.
 */
namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi.Model
{
	public sealed class WorkspaceScan
	{
		public string? Id { get; set; }
	}
}
