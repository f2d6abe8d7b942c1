/*
 * Hosts the MAUI app as its launcher activity and routes deep links into it. Links arrive through
 * the intent filters, either at creation or through OnNewIntent. HandleIntent takes a target URL
 * from each link and keeps it only if IsPortalUrl accepts it. It then stores the URL in
 * preferences and swaps the root page. The pause flag decides which page a link opens, and on
 * resume it triggers a refresh of biometric availability in the web page. Back presses are
 * resolved against the URL of the WebView named Obvilio on MainPage.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Content.Resources;
using Microsoft.Maui.Controls;
using DralaRel.Helper;
using DralaRel.Models.Constants;
using DralaRel.Pages;
using DralaRel.Platforms.Android.Helper.Implementation;
using DralaRel.Platforms.Android.Services;
using Application = Microsoft.Maui.Controls.Application;
using Environment = System.Environment;

namespace DralaRel;

// Single-top launch delivers new links to the running instance through OnNewIntent instead of
// stacking a new activity. The listed configuration changes are handled without recreating the
// activity. Only the https filter limited to one path prefix does not request link verification.
[Activity(Theme = "@style/MainTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme = "obvilio", DataHost = "open")]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.portal.example", DataPathPrefix = "/android-app", AutoVerify = false, Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.portal.example", DataPathPrefix = "/", AutoVerify = true, Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.1portal.example", DataPathPrefix = "/", AutoVerify = true, Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.2portal.example", DataPathPrefix = "/", AutoVerify = true, Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.3portal.example", DataPathPrefix = "/", AutoVerify = true, Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.4portal.example", DataPathPrefix = "/",AutoVerify = true,Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.5portal.example", DataPathPrefix = "/",AutoVerify = true,Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.6portal.example", DataPathPrefix = "/",AutoVerify = true,Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.7portal.example", DataPathPrefix = "/",AutoVerify = true,Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.8portal.example", DataPathPrefix = "/",AutoVerify = true,Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
[IntentFilter(new[] { Android.Content.Intent.ActionView }, DataScheme = "https", DataHost = "www.10portal.example", DataPathPrefix ="/", AutoVerify = true,Categories = new[] { Android.Content.Intent.ActionView, Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
public class MainActivity : MauiAppCompatActivity
{
    // Time in milliseconds of the last back press that showed the exit hint; zero means none yet.
    private long lastBackPressedTime = 0;
    // Window in milliseconds within which a second back press opens the exit dialog.
    private const int backPressInterval = 2000;
    // True only between OnPause and the next OnResume; OnNewIntent passes it to HandleIntent to
    // choose the page.
    private bool IsAppPaused;
    

    private readonly DeviceService _deviceService = new DeviceService();

    // The launch intent is handled with the paused flag at its default false, so a link that
    // started the app opens the landing page.
    protected override async void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        RequestStoragePermissions();
        if (this.Intent != null)
        {
            HandleIntent(this.Intent);
        }

        CreateNotificationChannelIfNeeded();
        if (Window != null)
        {
            Window.SetSoftInputMode(SoftInput.AdjustResize);
            // Status bar, navigation bar and window background share the dark color also used
            // behind the exit dialog.
            Window.SetStatusBarColor(Android.Graphics.Color.ParseColor("#0b0b21"));
            Window.SetNavigationBarColor(Android.Graphics.Color.ParseColor("#0b0b21"));
            Window.DecorView.SetBackgroundColor(Android.Graphics.Color.ParseColor("#0b0b21"));
        }

        if (SupportActionBar != null)
        {
            SupportActionBar.Hide();
            SupportActionBar.Title = string.Empty;
        }
    }

    protected override void OnNewIntent(Android.Content.Intent intent)
    {
        base.OnNewIntent(intent);
        HandleIntent(intent, IsAppPaused);
    }

    protected override void OnPause()
    {
        base.OnPause();
        IsAppPaused = true;
    }

    protected override void OnResume()
    {
        base.OnResume();
        // Runs only after a real pause, so the resume that follows creation does nothing here.
        if (IsAppPaused)
        {
            if (Application.Current?.MainPage?.Navigation?.NavigationStack?.LastOrDefault() is MainPage mainPage)
            {
                if (mainPage.FindByName<WebView>("Obvilio") is { } webView)
                {
                    // The continuation runs on the UI synchronization context captured here, so
                    // the WebView is touched on the main thread. It stores the string true or
                    // false under biometricsEnabled.
                    _deviceService.IsBiometricAvailableAsync().ContinueWith(async task =>
                    {
                        var value = task.Result ? "true" : "false";
                        await webView.EvaluateJavaScriptAsync($"localStorage.setItem('biometricsEnabled','{value}')");
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
            
            // Cleared even when no MainPage or WebView was found, so a later link counts as
            // arriving in the foreground.
            IsAppPaused = false;
        }
    }

    // An exact match with GlobalConstants.BaseUrl opens the exit dialog. A URL not containing the
    // base goes back in browser history. Any other URL under the base needs a second press within
    // backPressInterval. If the top page is not MainPage the dialog opens at once, and if MainPage
    // has no such WebView the press is ignored.
    public override async void OnBackPressed()
    {
        if (Application.Current?.MainPage?.Navigation?.NavigationStack?.LastOrDefault() is MainPage mainPage)
        {
            var webView = mainPage.FindByName<WebView>("Obvilio");
            if (webView != null)
            {
              
                string currentUrl = await GetCurrentUrlAsync(webView);
                // JsonConvert.ToString turns the URL into a quoted, escaped JavaScript string
                // literal before it is logged in the page console.
                await webView.EvaluateJavaScriptAsync("console.log(" + Newtonsoft.Json.JsonConvert.ToString(currentUrl) + ")");

                if (currentUrl.Equals(GlobalConstants.BaseUrl))
                {
                    ShowExitDialog();
                }
                else if (currentUrl.Contains(GlobalConstants.BaseUrl) == false)
                {
                    await webView.EvaluateJavaScriptAsync("window.history.back()");
                }
                else if (!currentUrl.Equals(GlobalConstants.BaseUrl) && currentUrl.Contains(GlobalConstants.BaseUrl))
                {
                    // Example: with lastBackPressedTime 0, a press at 10000 ms gives a gap of
                    // 10000 > 2000, so the time is stored and the hint shown. A press at 11500 ms
                    // gives a gap of 1500, so the dialog opens.
                    long currentTime = Java.Lang.JavaSystem.CurrentTimeMillis();
                    if (currentTime - lastBackPressedTime > backPressInterval)
                    {
                        lastBackPressedTime = currentTime;
                        Toast.MakeText(this, "Press back again to exit", ToastLength.Short)?.Show();
                    }
                    else
                    {
                        ShowExitDialog();
                    }
                }
            }
        }
        else
        {
            ShowExitDialog();
        }
    }

    private async Task<string> GetCurrentUrlAsync(WebView webView)
    {
        // Execute JavaScript in the WebView to get the current URL
        var currentUrl = await webView.EvaluateJavaScriptAsync("window.location.href");
        return currentUrl;
    }

    private void ShowExitDialog()
    {
        if (this != null)
        {
            var builder = new AlertDialog.Builder(this);

            // Title and message are colored white over their full length so they stay readable on
            // the dark dialog background.
            var title = new SpannableString("Exit Confirmation");
            title.SetSpan(new ForegroundColorSpan(Android.Graphics.Color.White), 0, title.Length(),
                SpanTypes.ExclusiveExclusive);

            var message = new SpannableString("Are you sure you want to exit the application?");
            message.SetSpan(new ForegroundColorSpan(Android.Graphics.Color.White), 0, message.Length(),
                SpanTypes.ExclusiveExclusive);

            // Not cancelable, so back or an outside tap cannot dismiss it. Yes closes every
            // activity in the task and ends the process with code 0, while No only closes the
            // dialog.
            builder
                .SetTitle(title)
                .SetMessage(message)
                .SetCancelable(false)
                .SetPositiveButton("Yes", (sender, e) =>
                {
                    this.FinishAffinity();
                    Environment.Exit(0);
                })
                .SetNegativeButton("No", (sender, e) => { });


            builder.SetIcon(GetTintedDrawable(Android.Resource.Drawable.IcDialogAlert, Android.Graphics.Color.Red));

            var dialog = builder.Create();

            if (dialog != null)
            {
                dialog.Show();
                // Buttons are looked up after Show because AlertDialog creates them only when it
                // is shown.
                var yesButton = dialog.GetButton((int)DialogButtonType.Positive);
                var noButton = dialog.GetButton((int)DialogButtonType.Negative);

                if (yesButton != null && noButton != null)
                {
                    yesButton.SetTextColor(Android.Graphics.Color.White);
                    noButton.SetTextColor(Android.Graphics.Color.White);
                }

                dialog.Window?.SetBackgroundDrawable(new ColorDrawable(Android.Graphics.Color.ParseColor("#0b0b21")));
            }
        }
    }

    // SrcIn keeps the image's alpha shape but replaces its colors with the given one; the method
    // returns null if the resource cannot be loaded.
    private Android.Graphics.Drawables.Drawable GetTintedDrawable(int drawableResId, Android.Graphics.Color color)
    {
        var drawable = ContextCompat.GetDrawable(this, drawableResId);
        if (drawable != null)
        {
            drawable.SetColorFilter(color, PorterDuff.Mode.SrcIn);
        }

        return drawable;
    }

    // Each intent is first passed to the Firebase messaging plugin, and then any data URI is
    // treated as a link.
    private static void HandleIntent(Intent intent, bool isAppPaused = false)
    {
        Plugin.Firebase.CloudMessaging.FirebaseCloudMessagingImplementation.OnNewIntent(intent);

        if (intent?.Data != null)
        {
            string? data = intent.Data.ToString();

            if (!string.IsNullOrEmpty(data))
            {
                // Each non-empty link reaches MAUI app-link handling before the portal check,
                // including links rejected below.
                Application.Current.SendOnAppLinkRequestReceived(new System.Uri(data));
                string navigationUrl = string.Empty;
                // Links containing ://open carry their target in the url query parameter; any
                // other link is used whole.
                if (data.Contains("://open"))
                {
                    navigationUrl = Android.Net.Uri.Parse(data)!.GetQueryParameter("url");
                }
                else
                {
                    navigationUrl = Android.Net.Uri.Parse(data)!.ToString();
                }

                // Only a non-empty URL that IsPortalUrl accepts is saved under LaunchedFromWebUrl
                // and replaces the whole navigation stack on the dispatcher.
                if (!string.IsNullOrEmpty(navigationUrl) && IsPortalUrl(navigationUrl))
                {
                    Microsoft.Maui.Storage.Preferences.Set("LaunchedFromWebUrl", navigationUrl);
                    // A link that arrives while the app is in the background opens MainPage
                    // directly; otherwise the landing page opens.
                    if (isAppPaused)
                    {
                        Application.Current?.Dispatcher.Dispatch(() =>
                        {
                            Application.Current.MainPage = new NavigationPage(new MainPage(false, launchViaIntent: true));
                        });
                    }
                    else
                    {
                        Application.Current?.Dispatcher.Dispatch(() =>
                        {
                           
                            Application.Current.MainPage = new NavigationPage(new LandingPage(true));
                        });
                    }
                }
            }
        }
    }
    
    // Hosts accepted over https besides the BaseUrl host; they match the hosts in the class's
    // https intent filters.
    private static readonly string[] PortalHosts =
    {
        "www.portal.example", "www.1portal.example", "www.2portal.example", "www.3portal.example",
        "www.4portal.example", "www.5portal.example", "www.6portal.example", "www.7portal.example",
        "www.8portal.example", "www.10portal.example"
    };

    // Relative URLs fail. An absolute URL passes if its scheme and host match BaseUrl, or if it is
    // https on a listed host, with hosts compared ignoring case. So an http URL on a listed host
    // fails unless BaseUrl itself uses that scheme and host.
    private static bool IsPortalUrl(string url)
    {
        if (!System.Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (System.Uri.TryCreate(GlobalConstants.BaseUrl, UriKind.Absolute, out var baseUri)
            && string.Equals(uri.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return uri.Scheme == System.Uri.UriSchemeHttps
               && PortalHosts.Any(h => string.Equals(uri.Host, h, StringComparison.OrdinalIgnoreCase));
    }

    // At the first permission not granted, both are requested together with request code 1, and
    // the loop stops so only one request is made.
    void RequestStoragePermissions()
    {
        var permissions = new string[]
        {
            Android.Manifest.Permission.WriteExternalStorage,
            Android.Manifest.Permission.ReadExternalStorage
        };

        foreach (var permission in permissions)
        {
            if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, permission) != Android.Content.PM.Permission.Granted)
            {
                AndroidX.Core.App.ActivityCompat.RequestPermissions(this, permissions, 1); // Request all permissions
                break;
            }
        }
    }

    private void CreateNotificationChannelIfNeeded()
    {
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            // The channel id is the package name plus .hidden, and importance None keeps its
            // notifications from being shown.
            var channelId = $"{PackageName}.hidden";
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
                var channel = new NotificationChannel(channelId, "Hidden Channel", NotificationImportance.None)
                    { LockscreenVisibility = NotificationVisibility.Secret };
                notificationManager.CreateNotificationChannel(channel);
            
            // Points the Firebase messaging plugin at this channel; on versions before API 26
            // nothing is assigned.
            Plugin.Firebase.CloudMessaging.FirebaseCloudMessagingImplementation.ChannelId = channelId;
        }
    }
}
