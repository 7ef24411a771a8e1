namespace DorneBex.Core;

/// <summary>
///     How a service is registered for injection.
/// </summary>
internal enum InjectAs
{
    /// <summary>
    /// The numeric values are explicit so the meaning of each stored or compared value stays fixed
    /// if members are reordered.
    /// </summary>
    Transient = 0,
    Singleton = 1,
    ForwardSingleton = 2,
}
