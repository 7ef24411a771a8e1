/*
 * Adapts IApplicationServiceProvider to IAppServiceProvider by forwarding each lookup to the
 * wrapped provider's GetService.
 */
using System;
using ELBELIA.Alta;
using DorneBex.Core;

namespace ELBELIA.Gnss.Plugin;

public class AppServiceProvider : IAppServiceProvider
{
    private readonly IApplicationServiceProvider _provider;

    public AppServiceProvider(IApplicationServiceProvider provider)
    {
        _provider = provider;
    }

    public T Get<T>() where T : class
    {
        // A null service casts to null, and a service of another type makes the cast throw.
        return (T)_provider.GetService(typeof(T));
    }

    public object Get(Type type)
    {
        return _provider.GetService(type);
    }
}
