namespace Torlatro.Ingestion.Shared.Security;

/// <summary>
/// Last-line path containment: every identifier or payload anchors under a per-extraction root.
/// Names taken from metadata are never joined to a path unchecked, so a name carrying separators or
/// `..` segments cannot escape the root.
/// </summary>
public static class PathContainment
{
    /// <summary>The substitution for an unusable path component, and the entire path when none is usable.</summary>
    private const char Placeholder = '_';
    private const string PlaceholderComponent = "_";
    private const string ParentSegment = "..";

    /// <summary>
    /// Replaces every character that can leave a path component — both separators (so Windows-style
    /// hostile content is caught on Linux too) plus <c>NUL</c> — with a placeholder; empty input and
    /// names made only of dots become the placeholder itself.
    /// </summary>
    public static string SanitizeComponent(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return PlaceholderComponent;
        }

        // Only separators and NUL are replaced, so `a/b` becomes `a_b` while `a..b` stays as it
        // is.
        string sanitized = new(value.Select(c => IsSeparatorOrNull(c) ? Placeholder : c).ToArray());
        // The dots test runs after substitution, so `...` still collapses to `_`.
        return IsAllDots(sanitized) ? PlaceholderComponent : sanitized;
    }

    /// <summary>
    /// Resolves a bare file name to its <see cref="Resolve"/>d path under <paramref name="root"/>.
    /// The name is checked BEFORE it becomes a path: empty, all-dots, rooted, and any name carrying a
    /// `/`, `\` or `\0` is rejected rather than reduced to a benign component. The final `Resolve`
    /// anchor is defence in depth.
    /// </summary>
    public static string ResolveFileName(string root, string fileName)
    {
        // IsNullOrEmpty must come first because IsRooted reads value[0].
        if (string.IsNullOrEmpty(fileName) || IsAllDots(fileName) || IsRooted(fileName)
            || fileName.AsSpan().IndexOfAny('/', '\\', '\0') >= 0)
        {
            throw Rejected(fileName, "it is not a bare file name");
        }

        return Resolve(root, fileName);
    }

    /// <summary>
    /// Resolves <paramref name="relativePath"/> to an absolute path that must remain under
    /// <paramref name="root"/>, or throws.
    /// </summary>
    /// <remarks>
    /// Refused outright: empty, rooted (including a drive letter) and carrying a <c>..</c> segment
    /// under either separator (strict; no sanitize-after). The resolved path is compared against the
    /// root's absolute path with a trailing separator, so a sibling whose name merely starts with the
    /// root's name (`/stage-evil` vs `/stage`) is rejected the same as `/stage/../etc`.
    /// </remarks>
    /// <exception cref="UnauthorizedAccessException">The path is rooted, carries a <c>..</c> segment, or resolves outside the root.</exception>
    public static string Resolve(string root, string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath))
        {
            throw Rejected(relativePath, "it is empty");
        }

        if (IsRooted(relativePath))
        {
            throw Rejected(relativePath, "it is rooted");
        }

        // Both separators become the platform's before the segment check, so `a\..\b` is caught on
        // Linux just as `a/../b` is.
        string normalized = relativePath
            .Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar);

        // Only an exact `..` segment is refused; `...` and `a..b` pass as ordinary names.
        if (HasParentSegment(normalized))
        {
            throw Rejected(relativePath, $"it contains a '{ParentSegment}' segment");
        }

        string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string candidate = Path.GetFullPath(Path.Combine(rootFull, normalized));
        // The trailing separator also refuses a path equal to the root itself, such as `.`, so
        // every accepted path names something inside the root.
        if (!candidate.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw Rejected(relativePath, $"it resolves outside '{rootFull}'");
        }

        return candidate;
    }

    private static bool IsSeparatorOrNull(char c) => c is '\0' or '/' or '\\';

    private static bool IsAllDots(string value) => value.All(c => c == '.');

    private static bool IsRooted(string value)
    {
        // Callers ensure the value is non-empty. A letter followed by a colon counts as rooted on
        // every platform, so `C:x` is refused on Linux too.
        return value[0] is '/' or '\\'
            || (value.Length >= 2 && value[1] == ':' && char.IsAsciiLetter(value[0]));
    }

    private static bool HasParentSegment(string normalizedPath)
    {
        return normalizedPath
            .Split(Path.DirectorySeparatorChar)
            .Any(segment => segment == ParentSegment);
    }

    private static UnauthorizedAccessException Rejected(string value, string reason)
    {
        return new UnauthorizedAccessException($"Path component '{value}' was rejected because {reason}.");
    }
}
