namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

public interface ISetting<TSelf> where TSelf : ISetting<TSelf>
{
    /// <summary>
    /// The settings used when none are stored.
    /// </summary>
    static abstract TSelf Default { get; }
}
