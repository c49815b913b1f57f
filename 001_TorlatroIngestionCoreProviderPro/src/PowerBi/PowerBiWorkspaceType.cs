namespace Torlatro.Ingestion.Core.Provider.Providers.PowerBi
{
	/// <summary>
	/// The two lower-case workspace type names, returned as fixed literals.
	/// </summary>
	public static class PowerBiWorkspaceType
	{
		public static string Standard => "standard";
		public static string Premium => "premium";
	}
}
