/*
 * Declares three named modes, implicitly numbered 0, 1 and 2 in declaration order.
 */
namespace DorneBex.Core
{
    internal enum InjectAs
    {
        Transient,
        Singleton,
        ForwardSingleton
    }
}
