using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using DralaRel.Models.Constants;
using DralaRel.Platforms.Android.Helper.Implementation;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DralaRel.Pages
{
    public partial class MainPage : ContentPage
    {
        private readonly bool _isAuthenticated;
        private readonly DeviceService _deviceService;
        private readonly bool _resetStorage;
        /// <summary>
        /// True until the exact base URL first loads; after that, each base URL load runs the
        /// login-sync branch in OnNavigating.
        /// </summary>
        private bool _isFirstNavigating;
        /// <summary>
        /// StartBackgroundWorker swaps in a fresh source each time, and StopBackgroundWorker
        /// cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private readonly string _userId;
        private bool _launchViaIntent = false;

        public MainPage(bool isFirstNavigating = false, bool isAuthenticated = false, bool resetStorage = false, string userId = null, bool launchViaIntent = false)
        {
            InitializeComponent();
            _isAuthenticated = isAuthenticated;
            _resetStorage = resetStorage;
            _isFirstNavigating = isFirstNavigating;
            _deviceService = new DeviceService();
            _userId = userId;
            _launchViaIntent = launchViaIntent;
        }

        protected override async void OnAppearing()
        {
            // Unsubscribing before subscribing keeps repeated appearances from attaching each
            // handler more than once.
            Obvilio.Navigating -= OnNavigating;
            Obvilio.Navigated -= OnNavigated;
            Obvilio.Navigating += OnNavigating;
            Obvilio.Navigated += OnNavigated;

            // The user agent is set before Source so that the first request already carries it.
            Obvilio.UserAgent =  $"Mozilla/5.0 (Linux; Android 12; SM-M215F Build/SP1A.210812.016; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/134.0.6998.135 Mobile Safari/537.36 Wrapper_App";

            bool shouldBackgroundWorkerStart = false;
            var savedUrl = Preferences.Get("LaunchedFromWebUrl", null);

            // A saved URL is used only when the page was launched via intent and IsSiteUrl accepts
            // it. For example, a saved URL on a listed domain loads when launchViaIntent is true,
            // and the base URL loads when it is false.
            var startUrl = !string.IsNullOrEmpty(savedUrl) && _launchViaIntent && IsSiteUrl(savedUrl) ? savedUrl : GlobalConstants.BaseUrl;
            Obvilio.Source = new UrlWebViewSource { Url = startUrl };

            // The key is removed in every case, so a later normal launch cannot pick up a stale
            // URL.
            Preferences.Remove("LaunchedFromWebUrl");

            if (_resetStorage || _isAuthenticated)
            {
                // The view stays hidden while script rewrites localStorage and reloads the page.
                Obvilio.IsVisible = false;

                // Reset takes precedence over authentication, and only the reset path starts the
                // worker to capture the next login. Authentication without a userId skips the
                // seeding.
                if (_resetStorage)
                {
                    await Task.Delay(1000);
                    await ClearLocalStorage();
                    shouldBackgroundWorkerStart = true;
                }
                else if (_isAuthenticated && !string.IsNullOrEmpty(_userId))
                {
                    await Task.Delay(1000);
                    await SetToLocalStorage();
                }

                Obvilio.IsVisible = true;
            }

            if (shouldBackgroundWorkerStart)
            {
                StartBackgroundWorker();
            }
        }

        private async void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            await Obvilio.EvaluateJavaScriptAsync(@"
			(function() {
				if (!window.hasListener) {
					document.addEventListener('click', function(event) {
						var target = event.target;
						while (target && target.tagName !== 'A' && target.tagName !== 'BUTTON') {
							target = target.parentElement;
						}
						if (target && target.tagName === 'A' && target.target === '_blank') {
							event.preventDefault();
							window.location.href = 'appscheme://newtab/' + target.href;
						} else if (target && target.tagName === 'BUTTON' && target.classList.contains('save-img')) {
							// Handle the button click event for Save as Image
							console.log('Save as Image Clicked');
							window.location.href = 'appscheme://buttonclick/SaveImage';
						}
					}, true);
					window.hasListener = true;
				}
			})();
		");
		}

		private async void OnNavigating(object sender, WebNavigatingEventArgs e)
		{
			// about:blank loads are cancelled outright.
			if (e.Url.Contains("about:blank"))
			{
				e.Cancel = true;
				return;
			}

			var uri = new Uri(e.Url);
			var baseUrl = uri.GetLeftPart(UriPartial.Authority);

			// Check if the URL domain is not the base URL and is within the allowed domain
			

            if (baseUrl != string.Empty && new Uri(baseUrl).ToString() !=  GlobalConstants.BaseUrl && WebDomains.LoadWebDomain().Any(x => new Uri(x.DomainUrl).ToString().Equals(new Uri(baseUrl).ToString()))) 
            {
				e.Cancel = true;

                Obvilio.Source = new UrlWebViewSource { Url = new Uri(new Uri(GlobalConstants.BaseUrl), uri.PathAndQuery).ToString() };
				return;
            }

			else if (_isFirstNavigating && e.Url.Equals(GlobalConstants.BaseUrl))
			{
				// The first base URL load after construction passes through with no sync.
				_isFirstNavigating = false;
				return;
			}
			else if (!_isFirstNavigating && e.Url.Equals(GlobalConstants.BaseUrl))
			{
				Obvilio.Navigated -= OnNavigated;
				Obvilio.Navigated += OnNavigated;

				// This tells the page whether biometrics are available. If the page has no userId
				// and no exchange launch is pending, but SecureStorage still holds a userId, the
				// stored login is wiped and the worker restarts to capture the next one.
				var biometricsEnabled = await _deviceService.IsBiometricAvailableAsync() ? "true" : "false";

				await Obvilio.EvaluateJavaScriptAsync("localStorage.setItem('biometricsEnabled','" + biometricsEnabled + "')");
				var userId = await GetLocalStorageItem("userId");
				var userIdSecured = await SecureStorage.GetAsync("userId");
				var isLaunchingExchange = await SecureStorage.GetAsync("isLaunchingExchange");
				if (string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(isLaunchingExchange) && !string.IsNullOrEmpty(userIdSecured))
				{
					SecureStorage.RemoveAll();

					StartBackgroundWorker();
				}

				// The exchange flag lasts for one base URL load: it spares the stored login once
				// and is then removed.
				if (!String.IsNullOrEmpty(isLaunchingExchange)) {
					SecureStorage.Remove("isLaunchingExchange");
                }

				return;
			}
			else if (e.Url.StartsWith("appscheme://buttonclick/SaveImage"))
			{
				e.Cancel = true; // Prevents default navigation
				// The page loads nothing here; the app saves a screenshot to the gallery.
				await _deviceService.SaveScreenshotToGalleryAsync();
				return;
			}
			else if (e.Url.Contains(GlobalConstants.BaseUrl) && e.Url.Contains("inbox", StringComparison.OrdinalIgnoreCase))
			{
				// Any base-site URL that contains "inbox" in any letter case is blocked.
				e.Cancel = true;
				return;
            }
            else if (e.Url.Contains("phonepe://pay?") ||
                e.Url.Contains("paytmmp://pay?") ||
                e.Url.Contains("upi://pay?") ||
                e.Url.Contains("tez://upi/pa?") ||
                e.Url.Contains("://upi/pay?") ||
                e.Url.Contains("://pay?") ||
                e.Url.Contains("paytmmp://cash_wallet"))
            {
				try
				{
                    // These links go to the OS. If OpenAsync throws, for example when no app can
                    // handle the scheme, a toast with text size 14 is shown instead.
                    e.Cancel = true;
                    await Launcher.OpenAsync(e.Url);
                }
                catch (Exception ex) {

                    await CommunityToolkit.Maui.Alerts.Toast.Make("App not found", ToastDuration.Long, 14).Show();

                }
                return;
            }
			else if (!e.Url.Contains(GlobalConstants.BaseUrl) && e.Url.Contains("logout/member", StringComparison.OrdinalIgnoreCase))
			{
				// A logout URL off the base site is not cancelled; script sends the page back to
				// the base URL.
				await Obvilio.EvaluateJavaScriptAsync($"window.location.href='{GlobalConstants.BaseUrl}'");
				return;
			}

			else if (!e.Url.Equals(GlobalConstants.BaseUrl) && !e.Url.Contains(GlobalConstants.BaseUrl) && e.Url.Contains("exchange/mobile/member"))
				{
				// This navigation goes ahead. The flag set here is read on the next base URL load,
				// so the stored login is not wiped.
				await SecureStorage.SetAsync("isLaunchingExchange", "true");
                await CommunityToolkit.Maui.Alerts.Toast.Make("Please wait. Launching Exchange...", ToastDuration.Long, 14).Show();
            }
            else if (e.Url.StartsWith("appscheme://newtab/"))
			{
				e.Cancel = true;

				// Removing the prefix gives back the original href, which gets the same
				// listed-domain rewrite and then opens outside the web view.
				var targetUrl = e.Url.Replace("appscheme://newtab/", "");
				uri = new Uri(targetUrl);
				baseUrl = uri.GetLeftPart(UriPartial.Authority);

				// Check if the URL domain is not the base URL and is within the allowed domain
				if (baseUrl != string.Empty && new Uri(baseUrl).ToString() != GlobalConstants.BaseUrl && WebDomains.LoadWebDomain().Any(x => new Uri(x.DomainUrl).ToString().Equals(new Uri(baseUrl).ToString())))
				{
					targetUrl = new Uri(new Uri(GlobalConstants.BaseUrl), uri.PathAndQuery).ToString();
				}

				await Launcher.OpenAsync(targetUrl);
				return;
			}
			else if (e.Url.EndsWith(".apk"))
			{
				// APK links are handed to the OS rather than loaded in the web view.
				e.Cancel = true;
				await Launcher.OpenAsync(e.Url);
            }
        }

        private void StartBackgroundWorker()
        {
            // The loop runs off the UI thread. Cancelling the token makes the pending Task.Delay
            // throw, which ends the loop.
            _cancellationTokenSource = new CancellationTokenSource();
            Task.Run(async () =>
            {
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    await CheckLoginStatus();

                    await Task.Delay(5000, _cancellationTokenSource.Token);
                }

            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Reads the five SecureStorage values and writes them into localStorage. The reload is
        /// started in the same batch as the writes.
        /// </summary>
        private async Task SetToLocalStorage()
        {
            var token = await SecureStorage.GetAsync("token");
            var username = await SecureStorage.GetAsync("userName");
            var userId = await SecureStorage.GetAsync("userId");
            var providerUserId = await SecureStorage.GetAsync("providerUserId");
            var refreshToken = await SecureStorage.GetAsync("refreshToken");

            var populateDataTasks = new[]
            {
                Obvilio.EvaluateJavaScriptAsync("localStorage.setItem('username', " + JsonConvert.ToString(JsonConvert.ToString(username)) + ");"),
                Obvilio.EvaluateJavaScriptAsync("localStorage.setItem('userId', " + JsonConvert.ToString(JsonConvert.ToString(userId)) + ");"),
                Obvilio.EvaluateJavaScriptAsync("localStorage.setItem('providerUserId', " + JsonConvert.ToString(JsonConvert.ToString(providerUserId)) + ");"),
                Obvilio.EvaluateJavaScriptAsync("localStorage.setItem('isUserLoggedIn', 'true');"),
                Obvilio.EvaluateJavaScriptAsync("localStorage.setItem('refreshToken', " + JsonConvert.ToString(JsonConvert.ToString(refreshToken)) + ");"),
                Obvilio.EvaluateJavaScriptAsync("localStorage.setItem('token', " + JsonConvert.ToString(JsonConvert.ToString(token)) + ");"),
                Obvilio.EvaluateJavaScriptAsync("window.location.reload()")
            };
            await Task.WhenAll(populateDataTasks);

            // After awaiting all writes and the reload, it waits one more second before
            // OnAppearing shows the view.
            await Task.Delay(1000);
        }

        private async Task ClearLocalStorage()
        {

            // Clears all of the site's localStorage and reloads so the page starts logged out,
            // then waits one second.
            await Obvilio.EvaluateJavaScriptAsync("localStorage.clear();");
            await Obvilio.EvaluateJavaScriptAsync("window.location.reload()");

            await Task.Delay(1000);
        }

        private async Task CheckLoginStatus()
        {
            // Any non-empty isUserLoggedIn value counts as a login. While it is empty nothing is
            // written and the loop keeps polling.
            var isUserLoggedIn = await GetLocalStorageItem("isUserLoggedIn");

            if (!string.IsNullOrEmpty(isUserLoggedIn))
            {
                var username = await GetLocalStorageItem("username");
                var userId = await GetLocalStorageItem("userId");
                var providerUserId = await GetLocalStorageItem("providerUserId");
                var refreshToken = await GetLocalStorageItem("refreshToken");
                var token = await GetLocalStorageItem("token");

                var storeDataTasks = new[]
                {
                    SecureStorage.SetAsync("userName", CleanData(username)),
                    SecureStorage.SetAsync("userId", CleanData(userId)),
                    SecureStorage.SetAsync("providerUserId", CleanData(providerUserId)),
                    SecureStorage.SetAsync("refreshToken", CleanData(refreshToken)),
                    SecureStorage.SetAsync("token", CleanData(token)),
                    SecureStorage.SetAsync("isUserLoggedIn", CleanData(isUserLoggedIn))
                };

                // All six SecureStorage writes must finish before the worker is cancelled, so the
                // loop ends only once the data is stored.
                await Task.WhenAll(storeDataTasks);
                StopBackgroundWorker();
            }
        }

        private async Task<string> GetLocalStorageItem(string key)
        {
            // Called from the worker thread as well as from page handlers, so the script is always
            // run through the main thread.
            return await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                return await Obvilio.EvaluateJavaScriptAsync($"localStorage.getItem('{key}')");
            });
        }

        /// <summary>
        /// Removes escaped quotes and then any remaining backslashes, and turns null into an empty
        /// string. For example, the text \"bob\" becomes bob.
        /// </summary>
        private static string CleanData(string value) => (value ?? string.Empty).Replace("\\\"", "").Replace("\\", "");

        private static bool IsSiteUrl(string url)
        {
            // Relative or malformed URLs are rejected.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            var authority = uri.GetLeftPart(UriPartial.Authority);
            // The authority is compared with the base URL's authority, ignoring case.
            if (string.Equals(authority, new Uri(GlobalConstants.BaseUrl).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Listed domains that fail to parse are skipped instead of throwing.
            return WebDomains.LoadWebDomain().Any(x =>
                Uri.TryCreate(x.DomainUrl, UriKind.Absolute, out var domain) &&
                string.Equals(authority, domain.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase));
        }
        private void StopBackgroundWorker()
        {
            // Cancels the current token, which ends the polling loop at its next delay.
            _cancellationTokenSource.Cancel();
        }

    }
}
