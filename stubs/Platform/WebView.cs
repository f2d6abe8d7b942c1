// Stand-in for Android's WebView (Android.Webkit) and for the Android flavour of MAUI's WebViewHandler whose
// platform view it is. Pages are not fetched or drawn: the view keeps the URL, the history and each site's
// localStorage (in the phone's data folder), and runs the page's scripts with Jint against a small window.
// As on Android, its methods must be called on the UI thread, and a page loads a moment after it is asked for.
using Jint;
using Jint.Native;
using Microsoft.Maui.Handlers;
using StandIn;

namespace Android.Webkit
{
    public class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        /// <summary>
        /// True by default, unlike Android, where multiple windows stay off until
        /// SetSupportMultipleWindows(true); window.open in the prelude does nothing while this is
        /// true.
        /// </summary>
        public bool SupportMultipleWindows { get; private set; } = true;
        public string UserAgentString { get; set; }

        public void SetSupportMultipleWindows(bool support) => SupportMultipleWindows = support;
    }

    public class WebViewClient
    {
        /// <summary>Returns true to cancel the navigation.</summary>
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;

        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class WebView : Java.Lang.Object
    {
        private const string Prelude = @"
var window = this;
var location = { reload: function () { __reload(); } };
Object.defineProperty(location, 'href', { get: function () { return __url(); }, set: function (v) { __navigate(String(v)); } });
var history = { back: function () { __back(); } };
// With multiple windows off, a window the script opens loads in this same view.
window.open = function (u) { if (__canOpenWindows()) location.href = u; return null; };
var localStorage = {
  getItem: function (k) { return __getItem(String(k)); },
  setItem: function (k, v) { __setItem(String(k), String(v)); },
  removeItem: function (k) { __setItem(String(k), null); },
  clear: function () { __clear(); }
};
var __listeners = [];
var document = { addEventListener: function (type, listener) { __listeners.push({ type: type, listener: listener }); } };
var console = { log: function (m) { __log(String(m)); } };
function __click(tagName, href, target, className) {
  var element = { tagName: tagName, href: href, target: target, parentElement: null,
    classList: { contains: function (c) { return (' ' + className + ' ').indexOf(' ' + c + ' ') >= 0; } } };
  var event = { target: element, defaultPrevented: false, preventDefault: function () { this.defaultPrevented = true; } };
  __listeners.forEach(function (l) { if (l.type === 'click') l.listener(event); });
  if (!event.defaultPrevented && tagName === 'A' && href) location.href = href;
}";

        private readonly List<string> _history = new();
        private int _index = -1;
        private Engine _engine;
        private WebViewClient _client = new();
        private Task _loading = Task.CompletedTask;

        public WebSettings Settings { get; } = new();

        public string Url => _index >= 0 ? _history[_index] : null;

        public void SetWebViewClient(WebViewClient client) => _client = client;

        public bool CanGoBack() => _index > 0;

        public void LoadUrl(string url) => Navigate(url);

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            // Draws nothing and prints the page's text instead, with style blocks and tags removed
            // and whitespace collapsed; historyUrl, mimeType and encoding are ignored.
            var text = System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(data, "<style[^>]*>[\\s\\S]*?</style>|<[^>]+>", " "), "\\s+", " ");
            Phone.Show($"web: shows {System.Net.WebUtility.HtmlDecode(text).Trim()}");
            Load(baseUrl ?? "about:blank", false);
        }

        public void Reload()
        {
            if (Url != null && !_client.ShouldOverrideUrlLoading(this, Url))
            {
                Load(Url, true);
            }
        }

        public void GoBack()
        {
            if (CanGoBack() && !_client.ShouldOverrideUrlLoading(this, _history[_index - 1]))
            {
                _index--;
                Load(Url, true);
            }
        }

        public void EvaluateJavascript(string script, Action<string> callback)
        {
            if (!Phone.Looper.IsOnThread)
            {
                throw new Java.Lang.Exception($"A WebView method was called on thread '{Thread.CurrentThread.Name}'. All WebView methods must be called on the same thread.");
            }
            string result = "null";
            try
            {
                var value = Settings.JavaScriptEnabled ? Engine.Evaluate(script) : JsValue.Undefined;
                result = value.IsUndefined() ? "null" : new Jint.Native.Json.JsonSerializer(Engine).Serialize(value).ToString();
                result = result == "undefined" ? "null" : result;
            }
            catch (Jint.Runtime.JavaScriptException e)
            {
                Phone.Show($"web: script error {e.Message}");
            }
            Phone.Looper.Dispatch(() => callback?.Invoke(result));
        }

        /// <summary>A tap on a link or button in the page: the page's click listeners see it first.</summary>
        public void Click(string tagName, string href, string target, string className) =>
            Engine.Invoke("__click", tagName, href ?? "", target ?? "", className ?? "");

        /// <summary>The new page is fetched first, in the order asked for: until it loads, scripts still run in the current one.</summary>
        public void Navigate(string url)
        {
            // Asks the client even for LoadUrl, whereas Android does not call
            // shouldOverrideUrlLoading for loads the app starts with loadUrl.
            if (!_client.ShouldOverrideUrlLoading(this, url))
            {
                _loading = Task.WhenAll(_loading, Task.Delay(200)).ContinueWith(_ => Phone.Looper.Dispatch(() =>
                {
                    _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                    _history.Add(url);
                    _index++;
                    Load(url, true);
                }));
            }
        }

        private void Load(string url, bool show)
        {
            _engine = null;
            if (show)
            {
                Phone.Show($"web: {url}");
            }
            _client.OnPageFinished(this, url);
        }

        private Engine Engine => _engine ??= NewPage();

        private Engine NewPage()
        {
            var storage = new KeyValueFile(Path.Combine(Phone.DataFolder, "web_storage_" + Origin().Replace("://", "_").Replace(':', '_') + ".json"));
            var engine = new Engine();
            engine.SetValue("__url", new Func<string>(() => Url));
            engine.SetValue("__canOpenWindows", new Func<bool>(() => Settings.JavaScriptCanOpenWindowsAutomatically && !Settings.SupportMultipleWindows));
            engine.SetValue("__navigate", new Action<string>(u => Phone.Looper.Dispatch(() => Navigate(u.Contains(':') ? u : new Uri(new Uri(Url), u).ToString()))));
            engine.SetValue("__reload", new Action(() => Phone.Looper.Dispatch(Reload)));
            engine.SetValue("__back", new Action(() => Phone.Looper.Dispatch(GoBack)));
            engine.SetValue("__getItem", new Func<string, string>(storage.Get));
            engine.SetValue("__setItem", new Action<string, string>((k, v) => { if (v == null) storage.Remove(k); else storage.Set(k, v); }));
            engine.SetValue("__clear", new Action(storage.Clear));
            engine.SetValue("__log", new Action<string>(m => Phone.Show($"web: console {m}")));
            engine.Execute(Prelude);
            return engine;
        }

        private string Origin() => Uri.TryCreate(Url, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http") ? uri.GetLeftPart(UriPartial.Authority) : "null";
    }
}

namespace StandIn.Maui
{
    /// <summary>MAUI's WebViewHandler as it is on Android: its platform view is Android.Webkit.WebView.</summary>
    public class WebViewHandler : ViewHandler<IWebView, Android.Webkit.WebView>
    {
        public static IPropertyMapper<IWebView, WebViewHandler> Mapper = new PropertyMapper<IWebView, WebViewHandler>(ViewMapper)
        {
            [nameof(IWebView.Source)] = (handler, view) => view.Source?.Load(new Loader(handler.PlatformView)),
            [nameof(IWebView.UserAgent)] = (handler, view) => handler.PlatformView.Settings.UserAgentString = view.UserAgent,
        };

        public static CommandMapper<IWebView, WebViewHandler> CommandMapper = new(ViewCommandMapper)
        {
            [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, _, arg) =>
            {
                var request = (EvaluateJavaScriptAsyncRequest)arg;
                handler.PlatformView.EvaluateJavascript(request.Script, result => request.SetResult(result));
            },
            [nameof(IWebView.Eval)] = (handler, _, arg) => handler.PlatformView.EvaluateJavascript((string)arg, null),
            [nameof(IWebView.GoBack)] = (handler, _, _) => handler.PlatformView.GoBack(),
            [nameof(IWebView.Reload)] = (handler, _, _) => handler.PlatformView.Reload(),
        };

        public WebViewHandler() : base(Mapper, CommandMapper) { }

        /// <summary>
        /// JavaScript stays off until the app turns it on, whereas MAUI's Android handler enables
        /// it on the views it creates, so EvaluateJavaScriptAsync gives null here by default.
        /// </summary>
        protected override Android.Webkit.WebView CreatePlatformView() => new();

        protected override void ConnectHandler(Android.Webkit.WebView platformView)
        {
            platformView.SetWebViewClient(new Client(this));
            base.ConnectHandler(platformView);
        }

        private class Loader(Android.Webkit.WebView view) : IWebViewDelegate
        {
            public void LoadHtml(string html, string baseUrl) => view.LoadDataWithBaseURL(baseUrl, html, "text/html", "UTF-8", null);

            public void LoadUrl(string url) => view.LoadUrl(url);
        }

        private class Client(WebViewHandler handler) : Android.Webkit.WebViewClient
        {
            public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, string url) =>
                handler.VirtualView.Navigating(WebNavigationEvent.NewPage, url);

            public override void OnPageFinished(Android.Webkit.WebView view, string url)
            {
                handler.VirtualView.CanGoBack = view.CanGoBack();
                handler.VirtualView.Navigated(WebNavigationEvent.NewPage, url, WebNavigationResult.Success);
            }
        }
    }
}
