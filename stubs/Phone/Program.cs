// The stand-in phone: plays Android's part for the app. It starts MainApplication, then MainActivity with an
// intent, on one UI thread, turns each typed line into a host event and prints what the screen shows.
using System.Reflection;
using Android.Content;
using DralaRel;
using StandIn;
using Uri = Android.Net.Uri;

var stubs = Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "StubsFolder").Value;
string Option(string name, string fallback)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}
var url = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).FirstOrDefault();

Phone.Boot(Option("--device", Path.Combine(stubs, "device.json")), Option("--data", Path.Combine(stubs, "Phone", "data")), Option("--firestore", Path.Combine(stubs, "firestore")));
AppDomain.CurrentDomain.ProcessExit += (_, _) => Phone.Show($"exit: {Environment.ExitCode}");

MainActivity activity = null;
var resumed = true;
Phone.Looper.Dispatch(() =>
{
    new MainApplication(IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer).OnCreate();
    // Android's launcher intent also carries the LAUNCHER category, which this one lacks.
    activity = new MainActivity { Intent = url == null ? new Intent("android.intent.action.MAIN") : new Intent(Intent.ActionView, Uri.Parse(url)) };
    activity.PerformCreate(null);
    // Android calls OnStart between OnCreate and OnResume; this phone skips that step, since the
    // stub activity has no OnStart.
    activity.PerformResume();
});

new Thread(() =>
{
    while (Console.ReadLine() is { } line)
    {
        Phone.Looper.Dispatch(() => HostEvent(line.Trim()));
    }
    Phone.Looper.Dispatch(() => Environment.Exit(0));
}) { IsBackground = true }.Start();

Phone.Looper.Loop();

void HostEvent(string line)
{
    var (name, rest) = line.Contains(' ') ? (line[..line.IndexOf(' ')], line[(line.IndexOf(' ') + 1)..].Trim()) : (line, "");
    switch (name)
    {
        case "back": activity.OnBackPressed(); break;
        case "pause": resumed = false; activity.PerformPause(); break;
        case "resume": resumed = true; activity.PerformResume(); break;
        case "intent":
            // As Android delivers a new intent to a single-top activity: paused first, resumed after.
            if (resumed) activity.PerformPause();
            activity.PerformNewIntent(new Intent(Intent.ActionView, Uri.Parse(rest)));
            activity.PerformResume();
            resumed = true;
            break;
        case "network": Phone.Settings.Online = rest == "on"; Phone.Show($"network: {(Phone.Settings.Online ? "on" : "off")}"); break;
        case "finger": Press($"finger {rest}"); break;
        case "tap": Tap(rest); break;
        case "link": WebView()?.Click("A", rest.Split(' ')[0], rest.Split(' ').ElementAtOrDefault(1), null); break;
        case "button": WebView()?.Click("BUTTON", null, null, rest); break;
        case "js": WebView()?.EvaluateJavascript(rest, result => Phone.Show($"web: result {result}")); break;
        case "quit": Environment.Exit(0); break;
        case "": break;
        default: Phone.Show("events: back | pause | resume | intent URL | network on|off | finger ok|failed | tap TEXT | link URL [_blank] | button CLASS | js SCRIPT | quit"); break;
    }
}

void Press(string button)
{
    if (!Phone.Press(button))
    {
        Phone.Show($"nothing to press: {button}");
    }
}

void Tap(string text)
{
    if (Phone.Press(text))
    {
        return;
    }
    var target = CurrentPage()?.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.IsVisible && string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
    if (target == null)
    {
        Phone.Show($"nothing to tap: {text}");
        return;
    }
    target.SendClicked();
}

Page CurrentPage()
{
    var window = Application.Current?.Windows.FirstOrDefault();
    return window?.Navigation.ModalStack.LastOrDefault() ?? (window?.Page is NavigationPage navigation ? navigation.CurrentPage : window?.Page);
}

Android.Webkit.WebView WebView()
{
    var view = CurrentPage()?.GetVisualTreeDescendants().OfType<WebView>().FirstOrDefault()?.Handler?.PlatformView as Android.Webkit.WebView;
    if (view == null)
    {
        Phone.Show("no web view on this page");
    }
    return view;
}
