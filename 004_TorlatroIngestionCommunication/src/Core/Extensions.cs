/*
 * Renders a type name in C# style without namespaces. For example, Dictionary`2 of String and
 * Int32 becomes "Dictionary<String,Int32>".
 */
using System;

namespace Torlatro.Ingestion.Communication.Core;

public static class Extensions
{
    public static string GetFriendlyName(this Type type)
    {
        var friendlyName = type.Name;

        if (!type.IsGenericType)
        {
            return friendlyName;
        }

        // The backtick starts the generic arity suffix, such as "`2", which is removed.
        var iBacktick = friendlyName.IndexOf('`');

        if (iBacktick > 0)
        {
            friendlyName = friendlyName.Remove(iBacktick);
        }

        friendlyName += "<";

        var typeParameters = type.GetGenericArguments();
        for (var i = 0; i < typeParameters.Length; ++i)
        {
            // Each argument is formatted recursively, so nested generics render as
            // List<List<Int32>>.
            var typeParamName = GetFriendlyName(typeParameters[i]);
            friendlyName += (i == 0 ? typeParamName : "," + typeParamName);
        }

        friendlyName += ">";

        return friendlyName;
    }
}
