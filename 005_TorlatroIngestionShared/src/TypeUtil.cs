/*
 * Scans assemblies already loaded in the current AppDomain for types assignable to desiredType,
 * leaving out interfaces and open generic definitions.
 */
using System.Reflection;

namespace Torlatro.Ingestion.Shared;

public static class TypeUtil {
	public static IEnumerable<Type> TypesImplementingInterface(Type desiredType) =>
		AppDomain.CurrentDomain.GetAssemblies()
			.SelectMany(assembly => {
				// When an assembly only partly loads, its loaded types are kept; the null slots
				// are removed by the filter below.
				try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types; }
			})
			.Where(x => x != null)
			.Select(x => x!)
			.Where(desiredType.IsAssignableFrom)
			.Where(x => !x.IsInterface)
			.Where(x => !x.IsGenericTypeDefinition)
			.ToList();
}
