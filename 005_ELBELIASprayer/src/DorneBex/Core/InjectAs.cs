/*
 * Internal enum naming three injection modes: Transient, Singleton and ForwardSingleton.
 */
namespace DorneBex.Core
{
    enum InjectAs { Transient, Singleton, ForwardSingleton }
}
