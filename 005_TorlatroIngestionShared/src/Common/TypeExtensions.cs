using System.Reflection;
namespace Torlatro.Ingestion.Shared.Common;
internal static class TypeExtensions
{
    /// <summary>
    ///     Returns the values of the public static fields of the type whose field type is assignable to the type
    /// </summary>
    /// <param name="type">Type which fields should be taken</param>
    /// <typeparam name="TFieldType">Type of field</typeparam>
    /// <returns>List with values of the matching fields</returns>
    public static List<TFieldType> GetFieldsOfType<TFieldType>(this Type type)
    {
        // FlattenHierarchy also returns inherited static fields. A field is kept only when its
        // declared type is this type or derives from it, so base-typed fields are skipped.
        return type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)
            .Where((FieldInfo p) => type.IsAssignableFrom(p.FieldType)).Select((FieldInfo pi) => (TFieldType)pi.GetValue(null)).ToList();
    }
}
