// Stand-in for MAUI's Android platform layer: gives the application, its window, its pages and its web views
// their handlers (no drawing: the stand-in phone's screen prints what each page shows), answers DisplayAlert
// through the window's services and ends the app on Application.Quit.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace StandIn.Maui;

public static class Renderer
{
    private static IMauiContext _context;

    public static void AttachApplication(IApplication application, IServiceProvider services)
    {
        _context = new MauiContext(new WindowServices(services));
        Attach((Element)application);
        var app = (Application)application;
        app.DescendantAdded += (_, e) => Attach(e.Element);
        app.ModalPushed += (_, e) => AttachTree(e.Modal);
    }

    public static void CreateWindow(IApplication application)
    {
        var window = (Window)application.CreateWindow(new ActivationState(_context));
        AttachTree(window);
    }

    private static void ShowPage(Page page)
    {
        var modal = page.Navigation.ModalStack.Contains(page);
        Phone.Show($"{(modal ? "modal" : "page")}: {page.GetType().Name}");
        foreach (var element in page.GetVisualTreeDescendants().OfType<VisualElement>().Where(e => e.IsVisible))
        {
            if (element is Label label)
            {
                Phone.Show($"  text: {label.Text}");
            }
            else if (element is Button button)
            {
                Phone.Show($"  button: [{button.Text}]");
            }
        }
    }

    private static void AttachTree(Element root)
    {
        Attach(root);
        foreach (var element in ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<Element>())
        {
            Attach(element);
        }
    }

    private static void Attach(Element element)
    {
        if (element is not (Application or Window or Page or WebView) || element.Handler != null)
        {
            return;
        }
        IElementHandler handler = element switch
        {
            WebView => _context.Handlers.GetHandler(element.GetType()),
            Page => new PageStandInHandler(),
            _ => new ElementStandInHandler()
        };
        handler.SetMauiContext(_context);
        element.Handler = handler;
        if (element is Page page and not NavigationPage)
        {
            ShowPage(page);
            foreach (var label in page.GetVisualTreeDescendants().OfType<Label>())
            {
                label.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(Label.Text) && label.IsVisible)
                    {
                        Phone.Show($"  text: {label.Text}");
                    }
                };
            }
        }
    }

    private static Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        if (!Phone.Looper.IsOnThread)
        {
            // As Android's dialogs: they are built on the UI thread only.
            throw new Java.Lang.Exception("Can't create handler inside thread that has not called Looper.prepare()");
        }
        var answer = new TaskCompletionSource<bool>();
        var buttons = new Dictionary<string, Action>();
        if (alert.Accept != null)
        {
            buttons[alert.Accept] = () => answer.SetResult(true);
        }
        if (alert.Cancel != null)
        {
            buttons[alert.Cancel] = () => answer.SetResult(false);
        }
        Phone.ShowDialog("alert", alert.Title, alert.Message, buttons);
        return answer.Task;
    }

    /// <summary>The services a window's handler sees: the app's, and the platform's alert.</summary>
    private class WindowServices(IServiceProvider services) : IKeyedServiceProvider
    {
        public object GetService(Type serviceType) => services.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) =>
            serviceKey is "Microsoft.Maui.Controls.DisplayAlert" && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? (Func<Page, AlertArguments, Task<bool>>)ShowAlert
                : ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType} under {serviceKey}");
    }
}

/// <summary>The handler of an application, window or page: no platform view; Quit ends the process.</summary>
public class ElementStandInHandler() : ElementHandler<IElement, object>(
    new PropertyMapper<IElement, ElementStandInHandler>(),
    new CommandMapper<IElement, ElementStandInHandler> { ["Terminate"] = (_, _, _) => Environment.Exit(0) })
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>The handler of a page: no platform view, so the page is enabled but nothing is drawn.</summary>
public class PageStandInHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, PageStandInHandler>())
{
    protected override object CreatePlatformView() => new();
}
