namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Two copies of a provider on either end of a boundary - this activation probe and the EOS
///     Scala provider it talks to - must agree on what every field of the boundary means. A field
///     one of them ignores, cannot know about or knows about in another way is the mismatch the
///     version handshake exists to refuse before a cycle starts, not a natural fault the run
///     would only find as the eventual unexplained failure
/// </summary>
public static class ProviderVersionCheck
{
    /// <summary>The handshake's outcome for a Version token the other side wrote, or did not write</summary>
    /// <param name="providerKey">
    ///     Provider whose reported version the token names. The constant resolved from it is THIS
    ///     side's copy, so a token naming another provider meets a value that never describes the
    ///     other one
    /// </param>
    /// <param name="otherVersion">
    ///     The token it was sent; null when the other side did not send any
    /// </param>
    public static ProviderVersionCompatibility Evaluate(string providerKey, string? otherVersion)
    {
        // A missing or empty token is skipped rather than refused, so a peer that sends no version
        // still activates.
        if (string.IsNullOrEmpty(otherVersion))
        {
            return ProviderVersionCompatibility.SKIPPED;
        }

        // An unknown provider key yields null and is skipped as well; only two versions that are
        // both known can give MISMATCH.
        var ownVersion = ProviderVersions.GetVersion(providerKey);
        if (ownVersion == null)
        {
            return ProviderVersionCompatibility.SKIPPED;
        }

        // Case-insensitive and exact otherwise, so "1.0.0" and "1.0" count as a mismatch.
        return string.Equals(ownVersion, otherVersion, StringComparison.OrdinalIgnoreCase)
            ? ProviderVersionCompatibility.COMPATIBLE
            : ProviderVersionCompatibility.MISMATCH;
    }
}
