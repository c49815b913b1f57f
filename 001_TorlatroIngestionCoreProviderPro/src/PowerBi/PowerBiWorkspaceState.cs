namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi
{
	/// <summary>
	/// The two workspace state names, returned as fixed string literals.
	/// </summary>
	public static class PowerBiWorkspaceState
	{
		public static string Active => "Active";
		public static string Deleted => "Deleted";
	}
}
