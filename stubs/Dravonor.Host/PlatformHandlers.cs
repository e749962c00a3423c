// Stands in for the MAUI platform's handlers and MauiContext (on Windows: WindowHandler, PageHandler,
// NavigationViewHandler and the services the WinUI head adds). A handler makes an element "platform
// enabled", so navigation completes and OnAppearing runs; no native view exists behind it.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Handlers;

namespace Dravonor.Headless;

sealed class PlatformServices(IServiceProvider app, IReadOnlyDictionary<string, object> keyed, Action<IElement> attach)
    : IServiceProvider, IKeyedServiceProvider
{
    /// <summary>Gives an element a stand-in handler, as the platform does for each page it shows.</summary>
    public void Attach(IElement element) => attach(element);
    public object? GetService(Type serviceType) => serviceType == typeof(PlatformServices) ? this : app.GetService(serviceType);
    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        serviceKey is string key && keyed.TryGetValue(key, out var value) && serviceType.IsInstanceOfType(value) ? value
        : (app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);
    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} under {serviceKey}.");
}

sealed class ElementStandIn() : ElementHandler<IElement, object>(ElementMapper)
{
    protected override object CreatePlatformElement() => new();
}

sealed class ViewStandIn() : ViewHandler<IView, object>(ViewMapper)
{
    protected override object CreatePlatformView() => new();
}

sealed class NavigationStandIn() : ViewHandler<IStackNavigationView, object>(ViewMapper, Commands)
{
    private static readonly CommandMapper<IStackNavigationView, NavigationStandIn> Commands = new(ViewCommandMapper)
    {
        [nameof(IStackNavigation.RequestNavigation)] = (handler, view, request) =>
        {
            // The pages of the new stack get handlers before the navigation is reported done.
            var stack = ((NavigationRequest)request!).NavigationStack;
            foreach (var page in stack) handler.MauiContext!.Services.GetRequiredService<PlatformServices>().Attach(page);
            view.NavigationFinished(stack);
        }
    };

    protected override object CreatePlatformView() => new();
}
