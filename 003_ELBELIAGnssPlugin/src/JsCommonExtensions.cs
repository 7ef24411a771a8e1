/*
 * Extension method that wraps an IApplicationServiceProvider in a new AppServiceProvider adapter
 * on each call.
 */
using ELBELIA.Alta;
using DorneBex.Core;

namespace ELBELIA.Gnss.Plugin;

public static class JsCommonExtensions
{
    public static IAppServiceProvider ToAppServiceProvider(this IApplicationServiceProvider provider)
    {
        return new AppServiceProvider(provider);
    }
}
