namespace Torlatro.Ingestion.Communication.Core.Interfaces;

/// <summary>
///     Declared dispatch cost of a <see cref="IConcurrentEventHandler{TEvent}" /> invocation.
/// </summary>
public enum DispatchCost
{
    /// <summary>
    ///     Bounded light work.
    /// </summary>
    Light = 0,

    /// <summary>
    ///     Wide or sink work.
    /// </summary>
    Heavy = 1
}
